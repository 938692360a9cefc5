/*
 * Runs the surface phase. It sets up the modem and GPS, gets a GPS fix, sends an SBD status
 * message (sending it again to acknowledge any received message), starts the FLBB, switches the
 * modem off and then decides where to go next. doStateActions advances one step per tick through
 * the static currentAction and checkReturn, and calls uploadEngrLog on every tick whatever the
 * step. A separate thread can carry out a RUDICS file exchange, and actionSendFileViaRUDICS polls
 * it across ticks through shared static flags. Leaving the state starts a new engineering log and
 * arms upload of the closed one.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using GHI.IO;
using GHI.IO.Storage;
using System.Threading;
using System.IO;

namespace CPF
{
  public class SurfaceOps : StateBase
  {
    #region Declarations

    /// <summary>
    /// Number of failed escape or hang-up replies allowed before actionSendFileViaRUDICS gives up
    /// on ending the call.
    /// </summary>
    private const int RUDICSEXITMAXATT = 10;

    /// <summary>
    /// Normal order of the steps: sendSBDD2, sendCREG, readGpsI2C, sendCSQ, generateSBDWTMsg,
    /// sendSBDWT, loadSBDWT, sendSBDIX, sendFLBBRunCmd, ISUoff, lastAction. The numeric values are
    /// what each step stores in ActionReturn.
    /// </summary>
    public enum Action
    {
      sendSBDD2 = 1,
      sendCREG = 2,
      sendFileViaRUDICS = 3,
      readGpsI2C = 4,
      sendCSQ = 5,
      generateSBDWTMsg = 6,
      sendSBDWT = 7,
      loadSBDWT = 8,
      sendSBDIX = 9,
      uploadEngrLog = 10,
      sendFLBBRunCmd = 11,
      ISUoff = 12,
      lastAction = 13,
      size = 13
    }


    static Action currentAction;

    static int resp;
    static Thread threadRudics;

    /// <summary>
    /// Set when sendSBDIX retrieves an incoming message; genSBDWTMsg reads and clears it, so the
    /// acknowledgement appears in exactly one outgoing message.
    /// </summary>
    static bool sendAckSBD = false;
    public static int sbdiTryNum = 0;
    static int wfrReturn = (int)IModem.wfrReturns.noResponse;

    /// <summary>
    /// Starts far in the past so that the first GPS query runs immediately. It is not reset on
    /// entry, so a re-entry within 30 s of the last try waits out the remainder.
    /// </summary>
    static DateTime gpsTryTime = new DateTime(1900, 1, 1);
    static TimeSpan gpsTryTimeSpan = new TimeSpan(0, 0, 30);
    /// <summary>
    /// Counts failed GPS tries; it is cleared only when the GPS step ends, by success or by giving
    /// up.
    /// </summary>
    static int gpsTryNum = 0;

    static bool bRUDICSThreadRunning = false; //True when the rudics dial thread is running
    static bool bEscapeSeqReceived = false;
    static int iRUDICSLogoutAttempts = 0;
    static StringBuilder pubx00Return = new StringBuilder(256);
    static byte[] numSatsByteArray = new byte[4];

    static readonly StringBuilder UDF = new StringBuilder("Uploading Data File name = ");
    static readonly StringBuilder lastFileName = new StringBuilder(128);

    static bool timeSynced = false;
    static bool telemetryDone = false;

    #endregion

    #region Constructors
    public SurfaceOps(String name)
    {
      stateName.Clear();
      stateName.Append(name);

      //set the timeout value for EndCurrentState
      ECTimeout = 900000;
    }
    #endregion

    #region Public methods

    #region doStateEntryActions
    public override int doStateEntryActions()
    {
      basicStateEntry();

      Elmo.closeValve();  //make sure the valve is closed for floating

      // Cleared because genSBDWTMsg falls back to sending this buffer's contents when building the
      // normal message throws.
      Array.Clear(Program.pubxByteArray, 0, Program.pubxByteArray.Length);
      currentAction = Action.sendSBDD2;
      sbdiTryNum = 0;

      Optode.doSample();

      //turn on the communication instruments, turn off the rest to save power
      if (!Program.ISU_PWR_STAT) //Off
        IModem.ON();
      if (!Program.GPS_PWR_STAT) //Off
        EVK7GPS.ON();
      if (!Program.BT_PWR_STAT) //Off
        BTConsole.ON();
      if (Program.ELMO_PWR_STAT) //On
        Elmo.ELMO_OFF();
      if (Program.FLBB_PWR_STAT) //On 
        FLBB.FLBB_OFF();
      if (Program.OPT_PWR_STAT) //On
        Optode.OPT_OFF();




      SV.CheckStuckPressure = true;

      // -1 marks the signal quality as unknown; that is the value the SBD message carries until
      // something sets it.
      IModem.SignalQuality = -1;
      return 1;
    }//DoStateEntryActions
    #endregion

    #region doStateActions
    public override int doStateActions()
    {
      switch (currentAction)
      {

        case Action.sendSBDD2:
          // A result of 0 means the reply is still pending, so the action stays unchanged; any
          // other result moves on.
          if (IModem.waitForResponse(IModem.commands.sbdd2) == 0) //wait
          {
          }
          else
            ActionReturn = (int)Action.sendCREG;

          break;

        case Action.sendCREG:
          if (IModem.waitForResponse(IModem.commands.creg) == 0) //wait
          {
          }
          else
          {
            ActionReturn = (int)Action.readGpsI2C;
          }
          break;

        case Action.sendFileViaRUDICS:
          if (actionSendFileViaRUDICS("\\SD\\graph.pdf", "~/manifest.txt")) //wait
          {

          }
          else
            ActionReturn = (int)Action.readGpsI2C;

          break;
        case Action.readGpsI2C:

          // GPS is queried at most once every 30 s. A reply reporting 4 or more satellites moves
          // on at once. After 20 failed tries the step moves on without a fix: the 20th failure
          // comes about 570 s after the first, and the next tick then gives up.
          if ((DateTime.Now - gpsTryTime) >= gpsTryTimeSpan)
          {
            if (sendPUBX00i2c() >= 4)
            {
              
              gpsTryNum = 0;
              ActionReturn = (int)Action.sendCSQ;
            }
            else
            {
              gpsTryTime = DateTime.Now;
              gpsTryNum++;
            }
          }
          else
          {
            if (gpsTryNum >= 20)
            {
              gpsTryNum = 0;
              ActionReturn = (int)Action.sendCSQ;
            }
          }

          break;

        case Action.sendCSQ:
          if (IModem.waitForResponse(IModem.commands.csq) == 0)
          { }
          else
            ActionReturn = (int)Action.generateSBDWTMsg;
          break;

        case Action.generateSBDWTMsg:

          genSBDWTMsg();

          ActionReturn = (int)Action.sendSBDWT;

          break;

        case Action.sendSBDWT:
          if (IModem.waitForResponse(IModem.commands.sendSBDWT) == 0) //wait
          {
          }
          else
            ActionReturn = (int)Action.loadSBDWT;

          break;

        case Action.loadSBDWT:
          if (IModem.waitForResponse(IModem.commands.loadSBDWT) == 0) //wait
          {
          }
          else
            ActionReturn = (int)Action.sendSBDIX;

          break;

        case Action.sendSBDIX:


          // Every answered SBDIX counts as a try, pending ones do not.
          wfrReturn = IModem.waitForResponse(IModem.commands.sbdix);
          if (wfrReturn == (int)IModem.wfrReturns.noResponse) //wait
          {
          }
          else
          {
            sbdiTryNum++;
            if (wfrReturn > 0)
            {
              if (IModem.sbdixMTStatus == 0x1) //Message Received; Retrieve it.
              {
                sendAckSBD = true;

                IModem.sendSBDRT();
              }
            }
            // looks like need the MO status and the MTqueued to be correct before leaving.
            if ((sbdiTryNum >= 11 || (IModem.sbdixMOStatus >= 0 && IModem.sbdixMOStatus <= 4))
            && IModem.sbdixMTQueued <= 0)
            {
              // After a message has been retrieved, a new message carrying the acknowledgement is
              // built and sent. sbdiTryNum is not cleared for that second pass, so it keeps
              // counting.
              if (sendAckSBD)
                ActionReturn = (int)Action.generateSBDWTMsg;
              else
                ActionReturn = (int)Action.sendFLBBRunCmd;

              sbTemp.Clear();
              sbTemp.Append("Exiting sendSBDIX sbdiTryNum:");
              sbTemp.Append(sbdiTryNum.ToString());
              sbTemp.Append(" MOStatus:");
              sbTemp.Append(IModem.sbdixMOStatus.ToString());
              sbTemp.Append(" MTQueued");
              sbTemp.Append(IModem.sbdixMTQueued.ToString());
              EngrLogger.writeToColumns(false, sbTemp);
            }
            else
              ActionReturn = (int)Action.sendSBDIX;
          }

          break;

        case Action.sendFLBBRunCmd:
          ActionReturn = sendFLBBRunCmd();
          break;

        case Action.ISUoff:
          if (Program.ISU_PWR_STAT)
            IModem.OFF();
          ActionReturn = (int)Action.lastAction;
          break;

        // In this final step nothing more runs; checkEvents decides the way out, and in recovery
        // mode the state stays here until SurfaceOpsGo or the timeout.
        case Action.lastAction:
          currentAction = Action.lastAction;
          break;
      }//switch (currentAction)


      currentAction = (Action)checkReturn(ActionReturn, (int)currentAction);

      //put this here because uploading file and waiting for response
      //could take a long time
      uploadEngrLog();

      return 1;
    }//doStateActions
    #endregion

    #region checkEvents
    public override CPFStates checkEvents()
    {
      //surface Timeout is 15 minutes

      if (SV.SurfaceOpsGo)
      {
        // A go command overrides the step sequence: sensors are started, the flag is consumed so
        // it does not fire again, and the float retracts.
        Optode.doSample();
        FLBB.sendRunCmd();
        SV.SurfaceOpsGo = false;
        return CPFStates.ABRetractFast;
      }



      if (currentAction == Action.lastAction)
      {
        if (!SV.RecoveryMode)
        {
          Optode.doSample();
          FLBB.sendRunCmd();
          // An MO status of -1 after the SBD exchange sends the float into recovery mode, with bit
          // 16 of RecModeStat recording that this path set it.
          if (IModem.sbdixMOStatus == -1)
          {
            SV.RecModeStat |= 16; //program numbering bit flags to let CPF know we are in rec mode
            return CPFStates.recoveryMode;
          }
          else //no failure to connect to satellite
            return CPFStates.ABRetractFast;
        }
      }

      return CPFStates.surfaceOps;

    }
    #endregion

    #region doTimeoutAction
    public override CPFStates doTimeoutAction()
    {
      // Clears any pending modem wait so that it does not carry into the next state.
      IModem.waitingForResponse = false;

      if (SV.RecoveryMode)
        return CPFStates.surfaceOps;
      else
        return CPFStates.ABRetractFast;
    }
    #endregion

    #region doExitActions
    public override int doExitActions(bool timedOut)
    {
      if (timedOut)
      {
        basicStateExit(true);
        // Only a timed-out exit resets the step and the time-sync and telemetry flags; entry sets
        // the step to sendSBDD2 again in either case.
        currentAction = Action.sendSBDD2;
        timeSynced = false;
        telemetryDone = false;
        SV.SurfaceOpsGo = false;
      }
      else
      {
        basicStateExit(false);
        SV.SurfaceOpsGo = false;
      }

      SV.CheckStuckPressure = true;

      // Rotates the engineering log before the profile number is logged, so that line is written
      // after the new file is opened.
      startNewEngrLog();

      sbTemp.Clear();
      sbTemp.Append("Profile Number = ");
      sbTemp.Append(SV.ProfileNum.ToString());
      EngrLogger.writeToColumns(false, sbTemp);


      return 1;
    }
    #endregion


    #endregion

    #region Private methods

    #region actionSendFileViaRUDICS
    /// <summary>
    /// Called once per tick; it returns true while the exchange is still in progress and false when
    /// it has finished or given up. The first call starts the worker thread. After the thread ends,
    /// the escape sequence is sent until it is acknowledged, then ath0 until that is acknowledged,
    /// and only then does the running flag clear. A negative reply flips which of the two commands
    /// goes next and counts an attempt. After RUDICSEXITMAXATT such failures it returns false
    /// without clearing bRUDICSThreadRunning.
    /// </summary>
    public static bool actionSendFileViaRUDICS(string sendFile, string receiveFile)
    {
      if (!bRUDICSThreadRunning) //Not running; Start the thread
      {
        ThreadStart RudicsThreadReference = delegate { RudicsThreadMethod(sendFile, receiveFile); };
        threadRudics = new Thread(RudicsThreadReference);
        threadRudics.Start();
        bRUDICSThreadRunning = true;
        bEscapeSeqReceived = false;
        iRUDICSLogoutAttempts = 0;
      }

      if (!threadRudics.IsAlive) //Thread is no longer alive; Try to exit the call state
      {
        if (iRUDICSLogoutAttempts >= RUDICSEXITMAXATT)
          return false;

        if (!bEscapeSeqReceived)
          resp = IModem.waitForResponse(IModem.commands.escapeSeq); //Send the escape sequence
        else
          resp = IModem.waitForResponse(IModem.commands.ath0); //Logout

        if (resp == (int)IModem.wfrReturns.noResponse)
        {
        }
        else if (resp == (int)IModem.wfrReturns.gWaitString)
        {
          if (!bEscapeSeqReceived)
            bEscapeSeqReceived = true;
          else //Call is ended if both conditions are true
          {
            bEscapeSeqReceived = false;
            bRUDICSThreadRunning = false;
          }
        }
        else if (resp < 0)
        {
          // Example: if the escape fails, the next tick tries ath0; if ath0 fails, the escape is
          // sent again.
          bEscapeSeqReceived = (bEscapeSeqReceived == true) ? false : true; //Flip condition
          iRUDICSLogoutAttempts++;
        }
      }
      return bRUDICSThreadRunning;
    }
    #endregion

    #region RudicsThreadMethod
    /// <summary>
    /// Every session step runs only if all earlier steps returned a non-negative code, so the first
    /// failure skips the rest. Disconnect runs in every case, and the thread's end is what
    /// actionSendFileViaRUDICS watches for.
    /// </summary>
    private static void RudicsThreadMethod(string sendFile, string receiveFile)
    {
      int iRetCode = 0;
      IridiumPosixSession cGlider = new IridiumPosixSession();
      cGlider.Username = "floatuser";
      cGlider.Password = "<PASSWORD>";
      cGlider.LoginPrompt = "TODO";
      cGlider.PasswordPrompt = "TODO";
      cGlider.CommandPrompt = "$ ";

      //Setup the field data call state
      //This needs to be done after SBD messaging or else it causes problems with loading messages
      IModem.SelectBearerServiceType(IModem.CallSpeed.BPS9600V110);

      Thread.Sleep(100);

      byte[] sPhoneNumber = System.Text.Encoding.UTF8.GetBytes("T00000000000000");

      Debug.Print("Dialing");
      iRetCode = cGlider.Connect(sPhoneNumber);

      if (iRetCode >= 0)
        iRetCode = cGlider.Login();

      if (iRetCode >= 0)
      {
        cGlider.SendCommand("rm graph.pdf\r");

        iRetCode = cGlider.ZModemSendTransaction(sendFile);
      }

      // Delete the manifest file before waiting for a new one to be downloaded
      if (iRetCode >= 0)
      {
        // A failed delete counts as a session failure, so the new manifest is not fetched.
        try
        {
          if (File.Exists("\\SD\\manifest.txt"))
            File.Delete("\\SD\\manifest.txt");
        }
        catch { iRetCode = -1; }
      }

      if (iRetCode >= 0)
        iRetCode = cGlider.CheckForPrompt();

      if (iRetCode >= 0)
        iRetCode = cGlider.ZModemReceiveTransaction(receiveFile, "\\SD\\");

      if (iRetCode >= 0)
        iRetCode = cGlider.Logout();

      cGlider.Disconnect();

    }
    #endregion

    #region genSBDWTMsg
    /// <summary>
    /// Builds the outgoing comma-separated status message in IModem.SBDWTMsg. Its fields are a
    /// timestamp, GPS data, the ack marker, signal quality, remaining mission time, park settings
    /// from descendTable[0], profile counts, maxima, power and canister readings, then trimmed CP
    /// data. If any step throws, the message is replaced with the raw text in
    /// Program.pubxByteArray.
    /// </summary>
    public static void genSBDWTMsg()
    {
      try
      {
        IModem.SBDWTMsg.Clear();

        //date time, lat, long
        IModem.SBDWTMsg.Append(DateTime.Now.ToString("yyyy-MM-dd"));
        IModem.SBDWTMsg.Append("T");
        IModem.SBDWTMsg.Append(DateTime.Now.ToString("HH:mm:ss"));
        IModem.SBDWTMsg.Append("Z,");
        IModem.SBDWTMsg.Append(EVK7GPS.sbdwtGPS);

        //do we have a response from an SBDI?
        if (sendAckSBD)
        {
          IModem.SBDWTMsg.Append(",ACK SBD");

          sendAckSBD = false;
        }
        else
          IModem.SBDWTMsg.Append(",-");


        IModem.SBDWTMsg.Append(",SQ,");
        IModem.SBDWTMsg.Append(IModem.SignalQuality.ToString());

        IModem.SBDWTMsg.Append(",MO Stat,-");
        IModem.SBDWTMsg.Append(",");  //need another order delimiter


        IModem.SBDWTMsg.Append(",Mission TO,");
        // Remaining mission time: for example a 30-day timeout with 10 days elapsed gives 20 days.
        IModem.SBDWTMsg.Append((SV.MissionTimeoutTS - (DateTime.Now - Program.missionStartTime)).ToString());
        IModem.SBDWTMsg.Append(",Park Time,");
        IModem.SBDWTMsg.Append(Mission.descendTable[0].parkTime.ToString());

        IModem.SBDWTMsg.Append(",Park P,");
        IModem.SBDWTMsg.Append(Mission.descendTable[0].pressure.ToString());

        IModem.SBDWTMsg.Append(",Prof Num,");
        IModem.SBDWTMsg.Append(SV.ProfileNum.ToString());
        IModem.SBDWTMsg.Append(" of ");
        IModem.SBDWTMsg.Append(SV.MaxProfiles.ToString());

        IModem.SBDWTMsg.Append(",Max P,");
        IModem.SBDWTMsg.Append(Program.maxPressureThisProfile.ToString("f3"));

        IModem.SBDWTMsg.Append(",Max I,");
        IModem.SBDWTMsg.Append(Program.maxAmpThisProfile.ToString("f3"));

        IModem.SBDWTMsg.Append(",RecMode,");
        IModem.SBDWTMsg.Append(SV.RecoveryMode.ToString());
        IModem.SBDWTMsg.Append(",BBVolts,");
        IModem.SBDWTMsg.Append(Program.batteryBusVolts.ToString("f3"));

        IModem.SBDWTMsg.Append(",Can P,");
        IModem.SBDWTMsg.Append(Program.PTHData.LPS331Pressure.ToString("f3"));
        IModem.SBDWTMsg.Append(",Can Hum,");
        IModem.SBDWTMsg.Append(Program.PTHData.SHT21Humidity.ToString("f3"));
        IModem.SBDWTMsg.Append(",RecModeStat,");
        IModem.SBDWTMsg.Append(SV.RecModeStat.ToString());
        IModem.SBDWTMsg.Append(",");//need another order delimiter

        IModem.SBDWTMsg.Append(InstrumentHandler.trimSBDWTCPData());
      }
      catch
      {
        IModem.SBDWTMsg.Clear();
        IModem.SBDWTMsg.Append(SafeEncoding.UTF8.GetChars(Program.pubxByteArray));
      }
    }

    #endregion

    #region sendSBDD2
    static int sendSBDD2()
    {
      if (IModem.sendSBDD2() > 0)
      {
        return (int)Action.readGpsI2C;
      }
      else
        return -1;
    }
    #endregion

    #region sendPUBX00i2c
    /// <summary>
    /// Queries the GPS over I2C and returns the satellite count, parsed from up to two ASCII digits
    /// of a field taken with Utils.getField. Example: bytes '1','2' give 1*10+2 = 12, and a single
    /// '7' followed by 0 gives 7. An empty field gives 0 - 0x30 = -48, which counts as a failed
    /// try. An empty reply returns the noResponse code instead of a count.
    /// </summary>
    static int sendPUBX00i2c()
    {
      int ret = -1;
      EngrLogger.writeToColumns(false, "Sending PUBX,00");
      pubx00Return.Clear();
      pubx00Return.Append(EVK7GPS.sendI2CCmd("$PUBX,00*33\r\n"));

      if (pubx00Return.Length > 0)
      {
        Array.Clear(numSatsByteArray, 0, numSatsByteArray.Length);
        Utils.getField(Encoding.UTF8.GetBytes(pubx00Return.ToString()), 44, 18, ref numSatsByteArray);
        try
        { 
          ret = (numSatsByteArray[0] - 0x30);
          if (numSatsByteArray[1] != 0) ret = ret * 10 + (numSatsByteArray[1] - 0x30);
        }
        catch
        {
          ret = -1;
        }

        return ret;
      }
      else
        return (int)IModem.wfrReturns.noResponse;
    }
    #endregion

    #region sendFLBBRunCmd
    /// <summary>
    /// A positive result from the FLBB run command moves on to switching off the modem; otherwise
    /// it returns -1 for checkReturn.
    /// </summary>
    static int sendFLBBRunCmd()
    {
      if (FLBB.sendRunCmd() > 0)
        return (int)Action.ISUoff;
      else
        return -1;
    }
    #endregion
    
    #region uploadEngrLog
    /// <summary>
    /// Handles upload requests. The last-file request only logs a notice and clears its flag. A
    /// numbered-file request needs a valid directory listing, which startNewEngrLog invalidates. It
    /// refuses indexes of 1 or less, and uploads only indexes below numFilesOnDisk - 1: with 5
    /// files, index 3 uploads but index 4 is skipped silently. The request flag is cleared in every
    /// branch, so each request is handled once.
    /// </summary>
    static int uploadEngrLog()
    {
      if (SV.UploadLastEngrFile || SV.UploadEngrFile)
      {
        //first upload the old file, if upload option is set
        if (SV.UploadLastEngrFile)
        {
          sbTemp.Clear();
          sbTemp.Append(UDF);
          sbTemp.Append(lastFileName);
          sbTemp.Append("Upload last file temporarily disabled");
          EngrLogger.writeToColumns(false, sbTemp);

          SV.UploadLastEngrFile = false;      //uploaded the last file
        }
        else //upload another file
        {
          if (Program.DirectoryValid)
          {
            if (Program.uploadEngrFileNum <= 1) //either the active file or the "last closed file" was the last one, nothing to do
            {
              EngrLogger.writeToColumns(false, "Can't upload file, is the currently open file");
            }
            else
            {
              if (Program.uploadEngrFileNum > 0 && Program.uploadEngrFileNum < EngrLogger.numFilesOnDisk - 1)
                Program.btConsole.uploadDataFile(EngrLogger.sbFileNames[Program.uploadEngrFileNum]);
            }
            
            SV.UploadEngrFile = false;
          }
          else
          {
            sbTemp.Clear();
            sbTemp.Append("Need a valid directory, execute $GETDIR command");
            Program.btConsole.SendLine(sbTemp);

            SV.UploadEngrFile = false;
          }
        }
      }

      return 1;
    }
    #endregion

    #region startNewEngrLog
    /// <summary>
    /// Saves the old file name before closing it, so that uploadEngrLog can refer to it. It then
    /// closes the engineering and science files, opens new ones and arms a last-file upload.
    /// </summary>
    static int startNewEngrLog()
    {
      lastFileName.Clear();
      lastFileName.Append(EngrLogger.fileName);

      sbTemp.Clear();
      sbTemp.Append("Closing old engr log file: ");
      sbTemp.Append(lastFileName);
      EngrLogger.writeToColumns(false, sbTemp);

      EngrLogger.closeFile();
      InstrumentHandler.closeSciFile();

      EngrLogger.openFiles();

      sbTemp.Clear();
      sbTemp.Append("Opened new engr log file: ");
      sbTemp.Append(EngrLogger.fileName);
      EngrLogger.writeToColumns(false, sbTemp);


      //added for uploading the most recently closed log file
      Program.DirectoryValid = false;
      SV.UploadLastEngrFile = true;

      return 1;
    }
    #endregion

    #endregion

    #region Properties
    /// <summary>
    /// Exposes the current step as its numeric Action value.
    /// </summary>
    public static int Substate
    {
      get { return (int)currentAction; }
    }
    #endregion
  }
}
