/*
 * Holds the float at a parking depth for a set period, then picks the next profile state from the
 * pressure tables. Entry powers up the science sensors, turns on the pressure-volume PID, and
 * starts a park timer whose callback stops itself and sets the shared parkPeriodExpired flag. A
 * repeat entry during the same profile gets only the time left over from its first entry. Each
 * doStateActions call keeps setting the bellows. Once SciLogger.isPHandNO3Done() reports nonzero,
 * checkEvents asks findNextState, which leaves Park only after the timer or the state timeout has
 * fired.
 */
using System;
using System.Threading;
using SensorModules;
using HWModules;
using SWModules;

namespace CPF.Profile_States
{
    public class Park : Profile
    {
        /*
         * This state is for parking for a certain period in order to minimize biofouling
         */

        private static Action currentAction;
        /// <summary>
        /// Length of the current park: the full getParkTime() value on the first entry of a
        /// profile, or the part of it still left on later entries.
        /// </summary>
        private static TimeSpan parkTime;
        private static Timer parkTimer;
        /// <summary>
        /// Set only by parkTimerCallback on the timer thread, and read by findNextState to decide
        /// that the park is over.
        /// </summary>
        private static bool parkPeriodExpired = false;
        /// <summary>
        /// Set by doTimeoutAction so that findNextState advances even though the park timer has not
        /// fired.
        /// </summary>
        private static bool parkTimedout = false;
        private static SWModules.CPFStates nextState;
        private readonly TimeSpan ecDelay = new TimeSpan(0, 5, 0);
        private static int callCount = 0;
        /// <summary>
        /// Profile number seen on the last entry. The -1 makes the first entry after construction
        /// start a fresh park period, unless SV.ProfileNum is itself -1.
        /// </summary>
        private static int lastProfile = -1;
        /// <summary>
        /// Time the current profile's park first began; later entries in the same profile measure
        /// their elapsed time from here.
        /// </summary>
        private static DateTime lastParkStartTime;

        /// <summary>
        /// park is 1, wait is 2, and lastAction and size are both 3.
        /// </summary>
        enum Action { park = 1, wait, lastAction, size = lastAction };

        public Park(String name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 1800000;    // 30 min timeout in milliseconds

            // Stops the shared instrument sampling timer until doStateEntryActions starts it again
            // at the park sample period.
            StateBase.instrumentTimer.Change(Timeout.Infinite, Timeout.Infinite);
            lastProfile = -1;
        }

        //--------------------------------------------------------------------
        //--------------------------------------------------------------------
        public override int doStateEntryActions()
        {
            basicStateEntry();                  // do state entry actions in base class
            
            msc1.powerUp();
            flbb1.powerUp();
            optode1.powerUp();
            radiometer1.powerUp();

            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            StateBase.sbTemp.Append('\t');
            StateBase.sbTemp.Append("Start Park, bellows position = ");
            StateBase.sbTemp.Append(SV.BellowsPosition.ToString("f2"));
            SciLogger.writeToLog(StateBase.sbTemp);

            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Start Park");
            StateBase.sbTemp.Append('\t');
            StateBase.sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            SciLogger.appendToMsgFooter(StateBase.sbTemp);
            SV.RunPVPID = true;
           
            currentAction = Action.park;            // on to next step 
        
            if (lastProfile != SV.ProfileNum)
            {
                EngrLogger.Comment("Anchor period reset on new profile.");
                lastProfile = SV.ProfileNum;
                lastParkStartTime = DateTime.Now;
                parkTime = getParkTime();
            }
            else
            {
                EngrLogger.Comment("Anchor period shortened for current profile.");
                parkTime = getParkTime();
                // Remaining time is the full park time minus the time since the first entry this
                // profile. For example, a 60 min park re-entered 20 min after it began runs 40
                // min. Re-entered after 70 min, the difference is zero or negative, so the
                // subtraction is skipped and the full 60 min applies.
                TimeSpan parkDiff = DateTime.Now - lastParkStartTime;
                if ((parkTime - parkDiff).Ticks > 0)
                    parkTime -= (parkDiff);
            }

            // Due time and period are both parkTime, but parkTimerCallback stops the timer when it
            // first fires, so it signals only once.
            parkTimer = new Timer(parkTimerCallback, null, parkTime, parkTime);

            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Starting park period = " );
            StateBase.sbTemp.Append( parkTime.ToString());
            EngrLogger.writeToColumns(StateBase.sbTemp);

            // Restarts instrument sampling after instrumentTimerDelay and then every
            // Mission.parkSamplePeriod; parkTimerCallback stops it again when the park ends.
            StateBase.instrumentTimer.Change(StateBase.instrumentTimerDelay, Mission.parkSamplePeriod);

            // Cleared so that flags left from a previous visit cannot end this park at once.
            parkPeriodExpired = false;
            parkTimedout = false;
            return RetState.OK;
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.park:
                    // setPV keeps driving the bellows toward the park target; its result goes to
                    // checkActionReturn below to choose the next action.
                    nextAction = setPV();
                    SV.RunPVPID = true;
                    msc1.SequenceT1T2Samples();
                    break;

                case Action.wait:
                    nextAction = wait();
                    break;

                default:
                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append("[ERROR] got to default state in Park Action Sequence");
                    EngrLogger.writeToColumns(StateBase.sbTemp);
                    StateBase.sbTemp.Clear();
                    break;
            }

            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);

            return RetState.OK;
        }

        public override SWModules.CPFStates checkEvents()
        {
            // findNextState is consulted only once SciLogger reports pH and NO3 sampling done, so
            // the float stays parked past the timer until then. When the park is over,
            // findNextState increments SV.PressureTableNum, so each such call advances the table.
            nextState = (SciLogger.isPHandNO3Done() != 0) ? findNextState() : CPFStates.Park;
            if (nextState != CPFStates.Park)
            {
                if (SciLogger.isPHandNO3Done() != 0)
                    return nextState;
                else
                    return CPFStates.Park;
            }
            else
                return CPFStates.Park;
        }

        //--------------------------------------------------------------------

        public override int doExitActions(bool timedOut)
        {
            if (parkTimer != null) parkTimer.Change(Timeout.Infinite, Timeout.Infinite);   // an earlier visit's timer must not end a later park
            if (timedOut)
            {
                basicStateExit(true);   //do basic exit actions in base class
                // Clears the expiry so a later entry does not see it; parkTimedout is cleared on
                // entry instead.
                parkPeriodExpired = false;
            }
            else
            {
                basicStateExit(false);  //do basic exit actions in base class
            }

            // Closes the science sample cycle begun while parked, whichever way the state ends.
            SciLogger.endSampleCycle();

            return RetState.OK;
        }

        //--------------------------------------------------------------------

        public override SWModules.CPFStates doTimeoutAction()
        {
            // reset variables for the next time in this state
            parkPeriodExpired = false;
            // Forces findNextState down its advancing branch, so a state timeout moves on to the
            // next table entry just as an expired park does.
            parkTimedout = true;
            return findNextState();
        }

        //--------------------------------------------------------------------
        private static void parkTimerCallback(object o)
        {
            // Runs on a timer thread. It stops park-period instrument sampling and this timer,
            // then raises the flag that checkEvents polls through findNextState.
            StateBase.instrumentTimer.Change(Timeout.Infinite, Timeout.Infinite);
            parkTimer.Change(Timeout.Infinite, Timeout.Infinite);
            parkPeriodExpired = true;
        }


        //--------------------------------------------------------------------
        private static int findNeutralBuoyancy()
        {
            if (callCount > 10)
            {
                callCount = 0;
                return (int)Action.wait;
            }
            else
            {
                callCount++;     
                return 0;
            }
        }

        //--------------------------------------------------------------------
        private static int holdParkPosition()
        {
            return (int)Action.park;
        }

        //--------------------------------------------------------------------
        private static int wait()
        {
            // no actions in this mode, always return wait
            return (int)Action.wait;
        }

        //--------------------------------------------------------------------
        private static CPFStates findNextState()
        {
            // Advances to the next pressure table entry. For example, coming from Descend with a
            // three-entry descendTable, PressureTableNum 1 becomes 2 and Descend is chosen; from 2
            // it becomes 3 and StartCPMode is chosen. Any past state other than Descend uses
            // ascendTable and Ascend.
            if (parkPeriodExpired || parkTimedout)
            {
                // move ahead with the next actions:
                SV.PressureTableNum++;
                if (SV.PastState == CPFStates.Descend)
                {
                    if (SV.PressureTableNum < Mission.descendTable.Length)
                        return CPFStates.Descend;
                    else
                        return CPFStates.StartCPMode;
                }
                else
                {
                    if (SV.PressureTableNum < Mission.ascendTable.Length)
                        return CPFStates.Ascend;
                    else
                        return CPFStates.StartCPMode;
                }
            }
            else
            {
                return CPFStates.Park;       // park, nothing changes
            }
        }
    }
}
