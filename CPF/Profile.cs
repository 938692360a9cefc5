/*
 * Buoyancy-control helpers shared by the ascend, descend and park states. They read the current
 * pressure-table row, pick a target pressure and profiling velocity, and classify the float as in
 * band, approaching or outside. The results go into static properties that the states read. Ascend
 * and descend use their own table; park chooses by the past state. setPV chains the lookups and
 * the band check, while checkAnchorConditions and checkParkConditions decide when motion stops at
 * the bottom or at a park depth.
 */
using System;
using System.Text;
using Microsoft.SPOT;

namespace CPF
{
    public abstract class Profile : StateBase
    {
        protected static bool dumpCPData = false;
        protected static readonly StringBuilder profileStateNone = new StringBuilder("None");
        protected static readonly StringBuilder profileStateInBand = new StringBuilder("In Band");
        protected static readonly StringBuilder profileStateApproachBand = new StringBuilder("Approach Band");
        protected static readonly StringBuilder profileStateOutsideBand = new StringBuilder("Outside Band");
        private static StringBuilder profileState = new StringBuilder(32);
        /// <summary>
        /// Counts consecutive calls deeper than 4.0 with near-zero second-difference velocity.
        /// </summary>
        private static int anchorThresholdCount = 0;
        private static readonly StringBuilder BottomDetect = new StringBuilder("Bottom detected based on Platform Velocity near zero");
        public static TimeSpan lastSedTrapAdvTime;
        public static TimeSpan lastNudgeTime;
        public static TimeSpan mtTimeNow;       
        public static double PressureSetPoint { get; protected set; }
        public static double PVSetPoint { get; protected set; }
        public static double AbsPVSetPoint { get; protected set; }
        public static bool InBand { get; protected set; }
        public static bool ApBand { get; protected set; }
        public static StringBuilder ProfileState
        {
            get { return profileState; }
            protected set { profileState = value; }
        }


        /// <summary>
        /// Throws outside ascend, descend and park; in park it reads the ascend table only when the
        /// past state was ascend.
        /// </summary>
        protected static double getTargetPressure()
        {
            if (Program.CurrentState == CPFStates.ascend)
            {
                return Mission.ascendTable[SV.PressureTableNum].pressure;
            }
            else if (Program.CurrentState == CPFStates.descend)
            {
                return Mission.descendTable[SV.PressureTableNum].pressure;
            }
            else if (Program.CurrentState == CPFStates.park)
            {
                if (Program.PastState == CPFStates.ascend)
                {
                    return Mission.ascendTable[SV.PressureTableNum].pressure;
                }
                else
                {
                    return Mission.descendTable[SV.PressureTableNum].pressure;
                }
            }
            else throw new Exception("getTargetDepth called from outside (ascend/descend/park states)");
        }
        protected static double getTargetPV()
        {
            if (Program.CurrentState == CPFStates.descend)
            {
                return Mission.descendTable[SV.PressureTableNum].PV;
            }
            else if (Program.CurrentState == CPFStates.ascend)
            {
                return Mission.ascendTable[SV.PressureTableNum].PV;
            }
            else if (Program.CurrentState == CPFStates.park)
            {
                if (Program.PastState == CPFStates.ascend)
                {
                    return Mission.ascendTable[SV.PressureTableNum].PV;
                }
                else
                {
                    return Mission.ascendTable[SV.PressureTableNum].PV;  // both PVs the same in ascend and descend
                }
            }
            else throw new Exception("getTargetPV called from outside ascend/descend/park state");
        }
        protected static int setPV()
        {
            // Only the magnitude is kept; checkPressureBand signs it by which side of the target
            // the float is on.
            AbsPVSetPoint = Math.Abs( getTargetPV() );
            PressureSetPoint = getTargetPressure();
            PVSetPoint = checkPressureBand( SV.Pressure, PressureSetPoint, AbsPVSetPoint);
            return 1;
        }
        protected static double checkPressureBand(double pressure, double pressureSP, double ABSpvSP)
        {
            double isa = double.NaN;
            double piv = double.NaN;

            InBand = false;
         
            // isa = inside or above targetPressure setpoint (1 or -1)
            // determine ISA
            if (pressure - pressureSP >= 0)
                isa = 1.0;		// inside
            else
                isa = -1.0;     // outside or above

            // determine pressure setpoit and inband / outofband flag
            if (getParkTime() != TimeSpan.Zero){
                // Bands apply only when the row has a park time. With setpoint 100, IB 1 and OB 5:
                // 100.5 is in band and returns 0; 103 is approaching and returns +0.005; 110 is
                // outside and returns +ABSpvSP.
                if (pressure >= pressureSP - BuoyancyControl.IB && pressure <= pressureSP + BuoyancyControl.IB)
                {
                    InBand = true;
                    ApBand = false;
                    piv = 0;
                    profileState.Clear();
                    profileState.Append( profileStateInBand);
                    return piv;
                }
                else if (pressure >= pressureSP - BuoyancyControl.OB && pressure <= PressureSetPoint + BuoyancyControl.OB)
                {
                    InBand = false;
                    ApBand = true;
                    piv = isa * .005;
                    profileState.Clear();
                    profileState.Append( profileStateApproachBand);
                    return piv;
                }
                else
                {
                    InBand = false;
                    ApBand = false;
                    piv = isa * ABSpvSP;
                    profileState.Clear();
                    profileState.Append( profileStateOutsideBand);
                    return piv;
                }
            }
            else
            {
                InBand = false;
                // Without a park time the signed table PV is returned as it is, and ApBand keeps
                // its previous value.
                piv = getTargetPV();  // used on ascend and descend when no parktimes
                profileState.Clear();
                profileState.Append( profileStateOutsideBand);
                return piv;
            }
        }
        protected static bool checkAnchorConditions()
        {
            // Calls at 4.0 or shallower return false without touching the count, so a run of slow
            // readings can continue across them.
            if (SV.Pressure > 4.0)
            {
                if (Math.Abs(Program.lpfResults.diff2Velocity) < 0.0025)
                {
                    // Fires on the third consecutive slow reading; it stops the motor and the PV
                    // PID and clears the count for the next detection.
                    if (++anchorThresholdCount >= 3)
                    {
                        EngrLogger.writeToColumns(false, BottomDetect);
                        Elmo.stopMotor();
                        SV.RunPVPID = false;
                        anchorThresholdCount = 0;
                        return true;  // yes, check parktime
                    }
                }
                else
                {
                    if(anchorThresholdCount > 0)
                        anchorThresholdCount = 0;
                    return false;
                }
            }
            // was anchored or wasn't above depth gate
            return false;
        }
        protected static TimeSpan getParkTime()
        {
            // The descend table is used whenever either the current or the past state is descend.
            if (Program.PastState == CPFStates.descend || Program.CurrentState == CPFStates.descend)
                return Mission.descendTable[SV.PressureTableNum].parkTime;
            else
                return Mission.ascendTable[SV.PressureTableNum].parkTime;
        }

        protected static bool checkParkConditions(bool descend)
        {
            // With no park time this always returns false. Descending, it is true once pressure
            // reaches the target or deeper; otherwise, once pressure is at or shallower than the
            // target. For example, descending to 200, a reading of 200.1 returns true and zeroes
            // PVSetPoint.
            if (getParkTime() != TimeSpan.Zero)
            {
                // has a parktime
                Debug.Print("SV.Pressure / Target Pressure" + SV.Pressure.ToString() + " / " + getTargetPressure().ToString());
                if (descend)
                {
                    if (SV.Pressure >= getTargetPressure())
                    {
                        PVSetPoint = 0;
                        return true;
                    }
                }
                else
                {
                    if (SV.Pressure <= getTargetPressure())
                    {
                        PVSetPoint = 0;
                        return true;
                    }
                }
                return false;
            }
            else
                return false;
        }
    }
}
