/*
 * Shared base for the profiling states. It holds static set points and band status that every
 * state reads and writes and that are exposed through public static properties. setPV uses the
 * current state and SV.PressureTableNum to look up the target pressure and velocity, passes them
 * with the raw CTD pressure through checkPressureBand, and stores the signed velocity set point
 * both here and in SV. The anchor, park and park-time helpers let derived states decide
 * transitions from the same tables, and the anchor detection counter is cleared on each state
 * entry.
 */
using System;
using System.Text;

using HWModules;
using SWModules;
using SensorModules;
using CPF.Profile_States;

namespace CPF.Profile_States
{
    public abstract class Profile : StateBase
    {
        protected const string profileStateNone = "None";
        protected const string profileStateInBand = "In Band";
        protected const string profileStateApproachBand = "Approach Band";
        protected const string profileStateOutsideBand = "Outside Band";
        protected static bool dumpCPData = false;
        /// <summary>
        /// Timestamp, in ticks, of the last pressure sample that checkAnchorConditions evaluated,
        /// so repeated calls between samples are ignored.
        /// </summary>
        static long pressureTimestamp;

        // making static members that can be published via InstMgt
        static double pressureSetPoint;
        static double pvSetPoint;
        static double absPVSetPoint;
        static bool inBand;

        static StringBuilder profileState = new StringBuilder(32);
        /// <summary>
        /// Consecutive low-velocity samples seen by checkAnchorConditions; shared by all profile
        /// states and reset on entry and after a detection.
        /// </summary>
        static int anchorThresholdCount = 0;
        static readonly StringBuilder BottomDetect = new StringBuilder("Bottom detected based on Platform Velocity near zero");

        public static double PressureSetPoint
        {
            get { return pressureSetPoint; }
            protected set { pressureSetPoint = value; }
        }
        public static double PVSetPoint
        {
            get { return pvSetPoint; }
            protected set { pvSetPoint = value; }
        }
        public static double AbsPVSetPoint
        {
            get { return absPVSetPoint; }
            protected set { absPVSetPoint = value; }
        }
        public static bool InBand
        {
            get { return inBand; }
            protected set { inBand = value; }
        }
        public static StringBuilder ProfileState
        {
            get { return profileState; }
            protected set { profileState = value; }
        }

        protected override int basicStateEntry()
        {
            base.basicStateEntry();
            anchorThresholdCount = 0;
            return 0;
        }


        private void doProfileStateEntryActions()
        {
            anchorThresholdCount = 0;
        }

        // helper function
        protected static double getTargetPressure()
        {
            // Ascend and Descend index their own tables with the shared table index, while Park
            // always uses the first descend entry; any other state throws.
            switch (SV.CurrentState)
            {
                case CPFStates.Ascend: return Mission.ascendTable[SV.PressureTableNum].pressure;
                case CPFStates.Descend: return Mission.descendTable[SV.PressureTableNum].pressure;
                case CPFStates.Park: return Mission.descendTable[0].pressure;
                default: throw new Exception("getTargetDepth called from outside (ascend/descend/park states)");
            }
        }

        protected static double getTargetPV()
        {
            switch (SV.CurrentState)
            {
                case CPFStates.Descend: return Mission.descendTable[SV.PressureTableNum].PV;
                case CPFStates.Ascend:
                    // An index past the end is logged and clamped to the last ascend entry, which
                    // also changes SV.PressureTableNum for later calls.
                    if (SV.PressureTableNum >= Mission.ascendTable.Length)
                    {
                        EngrLogger.writeToColumns(new Object[] { "ascend PT index too high" });
                        SV.PressureTableNum = Mission.ascendTable.Length - 1;
                    }
                    return Mission.ascendTable[SV.PressureTableNum].PV;

                case CPFStates.Park: return Mission.descendTable[0].PV;
                default: throw new Exception("getTargetPV called from outside ascend/descend/park state");
            }
        }

        protected int setPV()
        {
            AbsPVSetPoint = Math.Abs(getTargetPV());
            PressureSetPoint = getTargetPressure();
            // The target speed is passed as a magnitude; checkPressureBand supplies the sign from
            // the side of the target that the current pressure is on.
            PVSetPoint = checkPressureBand(ctd1.SBE41LPF.RawPressure, PressureSetPoint, AbsPVSetPoint);
            // sets SV.PVSetPoint which is "volatile" in the current implementation
            SV.PVSetPoint = PVSetPoint;
            return RetState.OK;
        }

        protected static double checkPressureBand(double pressure, double pressureSP, double ABSpvSP)
        {
            double signForPV = double.NaN;
            double PV = double.NaN;

            InBand = false;
            // Pressure at or above the set point gives +1 and below it gives −1; for example, a
            // set point of 100 and a pressure of 97 gives −1.
            if (pressure - pressureSP >= 0) signForPV = 1.0;
            else signForPV = (-1.0);

            // Bands apply only where the station has a park time: within ±IB of the set point the
            // velocity is zero, within ±OB it is the approach velocity, and outside that it is the
            // full table speed. For example, with a set point of 100, IB 1 and OB 5, a pressure of
            // 99.5 gives 0, 97 gives −ApproachVelocity and 90 gives −ABSpvSP.
            if (getParkTime() != TimeSpan.Zero)
            {
                if (pressure >= (pressureSP - BuoyancyEngine.IB) && pressure <= (pressureSP + BuoyancyEngine.IB))
                {
                    InBand = true;
                    PV = 0.0;
                    ProfileState.Clear();
                    ProfileState.Append(profileStateInBand);
                    return PV;
                }
                else if (pressure >= (pressureSP - BuoyancyEngine.OB) && pressure <= (PressureSetPoint + BuoyancyEngine.OB))
                {
                    InBand = false;
                    PV = signForPV * MissionConfig.ApproachVelocity;
                    ProfileState.Clear();
                    ProfileState.Append(profileStateApproachBand);
                    return PV;
                }
                else
                {
                    InBand = false;
                    PV = signForPV * ABSpvSP;
                    ProfileState.Clear();
                    ProfileState.Append(profileStateOutsideBand);
                    return PV;
                }  
            }
            else
            {
                InBand = false;
                // Without a park time the table velocity is returned with its own sign rather than
                // the band sign, and InBand stays false.
                PV = getTargetPV();
                ProfileState.Clear();
                ProfileState.Append(profileStateOutsideBand);
                return PV;
            }
        }

        protected bool checkAnchorConditions()
        {
            // don't even look at other stuff if we don't have pressure rve
            if (ctd1.SBE41LPF.RawPressure > MissionConfig.AnchorPressureMinimum)
            {
                // don't count anchor conditions multiple times on the same pressure data
                if (SV.PressureTimeStamp.Ticks == pressureTimestamp) return false;
                // The timestamp is recorded before the velocity test, so each sample is evaluated
                // at most once whether or not its velocity is low.
                pressureTimestamp = SV.PressureTimeStamp.Ticks;
                if (Math.Abs(ctd1.SBE41LPF.Diff2Velocity) < MissionConfig.AnchorVelocityLimit )
                {
                    // velocity low: increment count and check threshold
                    anchorThresholdCount++;
                    EngrLogger.Comment("++AnchorThresholdCount = " + anchorThresholdCount + " ts: " + pressureTimestamp);
                    EngrLogger.Comment("Diff2Velocity = " + ctd1.SBE41LPF.Diff2Velocity);
                    // At the threshold the motor stops, the velocity controller is turned off and
                    // the counter restarts from zero. For example, a threshold of 3 needs three
                    // distinct low-velocity samples in a row, and one faster sample in between
                    // resets the count.
                    if (anchorThresholdCount >= MissionConfig.AnchorPressureCountThreshold)
                    {
                        EngrLogger.writeToColumns(new Object[] { BottomDetect });
                        buoyancyEngine.stopMotor();
                        SV.RunPVPID = false; 
                        anchorThresholdCount = 0;
                        return true;
                    }
                }
                else
                {
                    // velocity not low: reset count
                    if (anchorThresholdCount > 0)
                    {
                        EngrLogger.Comment("Diff2Velocity = " + ctd1.SBE41LPF.Diff2Velocity);
                        EngrLogger.Comment("Resetting anchorThresholdCount = 0");
                        anchorThresholdCount = 0;
                    }
                    return false;
                }
            }
            // Reached at or below the minimum pressure, or after a low-velocity sample that has
            // not yet brought the count to the threshold.
            return false;
        }

        protected static TimeSpan getParkTime()
        {
            // During or right after Descend the park time comes from the first descend entry,
            // which matches the Park target in getTargetPressure; otherwise the ascend entry at
            // the current table index is used.
            if (SV.PastState == CPFStates.Descend || SV.CurrentState == CPFStates.Descend)
            {
                return Mission.descendTable[0].parkTime;
            }
            else { return Mission.ascendTable[SV.PressureTableNum].parkTime; }
        }

        protected bool checkParkConditions(bool descend)
        {
            // A station without a park time never triggers parking. Descending parks at or above
            // the target pressure and ascending at or below it, and either case zeros the shared
            // velocity set point.
            if (getParkTime() == TimeSpan.Zero) return false;
            if (descend)
            {
                if (ctd1.SBE41LPF.RawPressure >= getTargetPressure())
                {
                    // setting PVSetPoint to zero, PVPID should decrease bellows content
                    PVSetPoint = 0.0;
                    return true;
                }
            }

            else
            {
                if (ctd1.SBE41LPF.RawPressure <= getTargetPressure())
                {
                    PVSetPoint = 0.0;
                    return true;
                }
            }
            return false;
        }
    }
}
