/*
 * Holds the float at the surface until surface operations are requested or the configured
 * pre-mission delay runs out, and both lead to Init_Profile. The only action, wait, returns
 * itself, so each pass does nothing; leaving depends entirely on checkEvents and the state
 * timeout.
 */
using System;

using SWModules;
using HWModules;

namespace CPF.Surface_States
{
    public class PreMissionDelay : StateBase
    {
        /// <summary>
        /// Wait on surface until surface operations are started, then begin the first profile
        /// </summary>

        private enum Action
        {
          wait = 1,
          lastAction,
          size = lastAction
        };

        private static Action currentAction;
        private static TimeSpan ecExtraTime = new TimeSpan(0, 5, 0);
        private static DateTime startTime = new DateTime();

        public PreMissionDelay(string name )
        {
            stateName.Clear();
            stateName.Append(name);
            // The delay period is converted to milliseconds when the state is constructed: Ticks
            // divided by 10,000 ticks per millisecond, so a 2-hour period of 72,000,000,000 ticks
            // gives 7,200,000 ms.
            ECTimeout = (int)(MissionConfig.PreMissionDelayPeriod.Ticks / TimeSpan.TicksPerMillisecond);
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            startTime = DateTime.Now;
            sbTemp.Clear();
            sbTemp.Append("Pre-mission delay period = ");
            sbTemp.Append(MissionConfig.PreMissionDelayPeriod.ToString());
            EngrLogger.writeToColumns(sbTemp);
            currentAction = Action.wait;
            return 1;
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.wait:
                    nextAction = wait();
                    break;

                case Action.lastAction:
                    currentAction = Action.wait;
                    break;
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return 1;
        }

        public override CPFStates checkEvents()
        {
            // SurfaceOpsGo set true by serial port request method
            if (SV.SurfaceOpsGo)
            {
                // The flag is cleared before leaving so a later visit to this state does not exit
                // on the same request.
                SV.SurfaceOpsGo = false;
                return CPFStates.Init_Profile;
            }
            else
                return CPFStates.PreMission_Delay;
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
            return CPFStates.Init_Profile;            
        }

        private static int wait()
        {
            return (int)Action.wait;
        }
   }
}
