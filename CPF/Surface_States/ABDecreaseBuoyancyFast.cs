using Microsoft.SPOT.Hardware;
using SensorModules;
using HWModules;
using SWModules;
using System;
using System.Threading;

namespace CPF.Surface_States
{
    /// <summary>
    /// Buoyancy is reduced quickly until three filtered pressure readings in a row reach
    /// ABPressureThreshold, and then the state moves on to Descend. A timeout hands over to the
    /// slow state.
    /// </summary>
    public class ABDecreaseBuoyancyFast : StateBase
    {
        private static double lastRawPressure = 0.0;
        private TimeSpan stateEntryTime;

        enum Action { disablePower = 1, setBellows, lastAction, size = lastAction };
        private static Action currentAction;

        // -------------------------------------------------------- //
        public ABDecreaseBuoyancyFast(String name)
        {
            stateName.Clear();
            stateName.Append(name);
            // 900000 ms = 15 minutes.
            ECTimeout = 900000; // 15 min Timeout
        }

        //  The doStateEntryActions method is launched on entry and performs all actions
        //  required for startup.  Each state has one of these.

        public override int doStateEntryActions()
        {
            basicStateEntry();                  // do state entry actions in base class

            // Reset so that only readings from this entry count toward the threshold.
            ABRetractThresholdCount = 0;
                        
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Decreasing Buoyancy to pressure = ");
            StateBase.sbTemp.Append(MissionConfig.ABPressureThreshold.ToString("f2"));
            StateBase.sbTemp.Append(" at ");
            StateBase.sbTemp.Append(MissionConfig.ABRetractFastJV.ToString());
            StateBase.sbTemp.Append(" cps");
            EngrLogger.writeToColumns(StateBase.sbTemp);

            // prime the seabird LPF at command mode sample rates
            ctd1.LPFPressure(ctd1.SBE41LPF.RawPressure, 
                DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond, 
                MissionConfig.SBE41CommandModeSamplePeriod, true);

            // added 6/20/2014 to get rid of bad depths waiting for pressure LPF to cross command mode threshold
            // Since the LPF won't go away we do a compensating action to make sure the depth gets set to 0
            buoyancyEngine.resetPVPID();
            ctd1.clearRawPressureDL();

            stateEntryTime = Utility.GetMachineTime();

            currentAction = Action.disablePower;

            return 1;
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                // Runs once: powers down the other instruments, then moves on to setBellows.
                case Action.disablePower:

                    EngrLogger.Comment("Checking global issues before power down");
                    checkGlobalIssues();
                    EngrLogger.writeToColumns("Disabling unneeded power");
                    msc1.powerDown();
                    gps1.powerDown();
                    msc1.powerDown();
                    flbb1.powerDown();
                    optode1.powerDown();
                    radiometer1.powerDown();
                    EngrLogger.writeToColumns("Powering down Bluetooth");
                    // Blocks the state loop for 3 s between the power-down and the first bellows
                    // command.
                    Thread.Sleep(3000);
                    ABRetractThresholdCount = 0;
                    nextAction = (int)Action.setBellows;
                    EngrLogger.Comment("Checking global issues after power down");
                    checkGlobalIssues();
                    break;

                case Action.setBellows:
                    // The move is only restarted when the engine reports it is not already
                    // decreasing, so it is not reissued while running.
                    if (!buoyancyEngine.decreasingBuoyancy)
                        buoyancyEngine.decreaseBuoyancy(MissionConfig.ABRetractFastJV);
                    nextAction = (int)Action.setBellows;
                    break;

                case Action.lastAction:
                    break;
            }


            // if all actions in previous state are done then true is returned and
            // the appropriate action returns -1 so the instrument will fall through
            // the CASE statement. This way actions can be overlapped.
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);

            return 1;
        }
        // doStateActions

        //******************************************************************
        //  Decides when to move to next state.

        public override CPFStates checkEvents()
        {
            // The threshold is checked only during setBellows.
            if (currentAction == Action.setBellows)
            {
                if (checkForJustNegative())
                {
                    // Stop changing buoyancy
                    buoyancyEngine.stopMotor();

                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
                    StateBase.sbTemp.Append('\t');
                    StateBase.sbTemp.Append("Exiting Dec Buocy depth > threshold ");
                    StateBase.sbTemp.Append(MissionConfig.ABPressureThreshold.ToString("f1"));
                    StateBase.sbTemp.Append(" dBar");
                    StateBase.sbTemp.Append('\t');
                    StateBase.sbTemp.Append(ctd1.SBE41LPF.RawPressure.ToString("f2"));
                    StateBase.sbTemp.Append('\t');
                    StateBase.sbTemp.Append(SV.BellowsPosition.ToString("f2"));
                    StateBase.sbTemp.Append('\t');
                    StateBase.sbTemp.Append(SV.busVoltage.ToString("f2"));
                    StateBase.sbTemp.Append('\t');
                    StateBase.sbTemp.Append(SV.busAmps.ToString("f2"));
                    SciLogger.writeToLog(StateBase.sbTemp);
                    SciLogger.appendToMsgFooter(StateBase.sbTemp);
                    // Replace changes sbTemp in place, so it must come after the two science log
                    // writes, which keep the tabs.
                    EngrLogger.writeToColumns(StateBase.sbTemp.Replace('\t', ','));

                    return CPFStates.Descend;
                }
                else
                    return CPFStates.ABD_Fast;

            }
            else
            {
                return CPFStates.ABD_Fast;
            }
        }

        // checkEvents

        //******************************************************************
        //******************************************************************

        public override int doExitActions(bool timedOut)
        {
            if (timedOut)
            {
                //do basic exit actions in base class
                basicStateExit(true);
            }
            else
            {
                //do basic exit actions in base class
                basicStateExit(false);
            }

            return 1;
        }

        // doExitActions
        public override CPFStates doTimeoutAction()
        {
            // Timeout hands over to the slow decrease rather than to Descend.
            return CPFStates.ABD_Slow;
        }
        //******************************************************************
        private bool checkForJustNegative()
        {
            // Watch for the really negative points and ignore them
            if (ctd1.SBE41LPF.RawPressure > -1 && ctd1.SBE41LPF.RawPressure < 2)
            {
                if (ctd1.SBE41LPF.RawPressure >= MissionConfig.ABPressureThreshold)
                    ABRetractThresholdCount++;
                else
                    ABRetractThresholdCount = 0;
                lastRawPressure = ctd1.SBE41LPF.RawPressure;
            }
            else
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Throwing away bad pressure in checkForJustNegative: ");
                StateBase.sbTemp.Append(ctd1.SBE41LPF.RawPressure.ToString());
                EngrLogger.writeToColumns(StateBase.sbTemp);
            }

            if (currentAction == Action.setBellows)
            {
                // Three accepted readings in a row at or above the threshold are needed, and any
                // lower reading resets the count. For example, with a 0.5 threshold, 0.6, 0.7,
                // 0.4, 0.6 gives a count of 1.
                if (ABRetractThresholdCount >= 3)
                    return true;
            }

            return false;
        }
    }

}
