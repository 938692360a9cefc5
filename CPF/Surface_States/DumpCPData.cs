/*
 * Uploads stored data from the SBE41 CTD at the surface and then rearms its command mode timer.
 * Entry ends the science sample cycle and closes the valve. Each pass then runs one step of a
 * chain of CTD commands (CR/LF, binaverage, DA and DAH), each waiting on ctd1.waitForResponse. A
 * good response moves to the next command, no response repeats the same command, and an error
 * jumps straight to restartCommandTimer. Every path ends in restartCommandTimer, which sets
 * lastAction, and checkEvents then moves to Surface_Ops; the 15-minute timeout also leads to
 * Surface_Ops.
 */
using System;
using SWModules;
using HWModules;
using SensorModules;


namespace CPF.Surface_States
{
    public class DumpCPData : StateBase
    {
        /// <summary>
        /// Send commands to the CTD to upload conductivity and pressure data
        /// </summary>

        private enum Action
        {
            sendCRLF = 1,
            sendBinaverage,
            sendDA,
            sendDAH,
            restartCommandTimer,
            lastAction,
            size = lastAction
        };

        private static Action currentAction;
        public DumpCPData(string name )
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 60000 * 15;// 15 minutes
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            // The valve is closed before any command is sent and is not reopened in this state.
            buoyancyEngine.closeMV();
            currentAction = Action.sendCRLF;
            SciLogger.endSampleCycle();
            return 1;
        }

        public override int doStateActions()
        {
        
            // Each pass runs exactly one step; the step's return value is the next action, passed
            // through checkActionReturn to become currentAction for the following pass.
            switch (currentAction)
            {
                case Action.sendCRLF:
                    nextAction = sendCRLFWait();
                    break;

                case Action.sendBinaverage:
                    nextAction = sendBinaverage();
                    break;

                case Action.sendDA:
                    nextAction = sendDAWait();
                    break;

                case Action.sendDAH:
                    nextAction = sendDAHWait();
                    break;

                case Action.restartCommandTimer:
                    nextAction = restartCommandTimer();
                    break;
                    
                case Action.lastAction:
                    break;
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return 1;
        }

        public override CPFStates checkEvents()
        {
            // Only lastAction, reached solely through restartCommandTimer, releases the state; any
            // other action keeps it here.
            if (currentAction == Action.lastAction)
            {
                return CPFStates.Surface_Ops;
            }
            else
            {
                return CPFStates.Dump_CP_Data;
            }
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
            // A timeout skips the remaining commands and the timer restart, going straight to
            // Surface_Ops.
            return CPFStates.Surface_Ops;
        }

        /// <summary>
        /// Wakes the CTD with CR/LF before the upload commands; an error abandons the upload but
        /// still goes through restartCommandTimer.
        /// </summary>
        private int sendCRLFWait()
        {
            int ret = ctd1.waitForResponse(SBE41CTD.commands.CRLF, 5, 5); //uses event timeout as total timeout in this case
            if (ret == SBE41CTD.GOOD_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Got CR/LF response");
                EngrLogger.writeToColumns(sbTemp);
                return (int)Action.sendBinaverage;
            }
            else if (ret == SBE41CTD.NO_RESPONSE)
            {
                // Retrying here has no count limit; only the state's 15-minute timeout ends it.
                return (int)Action.sendCRLF;
            }
            else //Error
            {
                sbTemp.Clear();
                sbTemp.Append("Didn't get CR/LF response, exiting dumpCPData");
                EngrLogger.writeToColumns(sbTemp);
                return (int)Action.restartCommandTimer;
            }
        }

        private int sendDDWait()
        {
            int ret;
            EngrLogger.writeToColumns("Sending dd wait command");
            ret = ctd1.waitForResponse(SBE41CTD.commands.DD, EC_TIMEOUT, 0);
            if (ret == SBE41CTD.GOOD_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Good dd response; Upload sucessful");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.restartCommandTimer;
            }
            else if (ret == SBE41CTD.NO_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Trying again for dd response");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.sendDA;
            }
            else //Error
            {
                sbTemp.Clear();
                sbTemp.Append("Didn't get dd response, restarting command timer");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.restartCommandTimer;
            }
        }

        /// <summary>
        /// Asks the CTD for binaverage; success leads to DA, no response retries binaverage, and an
        /// error skips DA and DAH for restartCommandTimer.
        /// </summary>
        private int sendBinaverage()
        {
            int ret;
            EngrLogger.writeToColumns("Sending binaverage wait command");
            ret = ctd1.waitForResponse(SBE41CTD.commands.binaverage, EC_TIMEOUT, 0);
            if (ret == SBE41CTD.GOOD_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Got good binaverage response");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.sendDA;
            }
            else if (ret == SBE41CTD.NO_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Trying again for binaverage response");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.sendBinaverage;
            }
            else //Error
            {
                sbTemp.Clear();
                sbTemp.Append("Didn't get binaverage response, restarting command timer");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.restartCommandTimer;
            }
        }

        /// <summary>
        /// Sends DA; success leads to DAH, no response retries DA on the next pass, and an error
        /// skips DAH for restartCommandTimer.
        /// </summary>
        private int sendDAWait()
        {
            int ret;
            EngrLogger.writeToColumns("Sending da wait command");
            ret = ctd1.waitForResponse(SBE41CTD.commands.DA, EC_TIMEOUT, 0);
            if (ret == SBE41CTD.GOOD_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Good da response; Upload sucessful");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.sendDAH;
            }
            else if (ret == SBE41CTD.NO_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Trying again for da response");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.sendDA;
            }
            else //Error
            {
                sbTemp.Clear();
                sbTemp.Append("Didn't get da response, restarting command timer");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.restartCommandTimer;
            }

        }

        /// <summary>
        /// Sends DAH, the last upload command; both success and error continue to
        /// restartCommandTimer, while no response retries DAH.
        /// </summary>
        private int sendDAHWait()
        {
            int ret;
            EngrLogger.writeToColumns("Sending dah wait command");
            ret = ctd1.waitForResponse(SBE41CTD.commands.DAH, EC_TIMEOUT, 0);
            if (ret == SBE41CTD.GOOD_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Good dah response; Upload sucessful");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.restartCommandTimer;
            }
            else if (ret == SBE41CTD.NO_RESPONSE)
            {
                sbTemp.Clear();
                sbTemp.Append("Trying again for dah response");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.sendDAH;
            }
            else //Error
            {
                sbTemp.Clear();
                sbTemp.Append("Didn't get dah response, restarting command timer");
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return (int)Action.restartCommandTimer;
            }
        }

        /// <summary>
        /// Runs once at the end of every path through the chain. The PID constants are computed for
        /// the same config period the CTD command mode timer is then started with, and the method
        /// always returns lastAction.
        /// </summary>
        private int restartCommandTimer()
        {
            //Reset timer for SBE41 command mode operation
            ctd1.sendCRLF();
            System.Threading.Thread.Sleep(1000);
            buoyancyEngine.calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
            ctd1.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);

            return (int)Action.lastAction;
        }


    }
}
