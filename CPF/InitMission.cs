/*
 * Runs the mission start-up state as a sequence of actions, one per call of doStateActions. It
 * reads bellows position and battery, calls SBE41.sendFastPressure, cycles the valve, then brings
 * the bellows inside its limits and exercises it. It wakes SBE41, runs its ds and dc exchanges and
 * starts its command-mode timer, then runs an Optode get all and a sample request. Each helper
 * returns the next Action number, or its own to be polled again, and checkReturn turns that into
 * currentAction. checkEvents moves to initProfile once lastAction is reached.
 */
using System;
using Microsoft.SPOT;
using System.Threading;
using Microsoft.SPOT.Hardware;
using System.Runtime.CompilerServices;

namespace CPF
{
    public class InitMission : StateBase
    {
        /// <summary>
        /// Values run from readBPandBatteryVandI = 1 to lastAction = 12, and size equals
        /// lastAction. No Action has the value 0, which moveBellowsInsideLimits returns while the
        /// bellows is still moving.
        /// </summary>
        private enum Action { readBPandBatteryVandI = 1, checkSBE41FastPressure, exerciseValve, moveBellowsInsideLimits, 
            checkBellowsMovement, wakeSBE41, sendSBE41_DS, sendSBE41_DC, 
            startCommandModeTimer, sendOptodeGetAll, sendOptodeDoSample,
            lastAction, size = lastAction}
        /// <summary>
        /// Static, so the position in the sequence persists between calls of doStateActions.
        /// </summary>
        private static Action currentAction;
        private static EnergyMonitor.EnergyMonitorData EMData = new EnergyMonitor.EnergyMonitorData();
        private static DateTime timeNow = new DateTime();
        
        public InitMission(string name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 300000;
        }

        public override int doStateEntryActions()
        {
            StateBase.basicStateEntry();
            // Entry restarts at the first action, so entering the state again repeats the whole
            // start-up.
            currentAction = Action.readBPandBatteryVandI;
            //set the stucktest bool so the ESB won't produce erroneous results.
            SV.CheckStuckPressure = false;
            // ORs in the bit worth 256 and leaves the other bits of RecModeStat unchanged.
            SV.RecModeStat |= 256;
            return (1);
        }

        public override int doStateActions()
        {
            // Each call runs one action, so exchanges with the sensors are spread over many calls.
            // The valve case is the exception: it sleeps 3 x 2000 ms = 6 s within a single call.
            switch (currentAction)
            {
                case Action.readBPandBatteryVandI:
                    StateBase.ActionReturn = readBPandBatteryVandI();
                    break;
                case Action.checkSBE41FastPressure:
                    // We're connected, now initialize and wake up pressure instrument
                    SBE41.sendFastPressure();
                    StateBase.ActionReturn = (int)Action.exerciseValve;
                    break;
                case Action.exerciseValve:
                    // Closes, opens and closes the valve again, logging isValveOpen 2 s after each
                    // step, so the valve ends closed.
                    Elmo.closeValve();
                    Thread.Sleep(2000);
                    if (Elmo.isValveOpen()) EngrLogger.writeToColumns(false, "Closed valve isValveOpen = true");
                    else EngrLogger.writeToColumns(false, "Closed valve isValveOpen = false");
                    Elmo.openValve();
                    Thread.Sleep(2000);
                    if (Elmo.isValveOpen()) EngrLogger.writeToColumns(false, "Opened valve isValveOpen = true");
                    else EngrLogger.writeToColumns(false, "Opened valve isValveOpen = false");
                    Elmo.closeValve();
                    Thread.Sleep(2000);
                    if (Elmo.isValveOpen()) EngrLogger.writeToColumns(false, "Closed valve isValveOpen = true");
                    else EngrLogger.writeToColumns(false, "Closed valve isValveOpen = false");
                    StateBase.ActionReturn = (int)Action.moveBellowsInsideLimits;
                    break;
                case Action.moveBellowsInsideLimits:
                    StateBase.ActionReturn = moveBellowsInsideLimits();
                    break;
                case Action.checkBellowsMovement:
                    StateBase.ActionReturn = checkBellowsMovement();
                    break;
                case Action.wakeSBE41:
                    // We're connected, wake up instrument
                    SBE41.sendCRLF();
                    StateBase.ActionReturn = (int)Action.sendSBE41_DS;
                    break;
                case Action.sendSBE41_DS:
                    StateBase.ActionReturn = sendSBE41_DS();
                    break;
                case Action.sendSBE41_DC:
                    StateBase.ActionReturn = sendSBE41_DC();
                    break;
                case Action.startCommandModeTimer:
                    StateBase.ActionReturn = startCommandModeTimer();
                    break;
                case Action.sendOptodeGetAll:
                    StateBase.ActionReturn = sendOptodeGetAll();
                    break;
                case Action.sendOptodeDoSample:
                    // No reply is awaited after the sample request; the sequence ends with the
                    // next action.
                    Optode.doSample();
                    StateBase.ActionReturn = (int)Action.lastAction;
                    break;
                // lastAction does nothing; checkEvents sees it and leaves the state.
                case Action.lastAction:
                    break;
                default:
                    break;
            }
            //must be the last line in doStateActions
            currentAction = (Action)checkReturn(StateBase.ActionReturn, (int)currentAction);
            return (1);
        }

        public override CPFStates checkEvents()
        {
            //if we hit the last action it means we're done with the state
            if (currentAction == Action.lastAction)
                return (CPFStates.initProfile);
            else
                return (CPFStates.initMission);
        }

        public override int doExitActions(bool timedOut)
        {
            // basicStateExit is told whether the exit came from the timeout.
            if (timedOut)
            {
                StateBase.basicStateExit(true);
            }
            else
            {
                StateBase.basicStateExit(false);
            }
            //turn on the stuck pressure check so we can analyze missions with the ESB
            SV.CheckStuckPressure = true;
            return (1);
        }

        public override CPFStates doTimeoutAction()
        {
            // A timeout leads to initProfile, the same state that normal completion reaches.
            return (CPFStates.initProfile);
        }

        private static int checkBellowsMovement()
        {
            // Runs in a single call and always moves on to wakeSBE41.
            Elmo.exerciseBellows();
            return ((int)Action.wakeSBE41);
        }

        private static int readBPandBatteryVandI()
        {

            double bPos = double.NaN;
            timeNow = DateTime.Now;
            EMData = EnergyMonitor.readEM();
            bPos = ADC2485.readBellowsPosition();
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Bellows Position = ");
            // Bellows position is logged with 3 decimals, and voltage and current with 2 and 3.
            StateBase.sbTemp.Append(bPos.ToString("f3"));
            StateBase.sbTemp.Append("  Battery Voltage = ");
            StateBase.sbTemp.Append(EMData.voltage.ToString("f2"));
            StateBase.sbTemp.Append("  and Current = ");
            StateBase.sbTemp.Append(EMData.current.ToString("f3"));
            // The same readings also go to their own dateTime, state, battery volts and amps
            // columns.
            EngrLogger.writeToColumns(false,
                EngrLogger.ColumnNums.dateTime, timeNow,
                EngrLogger.ColumnNums.state, Program.CurrentState,
                EngrLogger.ColumnNums.comment, StateBase.sbTemp,
                EngrLogger.ColumnNums.batteryBusVolts, EMData.voltage,
                EngrLogger.ColumnNums.batteryBusAmps, EMData.current);
            return ((int)Action.checkSBE41FastPressure);
        }

        private static int moveBellowsInsideLimits()
        {
            // Move bellows in if outside of inner bounds - with proper sign convention and 12/23/14 bounds
            if (Program.bellowsPosition > 156.0)
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Retracting bellows inside limits");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                // The retracting flag keeps the move from being reissued on every call while it is
                // already running.
                if (!Elmo.retracting)
                    Elmo.retractBellows(10000);
                return (0);
            }
            else if (Program.bellowsPosition < 86.0)
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Extending bellows inside limits");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                // Likewise, extending is checked so a running extend is not restarted.
                if (!Elmo.extending)
                    Elmo.extendBellows(10000);
                return (0);
            }
            else
            {
                Elmo.stopMotor();
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Bellows inside limits");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                StateBase.sbTemp.Clear();
                return ((int)Action.checkBellowsMovement);
            }
        }

        private static int sendSBE41_DS()
        {
            int retVal = -1;
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Sending SBE41 ds command");
            EngrLogger.writeToColumns(false, StateBase.sbTemp);
            StateBase.sbTemp.Clear();
            
            // A result of 0 repeats this action on the next call, which also logs the send line
            // again. A result of 1 moves on to dc. Any other result is logged and skips dc, going
            // straight to startCommandModeTimer.
            retVal = SBE41.waitForResponse(SBE41.commands.ds);
            if (retVal == 0)
                return ((int)Action.sendSBE41_DS);
            else if (retVal == 1)
                return ((int)Action.sendSBE41_DC);
            else
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Error in WFR(DS) command");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                StateBase.sbTemp.Clear();
                return ((int)Action.startCommandModeTimer);
            }
        }

        private static int sendSBE41_DC()
        {
            int retVal = -1;
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Sending SBE41 dc command");
            EngrLogger.writeToColumns(false, StateBase.sbTemp);
            StateBase.sbTemp.Clear();
            
            // Success and failure both lead to startCommandModeTimer; only 0 repeats this action.
            retVal = SBE41.waitForResponse(SBE41.commands.dc);
            if (retVal == 0)
                return ((int)Action.sendSBE41_DC);
            else if (retVal == 1)
                return ((int)Action.startCommandModeTimer);
            else
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Error in WFR(DC) command");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                StateBase.sbTemp.Clear();
                return ((int)Action.startCommandModeTimer);
            }
        }

        private static int startCommandModeTimer()
        {
            SBE41.startSBE41CommandModeTimer();
            return ((int)Action.sendOptodeGetAll);
        }

        private static int sendOptodeGetAll()
        {
            int retVal = -1;
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Sending Optode Get All command");
            EngrLogger.writeToColumns(false, StateBase.sbTemp);
            StateBase.sbTemp.Clear();

            // Same return codes as the SBE41 helpers. On an error the sample request is skipped
            // and the state goes straight to lastAction.
            retVal = Optode.waitForResponse(Optode.commands.getAll);
            if (retVal == 0)
                return ((int)Action.sendOptodeGetAll);
            else if (retVal == 1)
                return ((int)Action.sendOptodeDoSample);
            else
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Optode error, moving to last action");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                StateBase.sbTemp.Clear();
                return ((int)Action.lastAction);
            }
        }//end sendOptodeGetAll()

        /// <summary>
        /// Logs, calls FLBB.init and returns checkSBE41FastPressure as the next action.
        /// </summary>
        private static int initFLBB()
        {
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Initializing FLBB");
            EngrLogger.writeToColumns(false, StateBase.sbTemp);
            StateBase.sbTemp.Clear();
            FLBB.init();
            return ((int)Action.checkSBE41FastPressure);
        }
    }
}
