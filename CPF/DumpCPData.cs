/*
 * Runs the data-dump sequence with the SBE41 once the float is at the surface, then restarts its
 * sampling timer and hands control to surface operations. Each call to doStateActions runs one
 * step, chosen by the static currentAction. The order is sendCRLF, sendBinaverage, sendDA,
 * sendDAH, restartCommandTimer and then lastAction. A step method returns the Action to run next.
 * That value goes through checkReturn, and once lastAction is reached checkEvents switches to
 * surfaceOps. While the state is active the valve is closed and the stuck-pressure check is
 * suspended.
 */
using System;

namespace CPF
{
  public class DumpCPData : StateBase
  {

    /// <summary>
    /// The numeric values matter: step methods return them as ints and checkReturn receives them.
    /// The steps run in ascending order, and lastAction is the terminal value that checkEvents
    /// tests.
    /// </summary>
    private enum Action
    {
      sendCRLF = 1,
      sendBinaverage = 2,
      sendDA = 3,
      sendDAH = 4,
      restartCommandTimer = 5,
      lastAction = 6,
      size = 6
    }

    /// <summary>
    /// Static, so every DumpCPData instance shares it. It is reset only by doStateEntryActions, so
    /// entry must run before the first doStateActions.
    /// </summary>
    static Action currentAction;

    #region Constructors
    public DumpCPData(String name)
    {
      stateName.Clear();
      stateName.Append(name);

      // Same value SurfaceOps uses; when it expires, doTimeoutAction sends the machine to
      // surfaceOps whatever step was running.
      ECTimeout = 900000;
    }
      #endregion

    #region Public methods

    #region doStateEntryActions
      public override int doStateEntryActions()
    {
      basicStateEntry();

      Elmo.closeValve();  //make sure the valve is closed for floating

      currentAction = Action.sendCRLF;

      // Pressure checking and the SBE timer flag are turned off for the dump; doExitActions turns
      // CheckStuckPressure back on for both a normal and a timed-out exit.
      SV.CheckStuckPressure = false;
      SV.SbeTimerOn = false;
      return 1;
    }//DoStateEntryActions
      #endregion

      #region doStateActions
    public override int doStateActions()
    {
      switch (currentAction)
      {
        case Action.sendCRLF:
          ActionReturn = sendCRLFWait();
          break;

        case Action.sendBinaverage:
          ActionReturn = sendBinaverage();
          break;

        case Action.sendDA:
          ActionReturn = sendDAWait();
          break;

        case Action.sendDAH:
          ActionReturn = sendDAHWait();
          break;
        case Action.restartCommandTimer:
          // Instrument sampling is stopped just before the restart step; it runs only on that
          // tick, not on earlier steps.
          InstrumentHandler.samplingInstruments = false;
          ActionReturn = restartCommandTimer();
         break;

        // ActionReturn is not updated here, so it still holds the lastAction value returned by
        // restartCommandTimer and checkReturn is fed lastAction again.
        case Action.lastAction:
          break;        //Do Nothing
      }//switch (currentAction)

      // The step's return value (for example sendDA after a good binaverage reply) becomes the
      // next tick's action through checkReturn.
      currentAction = (Action)checkReturn(ActionReturn, (int)currentAction);

      return 1;
    }
      #endregion

      #region checkEvents
    public override CPFStates checkEvents()  //if no events, return CurrentState
    {
      // Only reached after restartCommandTimer has run, so leaving early through this path never
      // skips the timer restart.
      if (currentAction == Action.lastAction)
      {
        return CPFStates.surfaceOps;
      }
      else
      {
        return CPFStates.dumpCPData;
      }
    }
      #endregion

      #region doExitActions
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

      // Restores the check that doStateEntryActions disabled, on either exit path.
      SV.CheckStuckPressure = true;

      return 1;
    }
      #endregion

      #region doTimeoutAction
    public override CPFStates doTimeoutAction()
    {
      return CPFStates.surfaceOps;
    }

      #endregion

      #endregion

      #region Private methods

    #region sendCRLFWait
    /// <summary>
    /// The step methods share one pattern. The gWaitString reply advances, noResponse returns this
    /// same step so the next tick retries, and any other code jumps to restartCommandTimer. A
    /// failing dump therefore still ends with the instrument timer restarted.
    /// </summary>
    static int sendCRLFWait()
    {
      int waitReturn = SBE41.waitForResponse(SBE41.commands.crlf);

      if (waitReturn == (int)SBE41.waitForResponseReturns.gWaitString)
      {
        sbTemp.Clear();
        sbTemp.Append("Got CR/LF response");
        EngrLogger.writeToColumns(false, sbTemp);
        return (int)Action.sendBinaverage;
      }
      else if (waitReturn == (int)SBE41.waitForResponseReturns.noResponse)
      {
        sbTemp.Clear();
        sbTemp.Append("Didn't get CR/LF response, trying again");
        EngrLogger.writeToColumns(false, sbTemp);
        return (int)Action.sendCRLF;
      }

      sbTemp.Clear();
      sbTemp.Append("Didn't get CR/LF response, exiting dumpCPData");
      EngrLogger.writeToColumns(false, sbTemp);
      return (int)Action.restartCommandTimer;
    }
    #endregion

    #region sendDDWait
    /// <summary>
    /// Follows the same reply handling, but a good reply goes straight to restartCommandTimer and
    /// noResponse returns sendDA rather than repeating this step.
    /// </summary>
    static int sendDDWait()
    {
      int retVal = -1;

      EngrLogger.writeToColumns(false, "Sending dd wait command");
      retVal = SBE41.waitForResponse(SBE41.commands.dd);

      if (retVal == (int)SBE41.waitForResponseReturns.gWaitString)
      {
        sbTemp.Clear();
        sbTemp.Append("Good dd response; Upload sucessful");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();

        return (int)Action.restartCommandTimer;
      }
      else if (retVal == (int)SBE41.waitForResponseReturns.noResponse)
      {
        sbTemp.Clear();
        sbTemp.Append("Trying again for dd response");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();

        return (int)Action.sendDA;
      }

      sbTemp.Clear();
      sbTemp.Append("Didn't get dd response, restarting command timer");
      EngrLogger.writeToColumns(false, sbTemp);
      sbTemp.Clear();
      return (int)Action.restartCommandTimer;
    }
    #endregion

    #region sendBinaverage
    /// <summary>
    /// On success it moves on to sendDA; noResponse repeats binaverage on the next tick.
    /// </summary>
    static int sendBinaverage()
    {
      int retVal = -1;

      EngrLogger.writeToColumns(false, "Sending binaverage wait command");
      retVal = SBE41.waitForResponse(SBE41.commands.binaverage);

      if (retVal == (int)SBE41.waitForResponseReturns.gWaitString)
      {
        sbTemp.Clear();
        sbTemp.Append("Got good binaverage response");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();
        return (int)Action.sendDA;
      }
      else if (retVal == (int)SBE41.waitForResponseReturns.noResponse)
      {
        sbTemp.Clear();
        sbTemp.Append("Trying again for binaverage response");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();
        return (int)Action.sendBinaverage;
      }

      sbTemp.Clear();
      sbTemp.Append("Didn't get binaverage response, restarting command timer");
      EngrLogger.writeToColumns(false, sbTemp);
      sbTemp.Clear();
      return (int)Action.restartCommandTimer;
     
    }
    #endregion

    #region sendDAWait
    /// <summary>
    /// On success it moves on to sendDAH; any error code other than noResponse abandons the rest of
    /// the dump.
    /// </summary>
    static int sendDAWait()
    {
      int retVal = -1;

      EngrLogger.writeToColumns(false, "Sending da wait command");
      retVal = SBE41.waitForResponse(SBE41.commands.da);

      if (retVal == (int)SBE41.waitForResponseReturns.gWaitString)
      {
        sbTemp.Clear();
        sbTemp.Append("Good da response; Upload sucessful");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();
        return (int)Action.sendDAH;
      }
      else if (retVal == (int)SBE41.waitForResponseReturns.noResponse)
      {
        sbTemp.Clear();
        sbTemp.Append("Trying again for da response");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();

        return (int)Action.sendDA;
      }

      sbTemp.Clear();
      sbTemp.Append("Didn't get da response, restarting command timer");
      EngrLogger.writeToColumns(false, sbTemp);
      sbTemp.Clear();
      return (int)Action.restartCommandTimer;
    }
    #endregion

    #region sendDAHWait
    /// <summary>
    /// The last command of the dump; success and failure both lead to restartCommandTimer, and only
    /// noResponse repeats it.
    /// </summary>
    static int sendDAHWait()
    {
      int retVal = -1;

      EngrLogger.writeToColumns(false, "Sending dah wait command");
      retVal = SBE41.waitForResponse(SBE41.commands.dah);

      if (retVal == (int)SBE41.waitForResponseReturns.gWaitString)
      {
        sbTemp.Clear();
        sbTemp.Append("Good dah response; Upload sucessful");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();
        return (int)Action.restartCommandTimer;
      }
      else if (retVal == (int)SBE41.waitForResponseReturns.noResponse)
      {
        sbTemp.Clear();
        sbTemp.Append("Trying again for dah response");
        EngrLogger.writeToColumns(false, sbTemp);
        sbTemp.Clear();

        return (int)Action.sendDAH;
      }

      sbTemp.Clear();
      sbTemp.Append("Didn't get dah response, restarting command timer");
      EngrLogger.writeToColumns(false, sbTemp);
      sbTemp.Clear();
      return (int)Action.restartCommandTimer;
    }
    #endregion

    #region restartCommandTimer
    /// <summary>
    /// A CRLF is sent, then a one-second blocking sleep, before the stop flag is cleared and the
    /// sample period is set to 3. PID constants are recalculated before restartTimer runs, so the
    /// restarted timer works with the new values. The method always returns lastAction, which ends
    /// this state.
    /// </summary>
    static int restartCommandTimer()
    {
      SBE41.sendCRLF();
      System.Threading.Thread.Sleep(1000);
      SBE41.stopSBE41Timer = false;
      SBE41.ctdSamplePeriod = 3;
      BuoyancyControl.calcPIDConstants();
      SBE41.restartTimer(500, 3000);
      return (int)Action.lastAction;
    }
    #endregion
    


    #endregion
  }
}
