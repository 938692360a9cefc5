/*
 * Slowly lowers buoyancy by starting a background bellows retraction at the configured slow rate,
 * then watches the filtered CTD pressure. The state leaves for Descend once that pressure has met
 * the configured threshold on three consecutive event checks, or when its 15-minute timeout
 * expires. The consecutive-reading counter ABRetractThresholdCount is zeroed on entry and on every
 * exit.
 */
using System;

using SWModules;
using SensorModules;
using HWModules;

namespace CPF.Surface_States
{
    public class ABDecreaseBuoyancySlow : StateBase
    {
        /// <summary>
        /// Slowly decrease buoyancy until the pressure threshold is reached
        /// </summary>

        private enum Action
        {
            setBellows = 1,
            lastAction,
            size = lastAction
        };

        private static Action currentAction;
        public ABDecreaseBuoyancySlow(string name )
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 60000 * 15;// 15 minutes
       }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            sbTemp.Clear();
            sbTemp.Append("AB Decreasing buoyancy to pressure = ");
            sbTemp.Append(MissionConfig.ABPressureThreshold.ToString("f2"));
            sbTemp.Append(" at ");
            sbTemp.Append(MissionConfig.ABRetractSlowJV.ToString());
            sbTemp.Append(" cps");
            EngrLogger.writeToColumns(sbTemp);
           // Start the consecutive count from zero so readings from an earlier visit cannot count
           // toward this one.
           ABRetractThresholdCount = 0;
            currentAction = Action.setBellows;
             return 1;
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.setBellows:
                    // The guard keeps the command from being reissued on every pass while a
                    // decrease is already running.
                    if (!buoyancyEngine.decreasingBuoyancy)
                        buoyancyEngine.decreaseBuoyancy(MissionConfig.ABRetractSlowJV); //Returns immediately, runs in background
                    // The action never advances to lastAction; leaving is decided only by
                    // checkEvents or the timeout.
                    nextAction = (int)Action.setBellows;
                    break;

                case Action.lastAction:
                    break;
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return 1;
        }

        public override CPFStates checkEvents()
        {
            // Any reading below the threshold resets the count, so only an unbroken run counts;
            // e.g. with a threshold of 10, readings 10.2, 10.5, 9.8 give counts 1, 2, 0.
            if (ctd1.SBE41LPF.RawPressure >= MissionConfig.ABPressureThreshold)
                ABRetractThresholdCount++;
            else
                ABRetractThresholdCount = 0;

            if ((ABRetractThresholdCount >= 3))
            {
                //Done, time to go to the surface
 
                return CPFStates.Descend;
            }
            else
            {//Stay until press events
                return CPFStates.ABD_Slow;
            }
        }
        public override int doExitActions(bool timedOut)
        {
            if (timedOut)
            {
                basicStateExit(true);
                ABRetractThresholdCount = 0;
            }
            else
            {
                basicStateExit(false);
                ABRetractThresholdCount = 0;
            }
            return 1;
        }
        public override CPFStates doTimeoutAction()
        {
            return CPFStates.Descend;            
        }

    }
}
