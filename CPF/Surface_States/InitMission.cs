/*
 * Brings the float up at mission start. Entry configures the pump controller, repeats a failure
 * message on the console when startup initialization failed, and powers and initializes each
 * sensor in its own try/catch so one failing device only logs an error. Each pass then runs one
 * action of a sequence: periodic global-issue checks, an SBE41 fast pressure request, a valve
 * exercise, bringing the bellows inside limits and exercising them, SBE41 wake, DS and DC
 * commands, MSC initialization and starting the CTD command mode timer. Reaching lastAction moves
 * to PreMission_Delay, while the 15-minute timeout goes to Init_Profile.
 */
using System;
using SWModules;
using HWModules;
using SensorModules;

namespace CPF.Surface_States
{
    public class InitMission : StateBase
    {
        /// <summary>
        /// Initialize surface cpf system
        /// </summary>

        private enum Action
        {
         checkSystem = 1,
         checkSBE41FastPressure,
         exerciseValve,
         moveBellowsInsideLimits,
         checkBellowsMovement,
         wakeSBE41,
         sendSBE41_DS,
         sendSBE41_DC,
         initMsc,
         startCommandModeTimer,
         lastAction,
         size = lastAction
        };

        private static Action currentAction;
        private SWModules.MessageQueue msgQ = MessageQueue.Instance;    // Provides comms between threads.
        /// <summary>
        /// Result of the last moveBellowsInsideLimits call; it is static, so it outlives a single
        /// visit to the state.
        /// </summary>
        private static int returnValue = -1;
        /// <summary>
        /// Counts global-issue checks made in checkSystem; reset to zero once the action advances.
        /// </summary>
        private static int numGIChecks = 0;
        /// <summary>
        /// Minimum spacing of 10 seconds between global-issue checks.
        /// </summary>
        private static TimeSpan GIUpdatePeriod = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Set at type initialization, so the first check can run on the first pass if more than 10
        /// seconds have passed since then.
        /// </summary>
        private static DateTime lastGIUpdate = DateTime.Now;

        public InitMission(string name)
        {
            stateName.Clear();
            stateName.Append(name);
            // 15 × 60000 ms, i.e. 900000 ms or 15 minutes.
            ECTimeout = 15 * 60000;
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();

            //Initialize VBE Controller board for powerup
            buoyancyEngine.setPumpMotorAccDeacc1e9();

            // On a failed initialization, whatever message is in sbTemp is sent to the console
            // five times, one second apart, but only if the console is open.
            if (SV.FailedInitialization)
            {
                if (btConsole.IsOpen)
                {
                    // Repeat the current status message on the console
                    for (int i = 0; i < 5; i++)
                    {
                        btConsole.SendLine(sbTemp);
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }

            // Entry always restarts the action sequence from checkSystem.
            currentAction = Action.checkSystem;

            // Individual sensor initializations are placed into a try/catch to capture any possible exception
            // (i.e. the sensor is missing.)  This way, if a sensor is missing, the remaining sensors will still
            // be initialized.  We don't want a single missing sensor to bring down the vehicle! The try/catch
            // here also facilitates allowing the vehicle to launch fron shore as well.  If the CPF gets an error
            // when trying to launch from shore, the CPF terminates the program immediately - because it expects
            // to be live on the water and have the ability to send messages (like ("ER,boot") over the iridium
            // system.  If the Iridium modem fails, this is not possible.  Hence, the vehicle should be launchable
            // from shore, which is the reason for the try cacth...
            try
            {
                flbb1.powerUp();
                System.Threading.Thread.Sleep(2000);
                flbb1.init();
                System.Threading.Thread.Sleep(1000);    // Without this initMsc always hangs after first attempt
                msgQ.processQMaxLimit();
            }
            catch
            {
                EngrLogger.writeToColumns(1, "[ERROR] initializing FLBB");
            }

            try
            {
                iModem1.powerUp();
                msgQ.processQMaxLimit();
            }
            catch
            {
                EngrLogger.writeToColumns(1, "[ERROR] initializing Iridium Modem");
            }

            try
            {
                ctd1.powerUp();
                System.Threading.Thread.Sleep(2000);
                msgQ.processQMaxLimit();
                ctd1.init();
                System.Threading.Thread.Sleep(1000);    // Without this initMsc always hangs after first attempt
                msgQ.processQMaxLimit();
            }
            catch
            {
                EngrLogger.writeToColumns(1, "[ERROR] initializing SBE41");
            }

            try
            {
                optode1.powerUp();
                System.Threading.Thread.Sleep(2000);
                msgQ.processQMaxLimit();
                System.Threading.Thread.Sleep(2000);    // Without this initMsc always hangs after first attempt
                msgQ.processQMaxLimit();
            }
            catch
            {
                EngrLogger.writeToColumns(1, "[ERROR] initializing Optode");
            }

            try
            {
                sbTemp.Clear();
                sbTemp.Append("Initializing Pressure, Temperature, Humidity sensor");
                EngrLogger.writeToColumns(sbTemp);
                System.Threading.Thread.Sleep(500);
                pthSensor.Initialize();
                System.Threading.Thread.Sleep(2000);
                msgQ.processQMaxLimit();
            }            
            catch
            {
                EngrLogger.writeToColumns(1, "[ERROR] initializing PTH");
            }

            try
            {
                sbTemp.Clear();
                sbTemp.Append("Initializing MSC");
                EngrLogger.writeToColumns(sbTemp);
                // The MSC block only powers its channel and waits 10 seconds; the MSC itself is
                // initialized later by the initMsc action.
                motherBoard.EnableChannelPower(5);
                System.Threading.Thread.Sleep(10000);
                msgQ.processQMaxLimit();
            }
            catch
            {
                EngrLogger.writeToColumns(1, "[ERROR] initializing MSC");
            }

            try
            {
                sbTemp.Clear();
                sbTemp.Append("Initializing Radiometer 1");
                EngrLogger.writeToColumns(sbTemp);
                motherBoard.EnableChannelPower(8);
                System.Threading.Thread.Sleep(2000);
                radiometer1.init();
                System.Threading.Thread.Sleep(1000);
                msgQ.processQMaxLimit();
            }
            catch
            {
                EngrLogger.writeToColumns(1, "[ERROR] initializing Radiometer 1");
            }

            return 1;
        }

        public override int doStateActions()
        {
        
            switch (currentAction)
            {
                // Advances only after six global-issue checks, each taken more than 10 seconds
                // after the previous one; e.g. if the first check runs at once, the sixth cannot
                // run before about 50 seconds, when numGIChecks reaches 6 and is reset.
                case Action.checkSystem:
                    if ((DateTime.Now - lastGIUpdate) > GIUpdatePeriod)
                    {
                        lastGIUpdate = DateTime.Now;
                        checkGlobalIssues();
                        numGIChecks++;
                        if (numGIChecks > 5)
                        {
                            numGIChecks = 0;
                            nextAction = (int)Action.checkSBE41FastPressure;
                        }
                    }
                    break;

                case Action.checkSBE41FastPressure:
                    ctd1.sendFastPressure();
                    nextAction = (int)Action.exerciseValve;
                    break;

                // Closes, opens and closes the main valve with 2-second settling waits, logging
                // what isValveOpen reports after each move; the final close is issued only if the
                // valve still reports open, and system data is captured before and after.
                case Action.exerciseValve:
                    checkSystemData(true);
                    buoyancyEngine.closeMV();
                    System.Threading.Thread.Sleep(2000);
                    if (buoyancyEngine.isValveOpen())
                    {
                        EngrLogger.writeToColumns("Closed valve isValveOpen = true");
                    }
                    else
                    {
                        EngrLogger.writeToColumns("Closed valve isValveOpen = false");
                    }
                    buoyancyEngine.openMV();
                    System.Threading.Thread.Sleep(2000);
                    if (buoyancyEngine.isValveOpen())
                    {
                        EngrLogger.writeToColumns("Opened valve isValveOpen = true");
                    }
                    else
                    {
                        EngrLogger.writeToColumns("Opened valve isValveOpen = false");
                    }
                    if (buoyancyEngine.isValveOpen())
                        buoyancyEngine.closeMV();
                    System.Threading.Thread.Sleep(2000);
                    if (buoyancyEngine.isValveOpen())
                    {
                        EngrLogger.writeToColumns("Closed valve isValveOpen = true");
                    }
                    else
                    {
                        EngrLogger.writeToColumns("Closed valve isValveOpen = false");
                    }
                    checkSystemData(true);
                    nextAction = (int)Action.moveBellowsInsideLimits;
                    break;
                
                // Powers the pumps, makes sure the valve is open, then asks the buoyancy engine to
                // bring the bellows inside limits: a positive result moves on to exercising the
                // bellows and zero repeats this action on the next pass.
                case Action.moveBellowsInsideLimits:
                    checkSystemData(true);
                    motherBoard.EnableChannelPower(2);  // CDF pump
                    motherBoard.EnableChannelPower(14);         // Pump Power
                    lheBoard.EnablePumpPower(true);
                    checkSystemData(true);
                    if (!buoyancyEngine.isValveOpen())
                        buoyancyEngine.openMV();
                    returnValue = buoyancyEngine.moveBellowsInsideLimits();
                    checkSystemData(true);
                    if (returnValue > 0)
                        nextAction = (int)Action.checkBellowsMovement;
                    else if (returnValue == 0)
                        nextAction = (int)Action.moveBellowsInsideLimits;
                    break;

                case Action.checkBellowsMovement:
                    checkBellowsMovement();
                    nextAction = (int)Action.wakeSBE41;
                    break;

                case Action.wakeSBE41:
                    // CR/LF wakes the SBE41 before the DS command.
                    ctd1.sendCRLF();
                    nextAction = (int)Action.sendSBE41_DS;
                    break;

                case Action.sendSBE41_DS:
                    nextAction = sendSBE41_DS();
                    break;

                case Action.sendSBE41_DC:
                    nextAction = sendSBE41_DC();
                    break;

                case Action.initMsc:
                    nextAction = initMsc();
                    break;

                case Action.startCommandModeTimer:
                    startCommandModeTimer();
                    nextAction = (int)Action.lastAction;
                    break;

                case Action.lastAction:
                    break;

            } 
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return 1;
        }

        /// <summary>
        /// Runs the MSC init sequence; on Fail it jumps to lastAction, so the CTD command mode
        /// timer is not started by this state in that case.
        /// </summary>
        private int initMsc()
        {
            if (msc1.SequenceSimple(msc1.InitMsc) == SendReturn.Fail)      // Baud fixed at 115200 for initMsc
                return (int)Action.lastAction;
            else
                return (int)Action.startCommandModeTimer;
        }

        /// <summary>
        /// lastAction is reached after startCommandModeTimer, or directly on an MSC init failure.
        /// </summary>
        public override CPFStates checkEvents()
        {
            if (currentAction == Action.lastAction)
                return CPFStates.PreMission_Delay;
            else
                return CPFStates.Init_Mission;
        }
        /// <summary>
        /// The two branches differ only in the timed-out flag passed to basicStateExit.
        /// </summary>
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
        /// <summary>
        /// A timeout skips PreMission_Delay and goes straight to Init_Profile.
        /// </summary>
        public override CPFStates doTimeoutAction()
        {
            return CPFStates.Init_Profile;
        }

        /// <summary>
        /// Only exercises the bellows; nothing is checked or returned.
        /// </summary>
        private void checkBellowsMovement()
        {
            buoyancyEngine.exerciseBellows();
        }

        /// <summary>
        /// Sends DS and waits: good goes to DC, no response repeats DS on the next pass, and an
        /// error skips DC and the MSC init to start the command mode timer directly.
        /// </summary>
        private int sendSBE41_DS()
        {
            int ret = -1;
            sbTemp.Clear();
            sbTemp.Append("Sending SBE41 ds command");
            EngrLogger.writeToColumns(sbTemp);
            sbTemp.Clear();
            ret = ctd1.waitForResponse(SBE41CTD.commands.DS, EC_TIMEOUT, 0);
            if (ret == SBE41CTD.GOOD_RESPONSE)
                return (int)Action.sendSBE41_DC;
            else if (ret == SBE41CTD.NO_RESPONSE)
                return (int)Action.sendSBE41_DS;
            else //Error
            {
                sbTemp.Clear();
                sbTemp.Append("[ERROR] in WFR(DS) command");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.startCommandModeTimer;
            }
        }

        /// <summary>
        /// Sends DC and waits: good and error both continue to initMsc, so a DC error is only
        /// logged; no response repeats DC.
        /// </summary>
        private int sendSBE41_DC()
        {
            int ret = -1;
            sbTemp.Clear();
            sbTemp.Append("Sending SBE41 dc command");
            EngrLogger.writeToColumns(sbTemp);
            sbTemp.Clear();
            ret = ctd1.waitForResponse(SBE41CTD.commands.DC, EC_TIMEOUT, 0);
            if (ret == SBE41CTD.GOOD_RESPONSE)
                return (int)Action.initMsc;
            else if (ret == SBE41CTD.NO_RESPONSE)
                return (int)Action.sendSBE41_DC;
            else //Error
            {
                sbTemp.Clear();
                sbTemp.Append("[ERROR] in WFR(DC) command");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.initMsc;
            }
        }

        /// <summary>
        /// PID constants are computed for the same sample period the CTD command mode timer is
        /// started with.
        /// </summary>
        private void startCommandModeTimer()
        {
            //Start timer for SBE41 command mode operation thread
            buoyancyEngine.calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
            ctd1.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);
            EngrLogger.writeToColumns("Init Mission started ctd1 comand mode timer");
        }

    }
}
