/*
 * Inflates the bellows to the fixed surface position of 153.0 and then picks the next state:
 * preMissionDelay before the first profile, dumpCPData once a profile has run. Each tick,
 * surfaceOpsSetBellows commands a move only when the bellows are at or below the target. Its
 * result goes through checkReturn, and checkEvents acts once lastAction is reached. Pressure
 * checking is suspended for the duration.
 */
using System;

namespace CPF
{
  public class SurfaceOpsSetBellows : StateBase
  {
    private enum Action
    {
      setBellows = 1,         //executes the main code for this state
      lastAction = 2,
      size = 2
    }

    static Action currentAction;


    #region Declarations
    static double setBellowsPosition = double.NaN;
    #endregion

    #region Constructors
    public SurfaceOpsSetBellows(String name)
    {
      stateName.Clear();
      stateName.Append(name);

      //set the timeout value for EndCurrentState
      ECTimeout = 3600000;
    }
    #endregion

    #region Public methods

    #region doStateEntryActions
    public override int doStateEntryActions()
    {
      basicStateEntry();

      sbTemp.Clear();
      sbTemp.Append("Inflating bellows to Surface Ops position = ");
      // Both branches log the same 153.0 target that surfaceOpsSetBellows uses, moved at 60000.
      if (SV.RecoveryMode)
        sbTemp.Append((153.0).ToString("F1"));
      else
        sbTemp.Append((153.0).ToString("F1"));

      sbTemp.Append(" at ");
      sbTemp.Append((60000).ToString());
      sbTemp.Append(" cps");
      EngrLogger.writeToColumns(false, sbTemp);
      sbTemp.Clear();

      currentAction = Action.setBellows;

      // Disabled during the move; doExitActions re-enables it on either exit path.
      SV.CheckStuckPressure = false;

      return 1;
    }//DoStateEntryActions
    #endregion

    #region doStateActions
    public override int doStateActions()
    {
      switch (currentAction)
      {
        case Action.setBellows:
          ActionReturn = surfaceOpsSetBellows();
          break;

        case Action.lastAction:
          break;        //Do Nothing
      }//switch (currentAction)

      currentAction = (Action)checkReturn(ActionReturn, (int)currentAction);

      return 1;
    }
    #endregion

    #region checkEvents
    public override CPFStates checkEvents()
    {

      // A negative ProfileNum matches neither check, so the state stays active until the timeout.
      if (currentAction == Action.lastAction && SV.ProfileNum == 0)
        return CPFStates.preMissionDelay;
      if (currentAction == Action.lastAction && SV.ProfileNum > 0)
        return CPFStates.dumpCPData;

      return CPFStates.surfaceOpsSetBellows;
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

      SV.CheckStuckPressure = true;

      return 1;
    }
    #endregion

    #region doTimeoutAction
    public override CPFStates doTimeoutAction()
    {
      if (currentAction == Action.lastAction && SV.ProfileNum == 0)
        return CPFStates.preMissionDelay;
      if (currentAction == Action.lastAction && SV.ProfileNum > 0)
        return CPFStates.dumpCPData;
      // On timeout, any run with a completed profile still goes to dumpCPData. Only ProfileNum of
      // zero or below, before lastAction is reached, goes to surfaceOps.
      if(SV.ProfileNum > 0)
        return CPFStates.dumpCPData;


      return CPFStates.surfaceOps;
    }
      #endregion

    #endregion



    #region Private methods

    #region surfaceOpsSetBellows
    static int surfaceOpsSetBellows()
    {
      int moveResult = 0;

      if (SV.RecoveryMode)
        setBellowsPosition = 153.0;
      else
        setBellowsPosition = 153.0;

      // The bellows are only moved up toward the target: at 100 a move is commanded, at 160 none
      // is.
      if (Program.bellowsPosition <= setBellowsPosition)
          moveResult = Elmo.moveBellowsToPosition(setBellowsPosition, 60000, 0.5);

      // Returns 2, which equals Action.lastAction, so a position above 153.0 ends the state.
      // Example: 160 skips the move and ends here. This check also runs after a move, so a move
      // that overshoots ends the state as well.
      if (Program.bellowsPosition > setBellowsPosition)
        return 2;

      // A move result of 0 keeps this step, so the move is commanded again on the next tick; any
      // other result finishes.
      if (moveResult == 0)
        return (int)Action.setBellows;

      return (int)Action.lastAction;
    }
    #endregion

    #endregion
  }
}
