/*
 * Sets the board clock from a supplied date and time, measures elapsed time between paired tick
 * and tock calls, and fills the table of printable state names. All state lives in static fields.
 * tock reads the start time that the last tick recorded, so the two must be called in that order
 * and share one start time across callers. setStateNames writes into Program.sbStateNames by
 * StateCode index, so that array must already exist and be large enough for every code used.
 */
using System;
using System.Text;

using Microsoft.SPOT;
using GHI.Premium.IO;
using GHI.Premium.Hardware;

namespace CPF
{
    class CPFUtilities
    {
        static DateTime synchDateTime;
        static DateTime tickStartTime;
        static DateTime tockEndTime;
        static TimeSpan timeDiff;
        static long elapsedMilliseconds;
        static object utilLock = new object();
        static System.Text.StringBuilder sb = new StringBuilder(256);

        /// <summary>
        /// Writes the same DateTime to both the running system clock and the battery-backed
        /// real-time clock, then sets Program.timeSynched. Invalid components, such as month 13,
        /// make the DateTime constructor throw before either clock is touched and before the flag
        /// is set.
        /// </summary>
        public static void synchTime(int year, int month, int day, int hour, int minute, int second)
        {
            synchDateTime = new DateTime(year, month, day, hour, minute, second);
            Microsoft.SPOT.Hardware.Utility.SetLocalTime(synchDateTime);
            RealTimeClock.SetTime(synchDateTime);
            Program.timeSynched = true;
        }
        public static void tick()
        {
            tickStartTime = DateTime.Now;
        }
        /// <summary>
        /// Reports the time since the most recent tick through Debug.Print; without a prior tick,
        /// tickStartTime is the default DateTime and the result is meaningless.
        /// </summary>
        public static void tock()
        {
            tockEndTime = DateTime.Now;
            timeDiff = tockEndTime - tickStartTime;
            // Rebuilds total milliseconds from the TimeSpan parts, for example 0 days, 0 hours, 0
            // minutes, 1 second and 250 ms gives 1250.
            elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000
                                  + timeDiff.Hours * 3600 * 1000
                                  + timeDiff.Minutes * 60 * 1000
                                  + timeDiff.Seconds * 1000
                                  + timeDiff.Milliseconds;
            // The shared builder is cleared and reused to avoid allocating a new string buffer on
            // every call.
            sb.Clear();
            sb.Append("Elapsed time (mSec) = ");
            sb.Append(elapsedMilliseconds.ToString());
            Debug.Print(sb.ToString());
        }
        /// <summary>
        /// Each label is padded with trailing spaces to a fixed width, and each slot gets its own
        /// StringBuilder.
        /// </summary>
        public static void setStateNames()
        {
            Program.sbStateNames[(int)Program.StateCode.SMNOTRUNNING] = new StringBuilder("SM Not Running  ");
            Program.sbStateNames[(int)Program.StateCode.RUNENGINEERINGTEST] = new StringBuilder("Run Engr Test   ");
            Program.sbStateNames[(int)Program.StateCode.INITIALIZE] = new StringBuilder("Initialize      ");
            Program.sbStateNames[(int)Program.StateCode.SO_SETBELLOWS] = new StringBuilder("SOSetBellows    ");
            Program.sbStateNames[(int)Program.StateCode.PREMISSIONDELAY] = new StringBuilder("PreMissionDelay ");
            Program.sbStateNames[(int)Program.StateCode.SURFACEOPS] = new StringBuilder("SurfaceOps      ");
            Program.sbStateNames[(int)Program.StateCode.AB_SETFAST] = new StringBuilder("AB Set Fast     ");
            Program.sbStateNames[(int)Program.StateCode.AB_RETRACTSLOW] = new StringBuilder("AB Retract Slow ");
            Program.sbStateNames[(int)Program.StateCode.DESCEND] = new StringBuilder("Descend         ");
            Program.sbStateNames[(int)Program.StateCode.ANCHOR] = new StringBuilder("Anchor          ");
            Program.sbStateNames[(int)Program.StateCode.DEANCHOR] = new StringBuilder("DeAnchor        ");
            Program.sbStateNames[(int)Program.StateCode.ASCEND] = new StringBuilder("Ascend          ");
            Program.sbStateNames[(int)Program.StateCode.SURFACE] = new StringBuilder("Surface         ");
            Program.sbStateNames[(int)Program.StateCode.EMERGENCYASCEND] = new StringBuilder("EmergencyAscend ");
            Program.sbStateNames[(int)Program.StateCode.PROCESSERRORS] = new StringBuilder("ProcessErrors   ");
            Program.sbStateNames[(int)Program.StateCode.EXIT] = new StringBuilder("Exit            ");
        }
    }
}
