/*
 * A state that keeps the bellows retracting at ABRetractJV until the float has clearly started
 * sinking, then moves to descend. checkEvents counts consecutive readings at or above 0.3 pressure
 * and leaves after three; a timeout also goes to descend. doStateActions sends a retract command
 * only while Elmo is not already retracting, so repeated passes do not resend it. The threshold
 * count is cleared on entry and on both kinds of exit.
 */
using System;
using Microsoft.SPOT;


namespace CPF
{
    public class ABRetractSlow : StateBase
    {
        enum Action
        {
            setBellows = 1,
            lastAction = Action.setBellows + 1,
            size = Action.lastAction - 0
        };
        static ABRetractSlow.Action currentAction;

        public ABRetractSlow(String name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 300000;
        }
        public override int doStateEntryActions()
        {
            basicStateEntry();  // increments RepeatCount, logs entry time
            sbTemp.Clear();
            sbTemp.Append("Retractring bellows slow to pressure = ");
            // The logged 0.3 is the same threshold checkEvents tests.
            sbTemp.Append((0.3).ToString());
            sbTemp.Append(" at ");
            sbTemp.Append(configFile.ABRetractJV.ToString());
            sbTemp.Append(" cps");
            EngrLogger.writeToColumns(false, sbTemp);
            ABRetractThresholdCount = 0;
            currentAction = Action.setBellows; // not needed, but just to be sure...
            return 1;
        }
        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.setBellows:
                    StateBase.ActionReturn = retractBellowsSlow();
                    break;
                case Action.lastAction:
                    break;
            }
            // The next action is checkReturn's result for retractBellowsSlow's code and the
            // current action; checkEvents here does not look at the action at all.
            currentAction = (Action)checkReturn(StateBase.ActionReturn, (int)currentAction);
            return 1;
        }
        public override CPFStates checkEvents()
        {
           // A single shallower reading resets the count. For readings 0.31, 0.29, 0.32, 0.33,
           // 0.35 the count goes 1, 0, 1, 2, 3, so the state exits on the fifth call.
           if (SV.Pressure >= 0.3)
                ABRetractThresholdCount++;
           else
               ABRetractThresholdCount = 0;
           if (ABRetractThresholdCount >= 3){
                return CPFStates.descend;
           }else{
               return CPFStates.ABRetractSlow;
           }
        }
        public override int doExitActions( bool timedOut)
        {
            if (timedOut)
            {
                StateBase.basicStateExit(true);
                ABRetractThresholdCount = 0;
            }
            else
            {
                StateBase.basicStateExit(false);
                ABRetractThresholdCount = 0;
            }
            return 1;
        }
        public override CPFStates doTimeoutAction()
        {
            return CPFStates.descend;
        }
        static int retractBellowsSlow()
        {
            // Elmo.retracting stays true until stopMotor clears it. If retractBellows refuses at
            // the upper limit it only logs, and this method still returns 1.
            if (!Elmo.retracting)
            {
                Elmo.retractBellows(configFile.ABRetractJV);
            }
            return 1;
        }
    }
}
