/*
 * Terminal state that ends the mission: it clears Program.missionRun on entry and again on exit,
 * and each pass flushes the SD volume so the engineering log reaches the card. Both checkEvents
 * and the timeout return Exit, so once entered the state machine stays here.
 */
using SWModules;
using HWModules;

namespace CPF.Surface_States
{
    public class Exit : StateBase
    {
        public Exit(string name )
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 60000 * 2; //2 min
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            Program.missionRun = false;
            return 1;
        }

        public override int doStateActions()
        {
                    EngrLogger.sdVol.FlushAll();//make sure eng log is all on card
                    return 1;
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
           
                Program.missionRun = false;
            
            return 1;
        }
        /// <summary>
        /// No event leads out of this state.
        /// </summary>
        public override CPFStates checkEvents()
        {
            return CPFStates.Exit;
        }

        public override CPFStates doTimeoutAction()
        {
            return CPFStates.Exit;            
        }
    }
}
