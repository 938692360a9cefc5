using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Threading;
using System.Runtime.CompilerServices;

namespace CPF
{
    /// <summary>
    /// Runs once per profile. The SBE41 reset, profile count and GPS time sync all happen in one
    /// pass before the state moves on to surfaceOpsSetBellows.
    /// </summary>
    public class InitProfile : StateBase
    {
        /// <summary>
        /// Values start at 1 and run in order. checkReturn moves currentAction along by these
        /// numbers, so adding a step means putting it before lastAction.
        /// </summary>
        private enum Action { initProfileActions = 1, lastAction, size = lastAction}
        private static Action currentAction;

        public InitProfile(string name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 60000;
        }

        public override int doStateEntryActions()
        {
            StateBase.basicStateEntry();
            currentAction = Action.initProfileActions;
            // Initialize pressure table index on state entry
            SV.PressureTableNum = 0;
            Program.dumpCPExceptionCounter = 0;
            // Clear nav strings on state entry to decrease chance of overrun during operations time by serial port overhead
            EVK7GPS.sbdwtGPS.Clear();
            InstrumentHandler.clearSBDWTCPData();
            SBE41.LPFPressure(SV.Pressure, SV.PressureTimeStamp.Ticks / 1E7, true);
            EngrLogger.writeToColumns(false, "Sending PUBX,00");
            EVK7GPS.sendI2CCmd("$PUBX,00*33\r\n");
            return (1);
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.initProfileActions:
                    SBE41.sendStopProfile();  // put SBE41 into command mode to find out where it is - profiling or sleeping
                    Thread.Sleep(1000);
                    EngrLogger.writeToColumns(false, "Resetting SBE41 with qsr");
                    SBE41.resetSBE41();  // which ought to leave it sleeping in a known state
                    // The count goes up before the limit test. With MaxProfiles = 10, the profile
                    // that takes ProfileNum from 9 to 10 turns recovery mode on.
                    SV.ProfileNum++;
                    if (SV.ProfileNum >= SV.MaxProfiles)
                    {
                        EngrLogger.writeToColumns(false, "Exceeded max profiles, setting recovery mode true");
                        SV.RecoveryMode = true;
                        // ORs in one bit, so other recovery reasons already set in RecModeStat are
                        // kept.
                        SV.RecModeStat |= SV.BIN00000100;
                    }
                    // Turn on the GPS, if not already on
                    if (!Program.GPS_PWR_STAT) EVK7GPS.ON();
                    EngrLogger.writeToColumns(false, "Synching system time to GPS");
                    Thread.Sleep(1000); // Give the GPS a chance to send the data between being powered on and sending the time command
                    EVK7GPS.setSystemTime(EVK7GPS.sendI2CCmd("$PUBX,04*37\r\n"));
                    // All of initProfileActions happens in this one call. Pointing ActionReturn at
                    // lastAction lets checkEvents leave the state on the next check.
                    StateBase.ActionReturn = (int)Action.lastAction;
                    break;
                case Action.lastAction:
                    break;
                default:
                    break;
            }  //end switch
            //must be the last line in doStateActions
            currentAction = (Action)checkReturn(StateBase.ActionReturn, (int)currentAction);
            return (1);
        }  //end doStateActions

        public override CPFStates checkEvents()
        {
            //if we hit the last action it means we're done with the state
            if (currentAction == Action.lastAction)
                return (CPFStates.surfaceOpsSetBellows);
            else
                return (CPFStates.initProfile);
        }

        public override int doExitActions(bool timedOut)
        {
            if (timedOut)
            {
                StateBase.basicStateExit(true);
            }
            else
            {
                StateBase.basicStateExit(false);
            }
            return (1);
        }

        public override CPFStates doTimeoutAction()
        {
            // A timeout leads to the same state as normal completion, so profiling goes on even if
            // the SBE41 or GPS steps hung.
            return (CPFStates.surfaceOpsSetBellows);
        }

        
    }
}
