/*
 * Keeps the float at the surface and reports over the SBD modem until surface operations are
 * released. Entry powers down the science sensors, powers up the Bluetooth console, GPS, modem and
 * channel 3, and picks the bellows target by profile number. Each doStateActions call runs one
 * step of a transmit round: clear buffers, check registration, get a GPS fix, check signal, build
 * and load the message, run an SBDIX session, and read any incoming message with SBDRT. It then
 * waits out the 15 min TX period before the next round. checkEvents holds the bellows near its
 * target every 5 s. It leaves only when SV.SurfaceOpsGo is set, no forced recovery is pending and
 * the SD card passes its check.
 */
using Microsoft.SPOT.Hardware;
using System;
using System.Threading;
using SensorModules;
using HWModules;
using SWModules;

namespace CPF.Surface_States
{
    public class Recovery : Profile_States.Profile
    {
        /// <summary>
        /// Minimum time from the start of one TX period to the next, measured from TXStartTime.
        /// </summary>
        private static TimeSpan TXPeriod = new TimeSpan(0, 15, 0);
        /// <summary>
        /// Delay before the first transmission after entry; profile 0 skips it.
        /// </summary>
        private static TimeSpan initialDelayPeriod = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Interval between bellows checks in checkEvents, measured in machine time.
        /// </summary>
        private readonly TimeSpan checkBellowsPeriod = new TimeSpan(0, 0, 5);
        /// <summary>
        /// Set again on every entry from the profile number; this initial value applies only before
        /// the first entry.
        /// </summary>
        private static double desiredBellowsPosition = MissionConfig.RMSetBellowsPosition;
        private int numSats = 0;
        private static Action currentAction;
        /// <summary>
        /// SBDIX sessions tried for the current message. It is reset when a message is built and
        /// when a new TX period starts.
        /// </summary>
        public static int sbdiTryNum = 0;
        /// <summary>
        /// Failed SBDRT reads. It is reset only on entry and at the start of each new TX period, so
        /// it spans the back-to-back rounds that SBDRT starts.
        /// </summary>
        public static int sbdrtTryNum = 0;

        private static DateTime TXStartTime;
        private static int wfrReturn = 0;
        private static bool pumpIsRunning = false;
        private static TimeSpan lastCheckBellowsTime;

        /// <summary>
        /// Values run from initialDelay = 1 to lastAction = 11, with size = 11; sendSBDRT follows
        /// lastAction and is 12.
        /// </summary>
        enum Action { initialDelay = 1, sendSBDD2, sendCREG, readGpsI2C, sendCSQ, buildSBDWTMsg, sendSBDWTCommand, loadSBDWTBuffer, sendSBDIX, waitForNextTX, lastAction, sendSBDRT, size = lastAction };

        public Recovery(String name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = Int32.MaxValue; // disable ECTimeer
        }

        //--------------------------------------------------------------------
        //--------------------------------------------------------------------
        public override int doStateEntryActions()
        {
            basicStateEntry();

            currentAction = Action.initialDelay;
            sbdiTryNum = 0;
            sbdrtTryNum = 0;

            // Acknowledgement starts at OK; sendSBDRT changes it to ACK or NAK after each read,
            // and each counted SBDIX attempt sets it back to OK.
            sendAckSBD = SbdReply.OK;
            SV.ForceRecoveryState = false;  // the forced recovery is here now; $GO may leave it
      
            flbb1.powerDown();
            msc1.powerDown();
            optode1.powerDown();
            radiometer1.powerDown();

            btConsole.powerUp();
            gps1.powerUp(); //power up to follow $GO or $AT with a position
            iModem1.powerUp();
            motherBoard.EnableChannelPower(MotherBoard.ChannelNames.Channel3);

            TXStartTime = DateTime.Now;         // used for delay in transmitting first msg
            
            // Profile 0 uses the SO bellows setting and later profiles the RM setting;
            // checkForRunPump steers toward it.
            if (SV.ProfileNum == 0)
                desiredBellowsPosition = MissionConfig.SOSetBellowsPosition;
            else
                desiredBellowsPosition = MissionConfig.RMSetBellowsPosition;

            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Recovery state desired bellows position = ");
            StateBase.sbTemp.Append(desiredBellowsPosition.ToString("f2"));
            EngrLogger.writeToColumns(StateBase.sbTemp);

            // Starts the 5 s bellows check interval at entry.
            lastCheckBellowsTime = Utility.GetMachineTime();

            return 1;
        }

        //--------------------------------------------------------------------
        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.initialDelay:

                    // Profile 0 transmits at once; other profiles make their first round wait
                    // until 5 min after entry.
                    if (SV.ProfileNum == 0)
                        nextAction = (int)Action.sendSBDD2;
                    else if (DateTime.Now - TXStartTime > initialDelayPeriod)
                        nextAction = (int)Action.sendSBDD2;
                    break;

                case Action.sendSBDD2:
                    // checkSystemData runs at the start of every round, before the modem buffers
                    // are cleared.
                    checkSystemData(true);

                    // For each modem step, a nonzero waitForResponse moves on. Zero keeps the same
                    // step, so it is retried on the next call.
                    if (iModem1.waitForResponse(NAL_A3LAR.commands.SBDD2) != 0)
                        nextAction = (int)Action.sendCREG;
                    break;

                case Action.sendCREG:
                    if (iModem1.waitForResponse(NAL_A3LAR.commands.CREG) != 0)
                        nextAction = (int)Action.readGpsI2C;
                    break;

                case Action.readGpsI2C:
                    numSats = gps1.getGPSPosition((int)gpsUBlox.sourceTypes.I2C);
                    // Moves on with a fix of at least 4 satellites or when getGPSPosition returns
                    // -2; any other result keeps polling.
                    if (numSats >= 4 || numSats == -2)
                        nextAction = (int)Action.sendCSQ;
                    break;

                case Action.sendCSQ:
                    if (iModem1.waitForResponse(NAL_A3LAR.commands.CSQ) != 0)
                        nextAction = (int)Action.buildSBDWTMsg;
                    break;

                case Action.buildSBDWTMsg:
                    buildSBDMsg();
                    iModem1.SBDWTMsg = StateBase.sbdwtMessage;
                    // A fresh message gets a fresh SBDIX attempt count.
                    sbdiTryNum = 0;
                    nextAction = (int)Action.sendSBDWTCommand;
                    break;

                case Action.sendSBDWTCommand:
                    if (iModem1.waitForResponse(NAL_A3LAR.commands.SBDWT) != 0)
                        nextAction = (int)Action.loadSBDWTBuffer;
                    break;

                case Action.loadSBDWTBuffer:
                    if (iModem1.waitForResponse(NAL_A3LAR.commands.SBDWTBuffer) != 0)
                        nextAction = (int)Action.sendSBDIX;
                    break;

                case Action.sendSBDIX:
                    wfrReturn = iModem1.waitForResponse(NAL_A3LAR.commands.SBDIX);
                    // Zero means no result yet, and the attempt is not counted.
                    if (wfrReturn == 0)
                        break;
                    
                    sbdiTryNum++;

                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append("IModem SBDIX try num: ");
                    StateBase.sbTemp.Append(sbdiTryNum);
                    EngrLogger.writeToColumns(StateBase.sbTemp);
                    
                    // The limit is checked before the session result. So the attempt that reaches
                    // MAX_SBDIX_ATTEMPTS goes to waitForNextTX even if it succeeded and a message
                    // is waiting.
                    if (sbdiTryNum >= MAX_SBDIX_ATTEMPTS)
                    {
                        StateBase.sbTemp.Clear();
                        StateBase.sbTemp.Append("[ERROR] Exiting Action.sendSBDIX: sbdiTryNum:");
                        StateBase.sbTemp.Append(sbdiTryNum);
                        StateBase.sbTemp.Append(" MOStatus:");
                        StateBase.sbTemp.Append(iModem1.sbdixMOStatus);
                        StateBase.sbTemp.Append(" MTQueued");
                        StateBase.sbTemp.Append(iModem1.sbdixMTQueued);
                        EngrLogger.writeToColumns(StateBase.sbTemp);
                        
                        nextAction = (int)Action.waitForNextTX;
                        break;
                    }

                    sendAckSBD = SbdReply.OK;

                    // A successful send with a message queued for the float goes to SBDRT to read
                    // it. A successful send with nothing pending ends the round. A failed send or
                    // any other MT status retries SBDIX.
                    if (wfrReturn > 0 && iModem1.MobileOriginationSuccess() &&
                        iModem1.sbdixMTStatus == (int)NAL_A3LAR.MT_STATUS.RECEIVED)
                    {
                        nextAction = (int)Action.sendSBDRT;
                        break;
                    }

                    if (wfrReturn > 0 && iModem1.MobileOriginationSuccess() &&
                        iModem1.sbdixMTStatus == (int)NAL_A3LAR.MT_STATUS.NONE_PENDING)
                    {
                        nextAction = (int)Action.waitForNextTX;
                        break;
                    }

                    nextAction = (int)Action.sendSBDIX;
                    break;

                case Action.sendSBDRT:
                    wfrReturn = iModem1.waitForResponse(NAL_A3LAR.commands.SBDRT);
                    if (wfrReturn == 0)
                        break;
                    
                    // A failed read sets NAK and starts another round from SBDD2. The sixth
                    // failure, with sbdrtTryNum going from 5 to 6, goes to waitForNextTX instead.
                    if (wfrReturn < 0)  // indicates failure
                    {
                        sendAckSBD = SbdReply.NAK;
                        if (++sbdrtTryNum > 5)
                            nextAction = (int)Action.waitForNextTX;
                        else
                            nextAction = (int)Action.sendSBDD2;

                        break;
                    }

                    // A good read sets ACK and starts a new round at once. Rounds therefore repeat
                    // without the 15 min wait for as long as SBDIX keeps reporting a received MT
                    // message.
                    sendAckSBD = SbdReply.ACK;
                    nextAction = (int)Action.sendSBDD2;

                    break;

                case Action.waitForNextTX:

                    // TXStartTime is reset only here and on entry, so the wait counts from the
                    // start of the previous period. For example, a profile above 0 entered at 0
                    // min transmits at 5 min, and the next round starts once 15 min have passed
                    // since entry.
                    if (DateTime.Now - TXStartTime > TXPeriod)
                    {
                        TXStartTime = DateTime.Now;
                        sbdrtTryNum = 0;
                        sbdiTryNum = 0;
                        nextAction = (int)Action.sendSBDD2;
                    }
                    else
                    {
                        Thread.Sleep(1000);   //1 second delay between checks
                    }
                    break;

                case Action.lastAction:

                    currentAction = Action.lastAction;

                    break;
            }

            // if all actions in previous state are done then true is returned and
            // the appropriate action returns -1 so the instrument will fall through
            // the CASE statement. This way actions can be overlapped.
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);

            return 1;
        }

        /**
         * @brief Determines if the bellows should be set according to the extended or retracted positions
         *  Also turns on the pump if the bellows is extended and turns off the pump if retracted.
         */
        private void checkForRunPump(double bellowsPosition)
        {
            // error case
            if (bellowsPosition < 0.0 || bellowsPosition > 100.0)
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("checkForRunPump bellows position out of bounds: ");
                StateBase.sbTemp.Append(bellowsPosition.ToString());
                EngrLogger.Comment(StateBase.sbTemp.ToString());
            }

            // extend the bellows
            else if (bellowsPosition > desiredBellowsPosition + .2)
            {
                // Bellows more than 0.2 above the target runs increaseBuoyancy and sets
                // pumpIsRunning. For example, with a target of 50.0, a reading of 50.3 starts it,
                // 50.1 changes nothing, and 50.0 or lower stops the motor.
                buoyancyEngine.increaseBuoyancy(200000, false);
                
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Recovery mode increasing buoyancy. Bellows Position = ");
                StateBase.sbTemp.Append(bellowsPosition.ToString());
                
                EngrLogger.writeToColumns(StateBase.sbTemp);
                pumpIsRunning = true;
            }

            // retract the bellows
            else if (bellowsPosition <= desiredBellowsPosition)
            {
                buoyancyEngine.stopMotor();
                
                // Logs the stop once per pump run, while stopMotor itself is called on every check
                // at or below the target.
                if (pumpIsRunning)
                {   
                    pumpIsRunning = false;
                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append("Recovery mode stopping pump. Bellows Position = ");
                    StateBase.sbTemp.Append(bellowsPosition.ToString());
                    EngrLogger.writeToColumns(StateBase.sbTemp);
                }
            }
        }
        public override SWModules.CPFStates checkEvents()
        {
            #region Check Command Mode Bellows position test
            // Checks the bellows at most once per checkBellowsPeriod, however often checkEvents is
            // called.
            if (Utility.GetMachineTime() - lastCheckBellowsTime > checkBellowsPeriod)
            {
                // Reads the bellows position from the string pot and steers it toward
                // desiredBellowsPosition.
                checkForRunPump(buoyancyEngine.getBellowsPositionStringPot(false));
                lastCheckBellowsTime = Utility.GetMachineTime();
            }
            #endregion

            if (SV.SurfaceOpsGo && !SV.ForceRecoveryState)
            {
                // A failed SD card check leaves SV.SurfaceOpsGo set, so the release is tried again
                // on the next call.
                if (!FileSystemCheck.CheckSDCard())
                {
                    EngrLogger.Comment("SD Card file write issue, remaining in recovery mode.");
                    SV.ForceRecoveryReason.Clear();
                    SV.ForceRecoveryReason.Append("file write issue after $GO");
                    
                    return CPFStates.Recovery;
                }

                // Cleared so that one release leads out of Recovery only once. Profile 0 goes to
                // Init_Profile, and later profiles go to ABD_Fast.
                SV.SurfaceOpsGo = false;
                //exit to next state
                if (SV.ProfileNum == 0)
                    return CPFStates.Init_Profile;
                else
                    return CPFStates.ABD_Fast;
            }
            else
                return CPFStates.Recovery;   // stay in Recovery until told to exit
        }

        //--------------------------------------------------------------------
        //--------------------------------------------------------------------
        public override int doExitActions(bool timedOut)
        {
            // With ECTimeout at Int32.MaxValue no timeout is expected, and a timed-out exit skips
            // basicStateExit.
            if (timedOut)
            {
            }
            else
            {
                basicStateExit(false);  //do basic exit actions in base class
            }

            return 1;
        }

        //--------------------------------------------------------------------
        //--------------------------------------------------------------------
        public override CPFStates doTimeoutAction()
        {
            //Do nothing, this is a state with timeout disabled
            return CPFStates.Recovery;
        }
    }
}
