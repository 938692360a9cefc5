using System;
using System.Text;

namespace SWModules
{
    /// <summary>
    /// The mission's shared variables: the state machine, the mission limits, the last CTD pressure
    /// and the flags the states, the drivers and the message queue pass to one another.
    /// </summary>
    public static class SV
    {
        #region state machine
        /// <summary>
        /// ConfigurationMemory.Load writes CurrentState on restart; Program.CurrentState reads it.
        /// </summary>
        public static CPFStates CurrentState;
        public static CPFStates NextState;
        public static CPFStates PastState;
        public static StringBuilder CurrentStateName = new StringBuilder(32);
        public static bool DoStateEntry = true;
        public static bool FailedInitialization = false;
        #endregion

        #region recovery
        public static bool ForceRecoveryState = false;
        public static StringBuilder ForceRecoveryReason = new StringBuilder(128);
        public static int RecModeStat = 0;
        /// <summary>
        /// Test as RecModeStat &amp; OHUM_BIT; 64 is bit 6.
        /// </summary>
        public const int OHUM_BIT = 64;     // over humidity bit in RecModeStat (128 is loss of vacuum)
        #endregion

        #region mission
        /// <summary>
        /// DateTime.Now is taken when SV is first touched, not when a mission begins, unless set
        /// again.
        /// </summary>
        public static DateTime MissionStartTime = DateTime.Now;
        public static TimeSpan MissionTimeoutTS;
        public static bool MissionTimedOut = false;
        public static int ProfileNum = 0;
        public static int MaxProfiles = 0;
        public static bool ManualProfileMode = false;
        public static int PressureTableNum = 0;
        public static bool SurfaceOpsGo = false;
        public static bool InCPMode = false;
        #endregion

        #region pressure and buoyancy
        /// <summary>
        /// NaN until the first parsed CTD pressure; handleCTDRecord never stores NaN here.
        /// </summary>
        public static double Pressure = double.NaN;
        public static TimeSpan PressureTimeStamp;       // machine time of the last CTD pressure
        public static bool SbeTimerOn = true;           // lets the CTD command mode timer send its commands (older states turned it off)
        public static bool RunPVPID = false;
        public static double PVSetPoint = 0.0;
        /// <summary>
        /// Starts as NaN; Program.bellowsPosition reads it, so readers must allow NaN.
        /// </summary>
        public static double BellowsPosition = double.NaN;
        public static bool BellowsAtUpperLimit = false;
        public static bool BellowsAtLowerLimit = false;
        public static double busVoltage = double.NaN;
        public static double busAmps = double.NaN;
        #endregion
    }
}
