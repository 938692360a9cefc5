using System;
using System.IO.Ports;
using System.Threading;

using SWModules;
using HWModules;
using CPF.Profile_States;
using SensorModules;

namespace CPF.Profile_States
{
    // anchor state to manage anchoring behavior
    public class Anchor : Profile
    {
        private readonly TimeSpan ecDelay = new TimeSpan(0, 5, 0);
        private readonly TimeSpan minutes5 = new TimeSpan(0, 5, 0);
        private readonly TimeSpan minutes2 = new TimeSpan(0, 2, 0);
        private enum Action { wait = 0x01, lastAction, size = lastAction };
        private static Action currentAction;
        static double initialAnchorPressure = double.NaN;
        static double initialAnchorBP = double.NaN;
        static bool anchorPeriodExpired = false;
        const int falseAnchorCountThreshold = 3;
        static int falseAnchorCount = 0;
        static TimeSpan samplePeriod;
        static TimeSpan anchorTime;
        static System.Threading.Timer anchorTimer;
        static int lastProfile;
        static DateTime lastAnchorStartTime;

        public Anchor(string name, TimeSpan ecTimeoutTS)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = (int)(ecTimeoutTS.Ticks / TimeSpan.TicksPerMillisecond);
            // 10 min extra for watchdog for entry actions
            ECTimeout += 10 * 60 * 1000;
            // initialize lastProfile to invalid number!
            lastProfile = -1;
        }

        public void init()
        {
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            // stop leaks and ensure bellows are closed
            buoyancyEngine.closeMV();
            ctd1.stopCommandModeTimer();
            // msg header and log file
            sbTemp.Clear();
            sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            sbTemp.Append('\t');
            sbTemp.Append("Start Anchor, bellows position = ");
            sbTemp.Append(SV.BellowsPosition.ToString("f2"));
            SciLogger.writeToLog(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("Start Anchor");
            sbTemp.Append('\t');
            sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            SciLogger.appendToMsgFooter(sbTemp);
            // anchor is first CP state; need to be sure instruments are on
            // some instruments may already be on; none should power don in middle of profile
            msc1.powerUp();
            flbb1.powerUp();
            optode1.powerUp();
            radiometer1.powerUp();
            currentAction = Action.wait;

            if (lastProfile != SV.ProfileNum)
            {
                // reset anchorTime on new profile
                EngrLogger.Comment("Anchor period reset on new profile.");
                lastProfile = SV.ProfileNum;
                lastAnchorStartTime = DateTime.Now;
                anchorTime = getParkTime();
            }
            else
            {
                // subtract time since last onset if not new profile
                EngrLogger.Comment("Anchor period shortened for current profile.");
                anchorTime = getParkTime();
                TimeSpan timeSinceLastStart = (DateTime.Now - lastAnchorStartTime);
                if ((anchorTime - timeSinceLastStart).Ticks > 0)
                    anchorTime -= timeSinceLastStart;
                else anchorTime = TimeSpan.Zero;
            }

            if (SV.ProfileNum == 1)
            {
                // shortened anchor for first profile
                anchorTime = this.minutes5;
                samplePeriod = this.minutes2;
            }
            else
            {
                // use normal values on subsequent profiles
                samplePeriod = Mission.parkSamplePeriod;
            }

            // keep anchorTimer in scope (compiler likes it)
            anchorTimer = new Timer(anchorTimerCallback, null, anchorTime, anchorTime);
            // initialize static flag (already expired when no anchor time is left)
            anchorPeriodExpired = (anchorTime == TimeSpan.Zero);
            sbTemp.Clear();
            sbTemp.Append("Starting anchor period = ");
            sbTemp.Append(anchorTime.ToString());
            EngrLogger.writeToColumns(new Object[] { sbTemp });
            // for now just record initial pressure and bellows position
            initialAnchorPressure = ctd1.SBE41LPF.RawPressure;
            initialAnchorBP = buoyancyEngine.getBellowsPositionStringPot(false);

            // start sampling
            instrumentTimer.Change(instrumentTimerDelay, samplePeriod);
            return RetState.OK;
        }

        public override int doStateActions()
        {
            // just in case
            if (currentAction == Action.wait)
            {
                // execute SequenceT1T2Samples. Normally this would be called by CTD,
                // but CTD going away in CP states (saving power)
                msc1.SequenceT1T2Samples();

                nextAction = wait();        
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return RetState.OK;
        }

        public override CPFStates checkEvents()
        {
            int phAndNO3Done = 0;
            if (anchorPeriodExpired)
            {
                instrumentTimer.Change(Timeout.Infinite, Timeout.Infinite);
                anchorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                phAndNO3Done = SciLogger.isPHandNO3Done();
                if (phAndNO3Done == 0)
                {
                    return CPFStates.Anchor;
                }
                if (phAndNO3Done < 0)
                {
                    EngrLogger.writeToColumns(new Object[] { "Ending anchor with PHandNO3 timeout" });
                    SciLogger.endSampleCycle();
                    return CPFStates.StartCPMode;
                }
                else if (phAndNO3Done > 0)
                {
                    EngrLogger.writeToColumns(new Object[] { "Ending anchor with PHandNO3 done" });
                    SciLogger.endSampleCycle();
                    return CPFStates.StartCPMode;
                }
            }
            if (checkFalseAnchor())
            {
                return CPFStates.Descend;
            }
            else return CPFStates.Anchor;
        }

        public override int doExitActions(bool timedOut)
        {
            instrumentTimer.Change(Timeout.Infinite, Timeout.Infinite);
            anchorTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (timedOut)
            {
                // anchor can stay on w/o watchdog reset
                basicStateExit(true);
            }
            else
            {
                basicStateExit(false);
            }

            // reset pressure table number
            SV.PressureTableNum = 0;
            anchorPeriodExpired = false;
            sbTemp.Clear();
            sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            sbTemp.Append('\t');
            sbTemp.Append("End Anchor, bellows position = ");
            sbTemp.Append(SV.BellowsPosition.ToString("f2"));
            SciLogger.writeToLog(sbTemp);
            return RetState.OK;
        }

        public override CPFStates doTimeoutAction()
        {
            return CPFStates.StartCPMode;
        }

        // action methods
        private int setBellowsAnchorPosition()
        {
            // empty return value in order to compile
            return RetState.OK;
        }

        // timer helper methods
        private static void anchorTimerCallback(Object o)
        {
            // disable other timers
            instrumentTimer.Change(Timeout.Infinite, Timeout.Infinite);
            anchorTimer.Change(Timeout.Infinite, Timeout.Infinite);
            EngrLogger.writeToColumns(new Object[] { "Anchor period expired" });
            anchorPeriodExpired = true;
        }

        private bool checkFalseAnchor()
        { 
            if (Math.Abs(ctd1.SBE41LPF.RawPressure - initialAnchorPressure) >= MissionConfig.ExitAnchorPressureThreshold)
            {
                //exit anchor if got this condition a few times. False level detection occurs on transition to anchor state
                falseAnchorCount++;
                if (falseAnchorCount >= falseAnchorCountThreshold)
                {
                    sbTemp.Clear();
                    sbTemp.Append("RawPressure = " + ctd1.SBE41LPF.RawPressure.ToString());
                    sbTemp.Append("  Check false anchor threshold met, ");
                    sbTemp.Append(falseAnchorCount.ToString());
                    sbTemp.Append(" of ");
                    sbTemp.Append(falseAnchorCountThreshold.ToString());
                    sbTemp.Append(" returning TRUE");
                    EngrLogger.writeToColumns(new Object[] { sbTemp });
                    return true;
                }
                else
                {
                    sbTemp.Clear();
                    sbTemp.Append("RawPressure = " + ctd1.SBE41LPF.RawPressure.ToString());
                    sbTemp.Append("  Check false anchor depth change exceeded, ");
                    sbTemp.Append(falseAnchorCount.ToString());
                    sbTemp.Append(" of ");
                    sbTemp.Append(falseAnchorCountThreshold.ToString());
                    sbTemp.Append(" returning FALSE");
                    EngrLogger.writeToColumns(new Object[] { sbTemp });
                    return false;
                }
            }
            else
            {
                // false anchor condition not detected: reset count
                if (falseAnchorCount > 0)
                {
                    EngrLogger.Comment("Resetting falseAnchorCount = 0");
                    falseAnchorCount = 0;
                }
                return false;
            }
        }

        // action methods
        private static int wait()
        {
            // empty return value in order to compile
            return RetState.OK;
        }
    }
}
