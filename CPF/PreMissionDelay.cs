/*
 * Holds the float idle before the mission. The single wait step returns its own value each tick,
 * so the action never changes. The state ends when SV.SurfaceOpsGo is set or the short ECTimeout
 * expires, and both paths lead to surfaceOps.
 */
using System;
using Microsoft.SPOT;
using GHI.IO;
using GHI.IO.Storage;

namespace CPF
{
  public class PreMissionDelay : StateBase
  {

    private enum Action
    {
      wait = 1,         //executes the main code for this state
      lastAction = 2,
      size = 2
    }

    static Action currentAction;

    #region Constructors
    public PreMissionDelay(String name)
    {
      stateName.Clear();
      stateName.Append(name);

      //set the ctor stuff
      ECTimeout = 10000;
    }
    #endregion

    #region Public methods

    #region doStateEntryActions
    public override int doStateEntryActions()
    {
      basicStateEntry();

      // currentAction is static and shared, so it must be reset on every entry.
      currentAction = Action.wait;     //reset default action

      return 1;
    }//DoStateEntryActions
    #endregion

    #region doStateActions
    public override int doStateActions()
    {
      switch (currentAction)
      {
        case Action.wait:
          ActionReturn = wait();
          break;

        case Action.lastAction:
          // The reset is overwritten by the checkReturn call below, which still receives the
          // ActionReturn from the previous wait step.
          currentAction = Action.wait;   //reset action
          break;        //Do Nothing
      }//switch (currentAction)

      currentAction = (Action)checkReturn(ActionReturn, (int)currentAction);

      return 1;
    }//doStateActions
    #endregion

    #region checkEvents
    public override CPFStates checkEvents()
    {
      // check for SBD1 message
      if (SV.SurfaceOpsGo)
        return CPFStates.surfaceOps;

      // Returning the current state means stay here; surfaceOps is reached only through
      // SurfaceOpsGo or doTimeoutAction.
      return CPFStates.preMissionDelay;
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

    #region wait
    /// <summary>
    /// Returns 1, which is Action.wait, so the state loops on this step until an event or timeout
    /// moves it on.
    /// </summary>
    static int wait()
    {
      return 1;
    }
    #endregion
    #endregion
  }
}
