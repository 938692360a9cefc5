/*
 * Serializable plain data holding a mission's recovery flag, sample period, and separate descend
 * and ascend arrays of pressure-table entries.
 */
using System;

namespace MissionClasses
{
    [Serializable]
    public class FullMission
    {
        public bool recoveryMode;
        public TimeSpan samplePeriod;
        public PressureTable[] descendTable;
        public PressureTable[] ascendTable;
    }

    [Serializable]
    public struct PressureTable
    {
        public float pressure;
        public float PV;
        public byte sampleList;
        public TimeSpan parkTime;
    }
}
