/*
 * Runs the float's surface period as a step-by-step state. Each call to doStateActions does one
 * step of an Action sequence: surface optode and OCR samples, an optional instrument configuration
 * fetch and GPS fix, closing and reopening the log files, then a modem exchange that sends an SBD
 * message and reads back any queued reply. nextAction is chosen per step and fed through
 * checkActionReturn into currentAction. checkEvents leaves for ABD_Fast once lastAction is reached
 * or SV.SurfaceOpsGo is set. A separate RUDICS file-upload thread is driven by
 * actionSendFilesViaRUDICS, but the sendFileViaRUDICS step skips straight to message building.
 */
namespace CPF.Surface_States
{
    using HWModules;
    using SensorModules;
    using SWModules;
    using Microsoft.SPOT.IO;
    using System;
    using System.IO;
    using System.Threading;
    using System.Text;

    public class SurfaceOps : StateBase
    {
        /// <summary>
        /// Used to push the sample timer one day into the past on entry, so the first surface
        /// sample starts without waiting.
        /// </summary>
        private static TimeSpan oneDay = new TimeSpan(24, 0, 0);
        /// <summary>
        /// Upper limit shared by RUDICS dial retries and by failed modem logout commands after the
        /// upload thread ends.
        /// </summary>
        private const int RUDICSEXITMAXATT = 10;
        private int numSats = 0;
        private static int wfrReturn = 0;
        /// <summary>
        /// Set once endProfile has rolled the log files, so doExitActions does not close and reopen
        /// them a second time.
        /// </summary>
        private static bool startedNewFiles = false;

        private Action currentAction;
        private bool waiting = false;
        private int waitCounter = 0;
        private TimeSpan getSurfaceSamplesStartTime = new TimeSpan();
        /// <summary>
        /// Minimum 25 s gap between surface samples, and the wait after the last sample before the
        /// sequence moves on.
        /// </summary>
        private TimeSpan getSurfaceSamplesWaitTime = new TimeSpan(0, 0, 25);
        private bool firstGetSurfaceSamples = true, thenGetMscConfig = false;
        private static int maxSBDIXTrys = 2;
        private static int numSurfaceSamplesGotten = 0;
        /// <summary>
        /// Sample count per surface period; with the 25 s gap the first starts at once, samples 2
        /// to 5 follow at 25 s spacing, and the step ends at least 25 s after the fifth, so about
        /// 125 s in all.
        /// </summary>
        private static int numSurfaceSamplesToGet = 5;
        /// <summary>
        /// True from thread start until the data-mode escape and ATH0 have both succeeded;
        /// actionSendFilesViaRUDICS returns this flag.
        /// </summary>
        private static bool bRUDICSThreadRunning = false;
        /// <summary>
        /// Selects which logout command is sent next: false sends the escape sequence, true sends
        /// ATH0.
        /// </summary>
        private static bool bEscapeSeqReceived = false;
        private static int iRUDICSLogoutAttempts = 0;
        private static Thread threadRudics = null;
        private static int resp;
        private static readonly StringBuilder UDF = new StringBuilder("Uploading Data File name = ");
        private static bool timeSynced = false;
        private static bool telemetryDone = false;

        private bool _lastFileSentSuccess;
        private bool _lastFileReceivedSuccess;
        /// <summary>
        /// Guards the two success flags, which the RUDICS worker thread writes.
        /// </summary>
        private object _rLock = new object();
        /// <summary>
        /// File currently being uploaded over RUDICS; null means the next file must be dequeued.
        /// </summary>
        private string _lastFileName = null;
        /// <summary>
        /// Retries of _lastFileName; reset to 0 on each dequeue, so a file gets one send plus up to
        /// MaxFileAttempts retries.
        /// </summary>
        private int _lastFileAttempts = 0;

        private const int MaxFileAttempts = 3;

        public int sbdiTryNum = 0;
        public int sbdrtTryNum = 0;

        public SurfaceOps(String name)
        {
            stateName.Clear();
            stateName.Append(name);
            // 20 × 60 × 1000 = 1,200,000, twenty minutes in milliseconds, after which
            // doTimeoutAction is used.
            ECTimeout = 20 * 60 * 1000;
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            // Clears per-visit state because several of these fields are static and would
            // otherwise keep values from the previous surfacing.
            startedNewFiles = false;
            SV.SurfaceOpsGo = false;
            sbdiTryNum = 0;
            sbdrtTryNum = 0;
            sendAckSBD = SbdReply.OK;
            iModem1.powerUp();
            gps1.synchToGPSTime();
            buoyancyEngine.closeMV();
            lheBoard.UpdateBatteryBank();
            currentAction = Action.getSurfaceSamples;
            sbdiTryNum = 0;
            firstGetSurfaceSamples = true;
            // Places the start time one day back, so the first elapsed-time check in
            // getSurfaceSamples passes at once.
            getSurfaceSamplesStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime().Subtract(oneDay);      // Reset with large value
            optode1.powerUp();
            radiometer1.powerUp();

            sbTemp.Clear().Append("Profile Number = ").Append(SV.ProfileNum);
            EngrLogger.writeToColumns(sbTemp);
            Thread.Sleep(1000);
            ctd1.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);
            numSurfaceSamplesGotten = 0;

            // Channel 2 power and pump power are turned off for the surface period; doExitActions
            // turns both back on.
            motherBoard.DisableChannelPower(2);
            lheBoard.EnablePumpPower(false);

            return NORMAL;
        }

        public int CurrentAction
        {
            get { return (int)currentAction; }
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.getSurfaceSamples:
                    if (firstGetSurfaceSamples)
                    {
                        // The sampling phase fires one sample per pass once 25 s have passed since
                        // the last one, until five have been started.
                        if (numSurfaceSamplesGotten < numSurfaceSamplesToGet)
                        {
                            if (Microsoft.SPOT.Hardware.Utility.GetMachineTime() - getSurfaceSamplesStartTime > getSurfaceSamplesWaitTime)
                            {
                                sbTemp.Clear().Append("Starting Surface Optode and OCR Samples number ");
                                sbTemp.Append((numSurfaceSamplesGotten + 1).ToString()).Append(" of ").Append(numSurfaceSamplesToGet.ToString());
                                EngrLogger.writeToColumns(sbTemp);
                                //Write header to the sci log file first.
                                sbTemp.Append('\t');
                                sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
                                SciLogger.writeToLog(sbTemp);
                                SciLogger.appendToMsgFooter(sbTemp);
                                Thread.Sleep(1000);
                                SciLogger.startNewSampleCycle(SciLogger.Instruments.Optode | SciLogger.Instruments.OCR);
                                numSurfaceSamplesGotten++;
                                getSurfaceSamplesStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                            }
                        }
                        else
                        {
                            // After the fifth sample, the else branch below waits a further 25 s
                            // before leaving this step.
                            firstGetSurfaceSamples = false;
                            thenGetMscConfig = true;
                        }
                    }
                    else
                    {
                        if (Microsoft.SPOT.Hardware.Utility.GetMachineTime() - getSurfaceSamplesStartTime > getSurfaceSamplesWaitTime)
                        {
                            EngrLogger.writeToColumns("Surface sampling finished");
                            // Only the first pass through sampling sets thenGetMscConfig, so a
                            // return to this step without it goes directly to sendSBDD2.
                            nextAction = (thenGetMscConfig == true) ? (int)Action.getMscConfigs : (int)Action.sendSBDD2;

                            if (thenGetMscConfig == true)
                            {
                                SciLogger.appendMscDataFileTimeStamp(DateTime.Now, true); //Must set this before doing setUploadMode.
                                msc1.StartGetConfigsSequencer();
                            }
                            thenGetMscConfig = false;
                        }
                    }
                    break;

                case Action.getMscConfigs:
                    {
                        // A nonzero return from the configuration sequencer means it has finished;
                        // until then this step is repeated.
                        if (msc1.SequenceGetConfigs(false) != 0)
                            nextAction = (int)Action.readGpsI2C;
                    }
                    break;

                case Action.readGpsI2C:   //This step is necessary because the ublox module needs to go 
                                          //into power down mode to reduce the noise in the IM. This will
                                          //wake it up to gather a fix.
                    {
                        numSats = gps1.getGPSPosition((int)gpsUBlox.sourceTypes.I2C);
                        SciLogger.updateLatLon(gps1.latestPosition);
                        nextAction = (int)Action.endProfile;
                    }
                    break;

                // Closes the sample cycle and rolls the engineering and science log files before
                // any modem traffic starts.
                case Action.endProfile:
                    SciLogger.endSampleCycle();
                    startNewEngAndSciFiles();
                    startedNewFiles = true;
                    nextAction = (int)Action.sendSBDD2;
                    break;

                case Action.sendSBDD2:
                    {
                        // Each modem step only sets nextAction when waitForResponse returns
                        // nonzero, which the code treats as the command having finished.
                        if (iModem1.waitForResponse(NAL_A3LAR.commands.SBDD2) != 0)
                            nextAction = (int)Action.sendCREG;
                    }
                    break;

                case Action.sendCREG:
                    {
                        if (iModem1.waitForResponse(NAL_A3LAR.commands.CREG) != 0)
                            nextAction = (int)Action.sendCSQ;
                    }
                    break;

                // No command is sent here; the step just moves on.
                case Action.sendCSQ:
                    nextAction = (int)Action.sendFileViaRUDICS;
                    break;

                case Action.sendFileViaRUDICS:
                    {
                        EngrLogger.writeToColumns("Skipping over SendFilesViaRudics");
                        nextAction = (int)Action.buildSBDWTMsg;  //Skip sendViaRudics for now.
                    }
                    break;
                case Action.buildSBDWTMsg:
                    {
                        // Builds the SBD text and hands it to the modem; sbdiTryNum is reset here,
                        // so each pass through this step gets a fresh SBDIX attempt count.
                        buildSBDMsg();
                        iModem1.SBDWTMsg = sbdwtMessage;
                        sbdiTryNum = 0;

                        nextAction = (int)Action.sendSBDWTCommand;
                    }
                    break;
                case Action.sendSBDWTCommand:
                    {
                        if (iModem1.waitForResponse(NAL_A3LAR.commands.SBDWT) != 0)
                            nextAction = (int)Action.loadSBDWTBuffer;
                    }
                    break;
                case Action.loadSBDWTBuffer:
                    {
                        if (iModem1.waitForResponse(NAL_A3LAR.commands.SBDWTBuffer) != 0)
                            nextAction = (int)Action.sendSBDIX;
                    }
                    break;
                case Action.sendSBDIX:
                    {
                        //Send off the command and then wait for it to return. It won't if below -90dB threshold so
                        //  intercept it after a time.
                        wfrReturn = iModem1.waitForResponse(NAL_A3LAR.commands.SBDIX);
                        if (wfrReturn != 0)
                        {
                            sbdiTryNum++;
                            sbTemp.Clear();
                            sbTemp.Append("IModem SBDIX try num: ");
                            sbTemp.Append(sbdiTryNum);
                            EngrLogger.writeToColumns(sbTemp);

                            // After MAX_SBDIX_ATTEMPTS finished attempts the session ends; the
                            // break leaves the switch, so checkActionReturn still runs below.
                            if (sbdiTryNum >= MAX_SBDIX_ATTEMPTS)
                            {
                                sbTemp.Clear();
                                sbTemp.Append("[ERROR] Exiting Action.sendSBDIX: sbdiTryNum:");
                                sbTemp.Append(sbdiTryNum);
                                sbTemp.Append(" MOStatus:");
                                sbTemp.Append(iModem1.sbdixMOStatus);
                                sbTemp.Append(" MTQueued");
                                sbTemp.Append(iModem1.sbdixMTQueued);
                                EngrLogger.writeToColumns(sbTemp);

                                nextAction = (int)Action.lastAction;
                                break;
                            }
                            sendAckSBD = SbdReply.OK;

                            // A positive result with successful mobile origination and a received
                            // inbound message goes to SBDRT to read it.
                            if (wfrReturn > 0 && iModem1.MobileOriginationSuccess() && iModem1.sbdixMTStatus == (int)NAL_A3LAR.MT_STATUS.RECEIVED)
                            {
                                nextAction = (int)Action.sendSBDRT;
                                break;
                            }

                            // A positive result with successful origination and nothing pending
                            // ends the session; any other outcome repeats SBDIX.
                            if (wfrReturn > 0 && iModem1.MobileOriginationSuccess() && iModem1.sbdixMTStatus == (int)NAL_A3LAR.MT_STATUS.NONE_PENDING)
                            {
                                nextAction = (int)Action.lastAction;
                                break;
                            }

                            nextAction = (int)Action.sendSBDIX;
                        }
                    }
                    break;
                case Action.sendSBDRT:
                    {
                        // Transmit status of the downloaded command
                        wfrReturn = iModem1.waitForResponse(NAL_A3LAR.commands.SBDRT);
                        // A negative result marks the reply NAK and retries; after the sixth
                        // failure (sbdrtTryNum 6 > 5) the session ends. A positive result marks it
                        // ACK.
                        if (wfrReturn != 0)
                        {
                            if (wfrReturn < 0)
                            {
                                sendAckSBD = SbdReply.NAK;
                                if (++sbdrtTryNum > 5)
                                    nextAction = (int)Action.lastAction;
                                else
                                    nextAction = (int)Action.sendSBDD2;
                            }
                            else
                            {
                                sendAckSBD = SbdReply.ACK;
                                // Going back to sendSBDD2 repeats CREG, message building and
                                // SBDIX, so the ACK or NAK set here can be sent in the next
                                // message.
                                nextAction = (int)Action.sendSBDD2;
                            }

                        }
                    }
                    break;
                case Action.lastAction:
                    // Keeps the state at lastAction so checkEvents can see it and move to
                    // ABD_Fast.
                    currentAction = Action.lastAction;
                    break;
            }

            // The step's outcome becomes currentAction only through checkActionReturn, which
            // receives both the requested next action and the current one.
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return NORMAL;
        }

        public override CPFStates checkEvents()
        {
            // Either the SV.SurfaceOpsGo flag or reaching lastAction ends the surface period; the
            // flag is cleared so it does not trigger again next time.
            if (SV.SurfaceOpsGo == true || currentAction == Action.lastAction)
            {
                SV.SurfaceOpsGo = false;
                return CPFStates.ABD_Fast;
            }
            else
                return CPFStates.Surface_Ops;
        }

        public override CPFStates doTimeoutAction()
        {
            // Clears the modem's waiting flag so a command left pending by the timeout does not
            // carry into the next state.
            iModem1.waitingForResponse = false;
            return CPFStates.ABD_Fast;
        }


        public override int doExitActions(bool timedOut)
        {
            motherBoard.EnableChannelPower(2);
            lheBoard.EnablePumpPower(true);
            buoyancyEngine.initPumpMotor();
            // If the sequence never reached endProfile, the sample cycle is closed and files
            // rolled here, so every exit leaves fresh log files.
            if (startedNewFiles == false)
            {
                SciLogger.endSampleCycle();
                startNewEngAndSciFiles();
            }
            startedNewFiles = false;
            // Only a normal exit rewinds currentAction and clears the sync and telemetry flags; a
            // timed-out exit leaves them as they were.
            if (timedOut == false)
            {
                basicStateExit(true);
                currentAction = Action.getSurfaceSamples;
                timeSynced = false;
                telemetryDone = false;
                SV.SurfaceOpsGo = false;
            }
            else //Probably an Error Timeout
            {
                basicStateExit(false);
                SV.SurfaceOpsGo = false;
            }
            return NORMAL;
        }

        /// <summary>
        /// Drives one RUDICS upload session across repeated calls and returns true while it is
        /// still in progress. The first call starts the worker thread. After the thread ends, each
        /// call sends one logout command: the escape sequence first, then ATH0. A return of 1 moves
        /// to the next command, and when ATH0 also returns 1 the session is over. A negative return
        /// switches which command is tried next and counts a failed attempt. After 10 failures the
        /// method returns false without clearing bRUDICSThreadRunning, so a later call does not
        /// start a new thread.
        /// </summary>
        public bool actionSendFilesViaRUDICS()
        {
            if (bRUDICSThreadRunning == false)
            {
                threadRudics = new Thread(() => RudicsThreadMethod());
                threadRudics.Start();
                bRUDICSThreadRunning = true;
                bEscapeSeqReceived = false;
                iRUDICSLogoutAttempts = 0;
            }

            // While the thread is alive, nothing is sent and the method keeps returning true.
            if (!threadRudics.IsAlive)
            {
                if (iRUDICSLogoutAttempts >= RUDICSEXITMAXATT)
                {
                    return false;
                }

                if (bEscapeSeqReceived == false)
                {
                    resp = iModem1.waitForResponse(NAL_A3LAR.commands.escapeSeq);
                }
                else
                {
                    resp = iModem1.waitForResponse(NAL_A3LAR.commands.ath0);
                }

                if (resp == 0)
                {
                    //Do nothing
                }
                else if (resp == 1) //resp == 1 == Change to ATH0 (logout) command
                {
                    if (bEscapeSeqReceived == false)
                        bEscapeSeqReceived = true;
                    else
                    {
                        bEscapeSeqReceived = false;
                        bRUDICSThreadRunning = false;
                    }
                }
                else
                {
                    if (resp < 0)
                    {
                        // A failure switches to the other logout command, so a failed ATH0 is
                        // followed by another escape sequence, and the reverse.
                        bEscapeSeqReceived = (bEscapeSeqReceived == false) ? true : false;
                        iRUDICSLogoutAttempts++;
                    }
                }
            }

            return (bRUDICSThreadRunning);
        }

        /// <summary>
        /// Both loggers are closed before either reopens, so a new engineering file and new science
        /// files start together.
        /// </summary>
        private void startNewEngAndSciFiles()
        {
            EngrLogger.closeEngrLogFile();
            SciLogger.closeFiles();
            EngrLogger.openNewEngFile();
            SciLogger.openNewFiles();
        }

        /// <summary>
        /// Worker thread for one RUDICS session. It dials up to RUDICSEXITMAXATT times, logs in,
        /// then sends queued science files by ZModem until the queue is empty, a send returns 0 or
        /// less, or a file runs out of retries. It logs out only when the send loop ends without a
        /// negative status. Disconnect in the finally block runs on every path, including
        /// exceptions.
        /// </summary>
        private void RudicsThreadMethod()
        {
            int status = 0;
            lock (_rLock)
            {
                _lastFileSentSuccess = false;
                _lastFileReceivedSuccess = false;
            }
            IridiumModem1 iridium = IridiumModem1.Instance;
            // By default, IridiumPosixSession provide some default values for
            // the connection. The code below demonstrates how such default values
            // can be changed:
            IridiumPosixSession dial = new IridiumPosixSession(iridium);
            dial.Username = "float_user";
            dial.Password = "<password>";
            dial.LoginPrompt = "TODO";
            dial.PasswordPrompt = "TODO";
            dial.CommandPrompt = "$ ";

            try
            {
                iridium.SelectBearerServiceType(NAL_A3LAR.CallSpeed.DbsTData);
                Thread.Sleep(100);
                byte[] phoneNumber = Encoding.UTF8.GetBytes("T00000000000000");
                int numDialAttempts = 0;
                do
                {
                    sbTemp.Clear().Append("[RUDICS] Dialing Attempt: ").Append(numDialAttempts + 1);
                    EngrLogger.writeToColumns(sbTemp);
                    // A negative Connect result is a failed dial; the loop stops after the tenth
                    // failure with status still negative.
                    if ((status = dial.Connect(phoneNumber)) < 0)
                    {
                        if (++numDialAttempts >= RUDICSEXITMAXATT)
                        {
                            break;
                        }
                    }
                } while (status < 0);

                if (status < 0)
                {
                    sbTemp.Clear().Append("[RUDICS] Failed to Login, CODE ").Append(status);
                    EngrLogger.writeToColumns(sbTemp);
                }
                else
                {
                    status = dial.Login();
                    if (status < 0)
                    {
                        sbTemp.Clear().Append("[RUDICS] Failed to Login, CODE ").Append(status);
                        EngrLogger.writeToColumns(sbTemp);
                    }
                    else
                    {
                        do
                        {
                            // A file left over from the previous pass is a retry. For example, a
                            // file that keeps returning status 2 is sent with counts 0, 1, 2 and
                            // 3, then dropped when the count reaches 4.
                            if (_lastFileName != null)
                                _lastFileAttempts++;

                            if (_lastFileAttempts > MaxFileAttempts)
                            {
                                sbTemp.Clear().Append("[RUDICS] Max Attempts reached for file: ").Append(_lastFileName);
                                EngrLogger.writeToColumns(sbTemp);
                                _lastFileName = null;
                            }

                            if (_lastFileName == null)
                            {
                                DequeueNewFileForDownload();
                            }

                            // An empty queue ends the loop; status then holds the last send (or
                            // Login) result, which is not negative, so Logout follows.
                            if (_lastFileName == null)
                            {
                                break;
                            }
                            sbTemp.Clear().Append("[RUDICS] Sending file: ").Append(_lastFileName);
                            EngrLogger.writeToColumns(sbTemp);
                            status = dial.ZModemSendTransaction(_lastFileName);
                            // Only status 1 counts as success and clears the file; another
                            // positive value keeps the same file for a retry.
                            if (status == 1)
                            {
                                sbTemp.Clear().Append("[RUDICS] File transfer success: ").Append(_lastFileName);
                                EngrLogger.writeToColumns(sbTemp);
                                _lastFileName = null;
                                lock (_rLock)
                                {
                                    _lastFileSentSuccess = true;
                                }
                            }
                        } while (status > 0);
                        // A negative send status skips Logout; a status of 0 or an empty queue
                        // leads to Logout.
                        if (status < 0)
                        {
                            sbTemp.Clear().Append("[RUDICS] File Sending Failed, CODE ").Append(status);
                            EngrLogger.writeToColumns(sbTemp);
                        }
                        else
                            status = dial.Logout();
                    }
                }

                sbTemp.Clear().Append("[RUDICS] Thread Complete, Disconnecting");
                EngrLogger.writeToColumns(sbTemp);
            }
            finally
            {
                // This will execute the Hang up sequence, flush out any redundant
                // characters in the Data mode buffer, and return the Modem to Command
                // mode.
                dial.Disconnect();
            }
        }

        protected void DequeueNewFileForDownload()
        {
            try
            {
                // The queued name is bytes converted through UTF-8 into sbTemp before becoming a
                // string.
                sbTemp.Clear().Append(SafeEncoding.UTF8.GetChars(SciLogger.DequeueFileName.byteArray));
                _lastFileName = sbTemp.ToString();
            }
            catch (InvalidOperationException) // Thrown when queue is empty
            {
                _lastFileName = null;
            }
            finally
            {
                // Runs whether or not a file was dequeued, so a new or null file always starts
                // with a retry count of 0.
                _lastFileAttempts = 0;
            }
        }

        /// <summary>
        /// Returns 6 when the modem's sendSBDD2 call returns a positive value, and -1 otherwise.
        /// </summary>
        private int sendSBDD2()
        {
            if (iModem1.sendSBDD2() > 0)
            {
                return 6;
            }
            return -1;
        }

        /// <summary>
        /// Returns the same value as CurrentAction: the current step as an integer.
        /// </summary>
        public int Substate
        {
            get { return (int)currentAction; }
        }

        /// <summary>
        /// Numbering starts at 1 and does not follow the run order; the switch in doStateActions
        /// sets the actual order. size is set equal to lastAction.
        /// </summary>
        public enum Action
        {
            getSurfaceSamples = 1, getMscConfigs, endProfile, sendSBDD2, sendCREG, readGpsI2C, sendCSQ, sendFileViaRUDICS, buildSBDWTMsg,
            sendSBDWTCommand, loadSBDWTBuffer, sendSBDIX, lastAction, sendSBDRT, size = lastAction
        };
    }

}
