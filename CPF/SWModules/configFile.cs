/*
 * Holds the float's mission settings in one static class: tuning values as compile-time constants,
 * and values meant to be changed at run time as mutable static fields, with one property that
 * converts the control cycle period to milliseconds.
 */
using System;

namespace SWModules
{
	public static class MissionConfig
	{
		public const double IBFillLowerLimit = 2.0;     // inner bellows % full
		public const double IBFillUpperLimit = 98.0;
		public const double SOSetBellowsPosition = 10.0;
		public const double RMSetBellowsPosition = 10.0;
		public const double ABSetBellowsPosition = 100.0;
		public const int SOSetBellowsJV = 60000;
		public const double ABPressureThreshold = 0.3;
		public const double surfacePressure = 0.35;
		public const double deanchorVelocityThreshold = 0.007;
		public const int DeanchorJV = 10000;
		public const double DeanchorVelocityLimit = 0.02;
		public const int AnchorPressureCountThreshold = 3;
		public const double AnchorPressureMinimum = 4.0;
		public const double AnchorVelocityLimit = 0.0025;
		public const double ExitAnchorPressureThreshold = 5.0;
		public const double ApproachVelocity = 0.005;
		public const int CpPressureCutoff = 1;
		public const int cpRunPumpTime = 2;
		public const int SBE41CommandModeSamplePeriod = 3000;
		public const int SBE41CPSamplePeriod = 1000;
		public const double KPlatVel = 80.0;
		public const double TiPlatVel = 50000.0;
		public const double TdPlatVel = 10.0;
		public const double TfPlatVel = 10.0;
		public const double TtPlatVel = 100.0;
		public const double BPlatVel = 1.0;
		public const double uLowPlatVel = -41.666666666666664;
		public const double uHighPlatVel = 41.666666666666664;
		public const double hPlatVel = 3.0;
		public const double COUNTSperREV = 2000.0;
		public const int aducEnqueueDecimator = 15;
		public const int ADCSamplePeriod = 3000;
		public const int PTHSamplePeriod = 60000;

		public static double lowerDescendBellowsLimit = 88.0;
		public static double upperDescendBellowsLimit = 154.0;
		/// <summary>
		/// The five-argument TimeSpan is days, hours, minutes, seconds, milliseconds, so this is a
		/// 3000 ms (3 s) cycle.
		/// </summary>
		public static TimeSpan smCyclePeriod = new TimeSpan(0, 0, 0, 0, 3000);
		public static int ABSetBellowsJV = 15000;
		public static int ABRetractJV = 2500;
		public static bool SedTrapGo = false;
		public static bool SedTrapSampling = false;
		public static int SedTrapAdvNum = 0;
		public static int SedTrapAdvTotal = 4;
		/// <summary>
		/// Arguments are hours, minutes, seconds; 360 minutes normalizes to 6 hours.
		/// </summary>
		public static TimeSpan SedTrapLoiter = new TimeSpan(0, 360, 0);
		public static TimeSpan ParkSettleTime = new TimeSpan(0, 7, 0);
		public static TimeSpan NudgeSettleTime = new TimeSpan(0, 1, 0);
		public static bool CPMode = true;
		public static readonly TimeSpan cpDelay = new TimeSpan(0, 0, 20);
		public static int verbosityLevel = 5;

		/// <summary>
		/// Recomputed on every read, so it follows any change to smCyclePeriod: 3 s is 30,000,000
		/// ticks / 10,000 ticks per ms = 3000.
		/// </summary>
		public static int smCyclePeriodMilliseconds { get { return (int)(smCyclePeriod.Ticks / TimeSpan.TicksPerMillisecond); } }
		/// <summary>
		/// Static initializers run in textual order, so this copies ABSetBellowsJV's 15000 once at
		/// type initialization; later changes to ABSetBellowsJV do not reach this field, and the
		/// same holds for ABRetractSlowJV below.
		/// </summary>
		public static int ABRetractFastJV = ABSetBellowsJV;
		public static int ABRetractSlowJV = ABRetractJV;
		public const int DeanchorPressureCountThreshold = 3;
		public const double DeanchorPressureMinimum = 4.0;
		/// <summary>
		/// The three-argument TimeSpan is hours, minutes, seconds, so this is one hour.
		/// </summary>
		public static TimeSpan PreMissionDelayPeriod = new TimeSpan(1, 0, 0);
		public static TimeSpan SystemDataSamplePeriod = new TimeSpan(0, 5, 0);
	}
}
