/*
 * Gives the engineering log's columns the names the states use, so a state can pick a column
 * without knowing EngrLogger's own names. Each member takes its value from an
 * EngrLogger.ColumnNums member, so a cast between the two enums lands on the same column, and
 * renumbering EngrLogger's columns carries through here.
 */
namespace HWModules
{
    /// <summary>
    /// The engineering log's columns under the names the states use (EngrLogger.ColumnNums)
    /// </summary>
    public static class EngrLiterals
    {
        /// <summary>
        /// Every value is an int copied from EngrLogger.ColumnNums, so these members hold no
        /// numbering of their own.
        /// </summary>
        public enum ColumnNums
        {
            TIME = (int)EngrLogger.ColumnNums.dateTime,
            STATE = (int)EngrLogger.ColumnNums.state,
            SIGN = (int)EngrLogger.ColumnNums.comment,
            PRESSURE = (int)EngrLogger.ColumnNums.pressure,
            BELLOWSPOSITION = (int)EngrLogger.ColumnNums.bellowsPosition,
            CANPRESSURE = (int)EngrLogger.ColumnNums.LPS331Pressure,
            CANTEMPERATURE = (int)EngrLogger.ColumnNums.LPS331Temperature,
            CANHUMIDITY = (int)EngrLogger.ColumnNums.SHT21Humidity,
            CANHUMTEMPERATURE = (int)EngrLogger.ColumnNums.SHT21Temperature,
            /// <summary>
            /// CHAR87 through char92 map to the pump's per-reading columns (milliamps, volts,
            /// microwatts, microcoulombs, millijoules); the TOTALPUMP names below map to the
            /// totalPump columns.
            /// </summary>
            CHAR87 = (int)EngrLogger.ColumnNums.pumpMilliAmps,
            char88 = (int)EngrLogger.ColumnNums.pumpVolts,
            char89 = (int)EngrLogger.ColumnNums.pumpMicroWatts,
            char91 = (int)EngrLogger.ColumnNums.pumpMicroCoulombs,
            char92 = (int)EngrLogger.ColumnNums.pumpMilliJoules,
            TOTALPUMPMILLIAMPS = (int)EngrLogger.ColumnNums.totalPumpMilliAmps,
            TOTALPUMPVOLTS = (int)EngrLogger.ColumnNums.totalPumpVolts,
            TOTALPUMPuCoulombs = (int)EngrLogger.ColumnNums.totalPumpMicroCoulombs,
            TOTALPUMPmJ = (int)EngrLogger.ColumnNums.totalPumpMilliJoules
        }
    }
}
