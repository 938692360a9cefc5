/*
 * Builds a fixed profiling mission and writes its settings to the science and engineering logs.
 * createStandardMission fills the shared static tables: a single descend entry at the park depth,
 * and an ascend table that steps up in 5-unit levels from that depth. It also pushes the limits
 * and start time into SV. documentMission then formats each setting and table row in one reused
 * StringBuilder. It must run after createStandardMission, because until then both tables are null
 * and its loops would throw.
 */
using System;
using System.Text;

using SensorModules;
using SWModules;
using HWModules;
using MissionClasses;

namespace CPF
{
    public class Mission
    {
        public enum Missions
        {
            mission60mHold8,
            missionHoldAt5m,
            mission60mNoHold,
            mission150mNoHold,
            mission150m40mHold
        }

        //Things to set!!!
        public const int stdParkDepth = 85;
        public const int stdMaxPressure = 100;
        public const int stdMaxProfiles = 15;
        public const int stdMaxMissionDays = 3;
        public const int stdMaxMissionHours = 18;
        public const int stdMaxMissionMinutes = 0;
        public const int stdParkSamplePeriodMinutes = 2;
        public const int stdParkTimeHours = 6;
        public const int stdParkTimeMinutes = 0;

        /// <summary>
        /// Both arrays are replaced on every call to createStandardMission, so any reference held
        /// from an earlier call keeps the old levels.
        /// </summary>
        public static PressureTable[] descendTable;
        public static PressureTable[] ascendTable;
        public static TimeSpan parkSamplePeriod;

        /// <summary>
        /// One buffer shared by every log line in documentMission; each message clears and rebuilds
        /// it instead of allocating a new string.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(256);

        public static bool recoveryMode = true;

        /// <summary>
        /// Every parameter has a default from the std constants, so a call with no arguments gives
        /// an 85 park depth, 2-minute samples and a 6-hour park.
        /// </summary>
        public static void createStandardMission(float parkDepth = stdParkDepth, int parkSamplePeriodMinutes = stdParkSamplePeriodMinutes,
                                                 int parkTimeHours = stdParkTimeHours, int parkTimeMinutes = stdParkTimeMinutes)
        {
  
            //Descend and ascend tables
            descendTable = new PressureTable[1];

            // This is forced back to true on every call, whatever it was set to before, and is
            // then copied into SV.ManualProfileMode.
            recoveryMode = true;

            //Set my mission parameters for the standard mission
            parkSamplePeriod = new TimeSpan(0, parkSamplePeriodMinutes, 0);

            // The descend table has exactly one entry: it goes straight to the park depth and
            // holds there for the park time.
            descendTable[0] = new PressureTable
            {
                pressure = parkDepth,
                PV = -0.20f,
                parkTime = new TimeSpan(parkTimeHours, parkTimeMinutes, 0),
                sampleList = 7
            };

            // One level per 5 units plus one for the starting depth. With 85 that is 85/5 + 1 = 18
            // levels (85, 80, … 0). With 87 it is 17.4 + 1, truncated to 18 levels (87 … 2).
            int numLevels = (int)((parkDepth / 5f) + 1);

            ascendTable = new PressureTable[numLevels];

            float pressure = parkDepth;
            int whichLevel = 0;

            while (whichLevel < ascendTable.Length)
            {
                ascendTable[whichLevel] = new PressureTable();
                ascendTable[whichLevel].pressure = pressure;
                ascendTable[whichLevel].PV = 0.10f;
                ascendTable[whichLevel].sampleList = 7;
                // A zero park time means the ascent does not hold at any level.
                ascendTable[whichLevel].parkTime = new TimeSpan(0, 0, 0);

                // Both branches subtract 5, so every level is 5 shallower than the one before.
                if (pressure <= 20f)
                    pressure -= 5;
                else
                    pressure -= 5;

                whichLevel++;
            }

            //Apply the mission specific values
            SV.ManualProfileMode = recoveryMode;
            SV.MaxProfiles = stdMaxProfiles;
            // Four-argument TimeSpan is days, hours, minutes, seconds, giving 3 days 18 hours with
            // the current constants.
            SV.MissionTimeoutTS = new TimeSpan(stdMaxMissionDays, stdMaxMissionHours, stdMaxMissionMinutes, 0);
            // The start time is the local clock at the moment this method runs, not at deployment.
            SV.MissionStartTime = System.DateTime.Now;

        }//createStandardMission

        public static void documentMission()
        {

            sbTemp.Clear();
            sbTemp.Append("Recovery mode = ");
            sbTemp.Append(recoveryMode.ToString());
            SciLogger.writeToLog(sbTemp);
            EngrLogger.writeToColumns(1, sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Park Sample Period = ");
            sbTemp.Append(parkSamplePeriod.ToString());
            SciLogger.writeToLog(sbTemp);
            EngrLogger.writeToColumns(1, sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Mission Timeout = ");
            sbTemp.Append(SV.MissionTimeoutTS.ToString());
            SciLogger.writeToLog(sbTemp);
            EngrLogger.writeToColumns(1, sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Max Profiles = ");
            sbTemp.Append(SV.MaxProfiles.ToString());
            SciLogger.writeToLog(sbTemp);
            EngrLogger.writeToColumns(1, sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Max Pressure = ");
            // This logs the constant stdMaxPressure; nothing in createStandardMission sets or
            // passes on a maximum pressure.
            sbTemp.Append(stdMaxPressure.ToString());
            SciLogger.writeToLog(sbTemp);
            EngrLogger.writeToColumns(1, sbTemp);

            for (int i = 0; i < descendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Descend table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Pressure, PV, Park Time, sample list: ");
                sbTemp.Append(descendTable[i].pressure.ToString());
                sbTemp.Append(", ");
                // PV is written with three decimals, so -0.20 appears as -0.200.
                sbTemp.Append(descendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].sampleList.ToString());
                SciLogger.writeToLog(sbTemp);
                EngrLogger.writeToColumns(1, sbTemp);
            }

            // Writes one log line per ascend level, 18 for the default 85 depth.
            for (int i = 0; i < ascendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Ascend table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Pressure, PV, Park Time, sample list: ");
                sbTemp.Append(ascendTable[i].pressure.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].sampleList.ToString());
                SciLogger.writeToLog(sbTemp);
                EngrLogger.writeToColumns(1, sbTemp);
            }

        }//documentMission

    }
}
