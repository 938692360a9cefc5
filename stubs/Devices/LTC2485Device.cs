// Stands in for the LTC2485 ADC at I2C 0x26 reading the bellows string pot: reports FloatModel's inner bellows
// % full as the 32-bit conversion the ADC2485 driver reads (string pot 157 mm = empty, 85 mm = full, 0.1-4.9 V over 250.1 mm).
using System;

namespace StandIns
{
    /// <summary>
    /// Write ignores the configuration byte, which on the LTC2485 can select its internal
    /// temperature sensor.
    /// </summary>
    [StandIn(0x26)]
    public class LTC2485Device : I2CSlave
    {
        // the conversion configuration byte
        public override void Write(byte[] data)
        {
        }

        public override void Read(byte[] buffer)
        {
            double mm = 157.0 - FloatModel.BellowsPercent * (157.0 - 85.0) / 100.0;
            double volts = 0.1 + mm * 4.8 / 250.1;
            uint code = (uint)(int)Math.Round((volts - 2.5) * 0x80000000 / 5.0) ^ 0x80000000;
            for (int i = 0; i < buffer.Length && i < 4; i++)
                buffer[i] = (byte)(code >> (24 - 8 * i));
        }
    }
}
