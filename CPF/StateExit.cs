/*
 * Final state. Entry clears Program.missionRun, and each pass flushes EngrLogger.sdVol. Both
 * checkEvents and doTimeoutAction return exit, so the machine stays in this state.
 */
using Microsoft.SPOT.Hardware;
using System;
using Microsoft.SPOT;
using System.Runtime.CompilerServices;

namespace CPF
{
    public class Exit : StateBase
    {
        
        private enum Action { exit = 1, lastAction, size = lastAction }
        private static Action currentAction;
        

        public Exit(string name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 120000;
        }

        public override int doStateEntryActions()
        {
            StateBase.basicStateEntry();
            // missionRun is cleared on entry and again on exit.
            Program.missionRun = false;
            return (1);
        }

        public override int doStateActions()
        {
            // Flushes on every call, so logged data keeps reaching the volume while the state
            // repeats.
            EngrLogger.sdVol.FlushAll();
            return (1);
        }

        public override int doExitActions(bool timedOut)
        {
            if (timedOut)
            {
                StateBase.basicStateExit(true);
            }
            else
            {
                StateBase.basicStateExit(false);
            }
            Program.missionRun = false;
            return (1);
        }

        public override CPFStates checkEvents()
        {
            return CPFStates.exit;
        }

        public override CPFStates doTimeoutAction()
        {
            return CPFStates.exit;
        }
    }
}
