/*
 * Runs the descent leg. Entry starts the CTD command-mode sampling timer, opens the valve and
 * enables the platform-velocity controller, and each action pass refreshes the velocity set point
 * through setPV and then applies glide control. checkEvents tests, in order, arrival at a station
 * (Park, or count the station and continue), bottom contact (Anchor) and the end of the descend
 * table (StartCPMode); StartCPMode is also the timeout target. Glide state is static and cleared
 * on every entry, so each descent starts with the controller running.
 */
using System;
using System.Threading;

using HWModules;
using SWModules;
using CPF.Profile_States;
using SensorModules;

namespace CPF.Profile_States
{
    public class Descend : Profile
    {   
        private enum Action { setPV = 0x01, lastAction, size = lastAction };
        static Action currentAction;

        const bool inDescend = true;

        /// <summary>
        /// True while gliding with the motor stopped, the valve closed and the controller off;
        /// shared across instances and reset in doStateEntryActions.
        /// </summary>
        static bool glideOn = false;


        public Descend(string name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 30 * 60 * 1000;
        }
           
    
        public override int doStateEntryActions()
        {
            basicStateEntry();
            ctd1.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);
            currentAction = Action.setPV;
            buoyancyEngine.openMV();
            SV.RunPVPID = true;
            glideOn = false;
            ProfileState.Clear();
            ProfileState.Append(profileStateNone);
            // just state name and timestamp in footer for log file
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Starting Descend");
            StateBase.sbTemp.Append('\t');
            StateBase.sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            SciLogger.appendToMsgFooter(sbTemp);
            return RetState.OK;            
        }

        public override int doStateActions()
        {

            switch (currentAction)
            {
                case Action.setPV:
                    nextAction = setPV();
                    // Runs after setPV, so the glide test and the set point use the same table
                    // index.
                    checkForGlide();
                    break;
                case Action.lastAction:
                    currentAction = Action.setPV;
                    break;
                default: break;
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return RetState.OK;
        }

        private void checkForGlide()
        {
            
            // Both values are compared as magnitudes, so the signs of the table velocity and of
            // the measured velocity do not matter.
            double ABSpvSP = Math.Abs(getTargetPV());
            double absDiff2Velocity = Math.Abs(ctd1.lpfResults.Diff2Velocity);

            // Hysteresis: glide starts only between 0.9 and 1.5 times the target speed but ends
            // only at or below 0.85 or above 1.6 times it. For example, with a 0.1 target it turns
            // on inside (0.09, 0.15) and then stays on from just above 0.085 up to 0.16, so small
            // changes do not make it toggle.
            if (!glideOn)
            { 
                // conditions for glide on
                if (ctd1.lpfResults.LPFPressure > 5)
                {
                    // ignore stuff above 5m due to bad rve data
                    if (absDiff2Velocity > 0.9 * ABSpvSP && absDiff2Velocity < 1.5 * ABSpvSP)
                    {
                        glideOn = true;
                        buoyancyEngine.stopMotor();
                        // Gives the motor time to stop before the valve is closed.
                        Thread.Sleep(500);
                        buoyancyEngine.closeMV();
                        SV.RunPVPID = false;
                        EngrLogger.writeToColumns(new Object[] { "Descend glide on" });
                    }
                }
            }
            else
            {
                // Leaving glide reopens the valve and re-enables the controller, undoing the valve
                // and controller steps taken when glide started.
                if (absDiff2Velocity <= 0.85 * ABSpvSP || absDiff2Velocity > 1.6 * ABSpvSP)
                // conditions for glide off
                {
                    glideOn = false;
                    buoyancyEngine.openMV();
                    SV.RunPVPID = true;
                    EngrLogger.writeToColumns(new Object[] { "Descend glide off" });
                }
            }
        }

        public override CPFStates checkEvents() 
        {
            // Park is tested before anchoring, so reaching a parking station takes priority over a
            // bottom detection in the same cycle; the table-end test runs only when neither fired.
            if (checkForParkOrSample())
                return CPFStates.Park;
            else if (checkAnchorConditions())
                return CPFStates.Anchor;
            // check for pressure table end
            else if (SV.PressureTableNum >= Mission.descendTable.Length)
                    return CPFStates.StartCPMode;
            else
                return CPFStates.Descend;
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
            return RetState.OK;
        }

        public override CPFStates doTimeoutAction()
        {
            return CPFStates.StartCPMode;
        }

        private bool checkForParkOrSample()
        {
            // PressureSetPoint is the shared value last written by setPV. If the station has no
            // park time, a new sample cycle starts and the table index advances, so the next setPV
            // targets the next entry and the descent continues.
            if (ctd1.SBE41LPF.RawPressure >= PressureSetPoint)
            {
                // check to see if parking required
                if (getParkTime() == TimeSpan.Zero)
                {
                    SciLogger.startNewSampleCycle(SciLogger.Instruments.ParkSample);
                    SV.PressureTableNum++;
                    return false;
                }
                else
                {
                    // setting PVSetPoint to zero, PVPID should decrease bellows content
                    PVSetPoint = 0.0;
                    // Returning true sends checkEvents to Park with the shared velocity set point
                    // already zeroed.
                    return true;
                }
            }
            else return false;
        }       
    }
}
