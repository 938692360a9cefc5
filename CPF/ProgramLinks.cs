using Microsoft.SPOT.Hardware;
using SWModules;
using HWModules;
using SensorModules;

namespace CPF
{
    // The older drivers name these values on Program; each reads its one home.
    public partial class Program
    {
        /// <summary>
        /// Each getter reads its source again on every access, so these names follow a replaced
        /// singleton or a changed SV value.
        /// </summary>
        public static MessageQueue sQueue { get { return MessageQueue.Instance; } }
        public static CPFStates CurrentState { get { return SV.CurrentState; } }
        public static I2CDevice g400I2C { get { return MotherBoard.Instance.I2CBus; } }
        public static BTConsole btConsole { get { return BTConsole.Instance; } }
        public static SBE41CTD.LPFResults lpfResults { get { return CTD1.Instance.lpfResults; } }
        public static double bellowsPosition { get { return SV.BellowsPosition; } }

        // power flags of the drivers
        public static bool BT_PWR_STAT, ELMO_PWR_STAT, FLBB_PWR_STAT, GPS_PWR_STAT, ISU_PWR_STAT, OPT_PWR_STAT, SED_PWR_STAT;
    }
}
