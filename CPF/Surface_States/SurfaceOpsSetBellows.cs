/*
 * Brings the buoyancy bellows to the configured surface position before the next state. It reads a
 * string potentiometer and every 10 s moves the bellows toward a band from the set point minus 3
 * up to the set point. checkEvents reads the position on every call and stops the motor once the
 * reading is inside that band. It then goes to PreMission_Delay when ProfileNum is 0, or to
 * Dump_CP_Data otherwise. Current action and timer fields are static, so instances share them.
 */
namespace CPF.Surface_States
{
    using System;
    using SensorModules;
    using SWModules;
    using HWModules;

    public class SurfaceOpsSetBellows : StateBase
    {
        /// <summary>
        /// Target bellows position, loaded from MissionConfig on each entry; NaN until the first
        /// entry.
        /// </summary>
        private static double setBellowsPosition = double.NaN;

        enum Action { setBellows = 1, wait, lastAction, size = lastAction };
        private static Action currentAction;
        private static DateTime lastUpdateTime;
        /// <summary>
        /// Minimum interval between correction commands, so each command has time to act before the
        /// next reading.
        /// </summary>
        private TimeSpan bellowsPositionUpdatePeriod = new TimeSpan(0, 0, 10);

        public SurfaceOpsSetBellows(String name) 
        {
            stateName.Clear();
            stateName.Append(name);
            // 60 × 60 × 1000 = 3,600,000, one hour in milliseconds, before doTimeoutAction decides
            // the next state.
            ECTimeout = 60 * 60 * 1000;
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            // Sets the pump motor's acceleration profile before any increaseBuoyancy or
            // decreaseBuoyancy call in this state.
            buoyancyEngine.setPumpMotorAccDeacc1e9();

            setBellowsPosition = MissionConfig.SOSetBellowsPosition;

            sbTemp.Clear();
            sbTemp.Append("Inflating bellows to Surface Ops position = ");
            sbTemp.Append(setBellowsPosition.ToString("f1"));
            sbTemp.Append(" at ");
            sbTemp.Append(MissionConfig.SOSetBellowsJV.ToString()).Append(" cps");
            EngrLogger.writeToColumns(sbTemp);
            sbTemp.Clear();

            currentAction = Action.setBellows;
            // Starting the timer now means the first correction comes about 10 s after entry.
            lastUpdateTime = DateTime.Now;

            return NORMAL;
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.setBellows:
                    {
                        if (DateTime.Now - lastUpdateTime > bellowsPositionUpdatePeriod)
                        {
                            double bellowsPosition = buoyancyEngine.getBellowsPositionStringPot(false);
                            // With a set point of 100: a reading of 101 calls increaseBuoyancy, 96
                            // calls decreaseBuoyancy, and 98.5 sends no command.
                            if (bellowsPosition > setBellowsPosition)
                            {
                                sbTemp.Clear();
                                sbTemp.Append("Bellows Position = ");
                                sbTemp.Append(bellowsPosition.ToString("f2"));
                                sbTemp.Append(" , Increasing buoyancy");
                                EngrLogger.writeToColumns(sbTemp);
                                buoyancyEngine.increaseBuoyancy(MissionConfig.SOSetBellowsJV, true);
                            }
                            else if (bellowsPosition < setBellowsPosition - 3)
                            {
                                sbTemp.Clear();
                                sbTemp.Append("Bellows Position = ");
                                sbTemp.Append(bellowsPosition.ToString("f2"));
                                sbTemp.Append(" , Decreasing buoyancy");
                                EngrLogger.writeToColumns(sbTemp);
                                buoyancyEngine.decreaseBuoyancy(MissionConfig.SOSetBellowsJV);
                            }
                            lastUpdateTime = DateTime.Now;
                        }
                    }
                    break;

                // The wait and lastAction steps do nothing here.
                case Action.wait:
                    {
                    }
                    break;

                case Action.lastAction:
                    {
                    }
                    break;
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return NORMAL;
        }

        public override CPFStates checkEvents()
        {
            //Slow targeting. 
            double bellowsPosition = buoyancyEngine.getBellowsPositionStringPot(false);
            // The band is inclusive at both ends, so readings from set point − 3 up to the set
            // point count as arrived.
            if (bellowsPosition <= setBellowsPosition && bellowsPosition >= setBellowsPosition - 3)
            {
                buoyancyEngine.stopMotor();                        
                if (SV.ProfileNum == 0)
                    return CPFStates.PreMission_Delay;
                else
                    return CPFStates.Dump_CP_Data;
            }
            else
                return CPFStates.Start_of_Surface_Ops;
        }

        public override int doExitActions(bool timedOut)
        {
            // A timed-out exit passes true to basicStateExit, and a normal exit passes false.
            if (timedOut == true)
            {
                basicStateExit(true);
            }
            else
            {
                basicStateExit(false);
            }
            return NORMAL;
        }

        public override CPFStates doTimeoutAction()
        {
            // When ProfileNum is above 0 the timeout always goes to Dump_CP_Data; at profile 0 it
            // goes to PreMission_Delay only if lastAction was reached, and otherwise to
            // Surface_Ops.
            if (currentAction == Action.lastAction && SV.ProfileNum == 0)
            {
                return CPFStates.PreMission_Delay;
            }
            else if (currentAction == Action.lastAction && SV.ProfileNum > 0)
            {
                return CPFStates.Dump_CP_Data;
            }
            else if (SV.ProfileNum > 0)
            {
                return CPFStates.Dump_CP_Data;
            }
            else
                return CPFStates.Surface_Ops;
        }
    }
}
