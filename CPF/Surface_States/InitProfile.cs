/*
 * Starts a new profile at the surface. Entry resets per-profile counters and the pressure table
 * index, seeds the CTD pressure filter with the latest raw pressure and its time in seconds,
 * powers the MSC and resets its sequencers and the EM accumulators. The first action stops and
 * power-cycles the SBE41, bumps the profile number and starts the MSC config sequencer. The second
 * polls that sequencer until it reports a nonzero result, after which checkEvents moves to
 * Start_of_Surface_Ops. The 10-minute timeout returns to PreMission_Delay.
 */
using System;

using SWModules;
using HWModules;
using SensorModules;

namespace CPF.Surface_States
{
    public class InitProfile : StateBase
    {
        /// <summary>
        /// Blank profile settings
        /// </summary>

        private enum Action
        {
            initProfileActions = 1,
            collectIsusDuraConfigs,
            lastAction,
            size = lastAction
        };

        private static Action currentAction;
        public InitProfile(string name )
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 60000 * 10;// 10 minutes
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            currentAction = Action.initProfileActions;
            SV.PressureTableNum = 0;
            Program.dumpCPExceptionCounter = 0;
            Program.maxPressureThisProfile = -100;

            // The timestamp is turned into seconds as a double: Ticks divided by 10,000,000 ticks
            // per second, so 15,000,000 ticks gives 1.5.
            ctd1.LPFPressure(ctd1.SBE41LPF.RawPressure, 
                SV.PressureTimeStamp.Ticks / (double)TimeSpan.TicksPerSecond, MissionConfig.SBE41CommandModeSamplePeriod, true);
            msc1.powerUp();
            msc1.ResetSequencers();
            resetEMAccumulators();
            return 1;
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.initProfileActions:
                    ctd1.sendStopProfile(); //make sure sbe41 isn't in profile mode
                    System.Threading.Thread.Sleep(1000);
                    EngrLogger.Comment("Power cycling SBE41");
                    ctd1.powerCycleSBE41();
                    SV.ProfileNum++;
                    // ProfileNum is incremented before the check, so with MaxProfiles of 10 the
                    // profile that raises it to 10 forces recovery; either way the header is
                    // written and the config sequencer started.
                    if (SV.ProfileNum >= SV.MaxProfiles)
                    {
                        sbTemp.Clear();
                        sbTemp.Append("Exceeded max profiles, forcing recovery");
                        setForceRecovery(sbTemp);
                    }
                    else
                    {
                        sbTemp.Clear();
                        sbTemp.Append("Profile number = ");
                        sbTemp.Append(SV.ProfileNum.ToString());
                        EngrLogger.writeToColumns(sbTemp);
                    }
                    SciLogger.writeMsgHeader();
                    SciLogger.appendMscDataFileTimeStamp(DateTime.Now, false);
                    msc1.StartGetConfigsSequencer();
                    nextAction = (int)Action.collectIsusDuraConfigs;
                    break;

                case Action.collectIsusDuraConfigs:
                    // Zero keeps polling on later passes, bounded only by the 10-minute timeout.
                    if (msc1.SequenceGetConfigs(true) != 0)
                        nextAction = (int)Action.lastAction;
                    break;

                case Action.lastAction:
                    break;
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return 1;
        }

         public override CPFStates checkEvents()
        {
            if (currentAction == Action.lastAction)
                    return CPFStates.Start_of_Surface_Ops;
            else
                return CPFStates.Init_Profile;
        }
        public override int doExitActions(bool timedOut)
        {
            if (timedOut)
            {
                basicStateExit(true);
            }
            else
            {
                basicStateExit(false);
            }
            return 1;
        }


        public override CPFStates doTimeoutAction()
        {
            return CPFStates.PreMission_Delay;            
        }
    }
}
