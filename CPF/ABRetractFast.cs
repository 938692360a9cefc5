/*
 * A state that drives the bellows to position 100 at the configured ABSetBellowsJV speed and then
 * hands over to the slow retract state. On entry it powers on Elmo, FLBB and Optode if they are
 * off, and powers off GPS and the Bluetooth console if they are on. It also resets the per-profile
 * maxima and the threshold count, and seeds the pressure filter. Each doStateActions pass runs
 * setBellowsABFast and passes its code, with the current action, to checkReturn to get the next
 * action. checkEvents goes to ABRetractSlow once the action is lastAction, or to descend if the
 * retract pressure threshold is exceeded first; a timeout also leads to ABRetractSlow.
 */
using System;
using Microsoft.SPOT;


namespace CPF
{
    public class ABRetractFast : StateBase
    {
        enum Action
        {
            setBellows = 1,
            /// <summary>
            /// doStateActions does nothing while the action is lastAction, and checkEvents takes
            /// that value to mean the bellows reached position.
            /// </summary>
            lastAction = Action.setBellows + 1,
            size = Action.lastAction - 0};
        /// <summary>
        /// Static, so every instance shares it; doStateEntryActions sets it back to setBellows on
        /// each entry.
        /// </summary>
        static ABRetractFast.Action currentAction;

        public ABRetractFast(String name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 300000;
        }
        public override int doStateEntryActions()
        {
            basicStateEntry();  // increments RepeatCount, logs entry time
            if (!Program.ELMO_PWR_STAT)
                Elmo.ELMO_ON();  // Power on elmo
            if (!Program.FLBB_PWR_STAT)
                FLBB.FLBB_ON();  // power on FLBB
            if (!Program.OPT_PWR_STAT)
                Optode.OPT_ON();
            if (Program.GPS_PWR_STAT)
                EVK7GPS.OFF();   // power off GPS
            if (Program.BT_PWR_STAT)
                BTConsole.OFF();   // power off Blutooth console
            SV.RecModeStat = 0;
            ABRetractThresholdCount = 0;
            // Starts far below any real reading, so the first pressure of the profile becomes the
            // maximum.
            Program.maxPressureThisProfile = -100.0;
            Program.maxAmpThisProfile = 0.0;
            sbTemp.Clear();
            sbTemp.Append("Retracting bellows fast to bellows position = ");
            sbTemp.Append((100.0).ToString());
            sbTemp.Append(" at ");
            sbTemp.Append(configFile.ABSetBellowsJV.ToString());
            sbTemp.Append(" cps");
            EngrLogger.writeToColumns(false, sbTemp);
            // DateTime ticks are 100 ns, so dividing by 10,000,000 passes the time in seconds.
            SBE41.LPFPressure( SV.Pressure, DateTime.Now.Ticks / 10000000.0, true);
            BuoyancyControl.resetPVPID();

            ABRetractFast.currentAction = Action.setBellows; // not needed, but just to be sure...
            return 1;
        }
        public override int doStateActions()
        {         
            switch (currentAction)
            {
               case Action.setBellows:
                    StateBase.ActionReturn = setBellowsABFast();
                    break;
               case Action.lastAction:
                  break;
            }
            // The next action is whatever checkReturn makes of the return code and the current
            // action; this runs on every pass, including passes after lastAction.
            currentAction = (Action) checkReturn(StateBase.ActionReturn, (int)currentAction);
            return 1;
        }
        public override CPFStates checkEvents()
        {
             if(currentAction == Action.lastAction){
                EngrLogger.writeToColumns( false, "AB Retract Fast Exiting: Bellows at AB Retract Fast postion");
                return CPFStates.ABRetractSlow;
             }else if (StateBase.exceedABRetractPressureThreshold()){
                EngrLogger.writeToColumns( false, "AB Retract Fast Exiting: Depth > pressure threshold");
                return CPFStates.descend;
             }else{
                return CPFStates.ABRetractFast;
             }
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
            return 1;
		}
        public override CPFStates doTimeoutAction()
        {
            return CPFStates.ABRetractSlow;
         }

        static int setBellowsABFast()
        {
            int retVal = 0;
            // Target 100 within 0.5. The callee returns 1 when already within the error (after
            // stopping the motor) and 0 while moving, so 0 maps to 1 and 1 maps to 2. For example,
            // at position 100.3 the error 0.3 is under 0.5, so the motor stops and this returns 2;
            // -1 passes through unchanged.
            retVal = Elmo.moveBellowsToPosition(100.0, configFile.ABSetBellowsJV, 0.5);
            if (retVal == 0)
                return 1;
            else if (retVal == -1)
                return -1;
            else
                return 2;
        }
    }
}
