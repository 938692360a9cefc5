// The LHE board on the shared I2C bus (0x30): pump power switch, pump power fault flag and battery bank health.
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public class LheBoard
    {
        static LheBoard instance;
        public static LheBoard Instance
        {
            get
            {
                if (instance == null)
                    instance = new LheBoard();
                return instance;
            }
        }

        /// <summary>
        /// Address 0x30 at 400 kHz. It is set on the shared bus before every transaction.
        /// </summary>
        static I2CDevice.Configuration configLhe = new I2CDevice.Configuration(0x30, 400);
        const byte PUMP_POWER_REG = 0x01;       // write 1 = on, 0 = off
        const byte PUMP_STATUS_REG = 0x02;      // 1 = pump power not faulted
        const byte BATTERY_HEALTH_REG = 0x03;   // two bytes, one bit per healthy battery string

        // battery bank health as read by the last UpdateBatteryBank
        public int BatteryHealth { get; private set; }

        /// <summary>
        /// Returns the raw register byte: 1 when pump power is not faulted.
        /// </summary>
        public int isPumpPowerNotFaulted
        {
            get
            {
                byte[] status = new byte[1];
                read(PUMP_STATUS_REG, status);
                return status[0];
            }
        }

        public void EnablePumpPower(bool on)
        {
            I2CDevice bus = MotherBoard.Instance.I2CBus;
            bus.Config = configLhe;
            bus.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(new byte[] { PUMP_POWER_REG, (byte)(on ? 1 : 0) }) }, 1000);
        }

        public void UpdateBatteryBank()
        {
            byte[] health = new byte[2];
            read(BATTERY_HEALTH_REG, health);
            // The first byte read is the high byte. E.g. 0x01, 0x03 gives 259, with bits 0, 1 and
            // 8 set.
            BatteryHealth = health[0] << 8 | health[1];
        }

        static void read(byte register, byte[] buffer)
        {
            I2CDevice bus = MotherBoard.Instance.I2CBus;
            bus.Config = configLhe;
            // Writes the register index, then reads buffer.Length bytes, with a 1000 ms timeout.
            bus.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(new byte[] { register }), I2CDevice.CreateReadTransaction(buffer) }, 1000);
        }
    }
}
