// Stands in for the LTC2946 energy monitors at I2C 0x6F (hotel) and 0x6E (pump): the VIN (0x1E) and
// DELTA_SENSE (0x14) registers the driver reads, from FloatModel's bus voltage and loads (the pump's from its jog velocity).
using System;

namespace StandIns
{
    public abstract class LTC2946Device : I2CSlave
    {
        byte register;

        protected abstract double Amps { get; }

        public override void Write(byte[] data)
        {
            if (data.Length > 0) register = data[0];
        }

        // 12-bit values, left-justified in two bytes
        public override void Read(byte[] buffer)
        {
            int code = 0;
            if (register == 0x1E) code = (int)Math.Round(FloatModel.BusVolts / 0.025);     // 25 mV per count
            else if (register == 0x14) code = (int)Math.Round(Amps * 0.040 / 25e-6);     // 25 uV per count across 40 mOhm
            code = Math.Min(code, 4095);
            buffer[0] = (byte)(code >> 4);
            if (buffer.Length > 1) buffer[1] = (byte)((code & 0xF) << 4);
        }
    }

    [StandIn(0x6F)]
    public class HotelMonitorDevice : LTC2946Device
    {
        protected override double Amps { get { return FloatModel.HotelAmps; } }
    }

    [StandIn(0x6E)]
    public class PumpMonitorDevice : LTC2946Device
    {
        protected override double Amps { get { return FloatModel.PumpAmps; } }
    }
}
