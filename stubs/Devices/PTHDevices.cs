// Stands in for the can's LPS331 pressure sensor (I2C 0x5D) and SHT21 humidity sensor (I2C 0x40): registers and
// commands as the PTH driver uses them, with values from FloatModel's can pressure, temperature and humidity.
using System;

namespace StandIns
{
    [StandIn(0x5D)]
    public class LPS331Device : I2CSlave
    {
        readonly byte[] registers = new byte[256];
        int pointer;

        // first byte: register address; more bytes are written from there. A one-shot (0x21 bit 0) while active
        // (0x20 bit 7) samples into the pressure (0x28-0x2A, 1/4096 mbar) and temperature (0x2B-0x2C) registers.
        public override void Write(byte[] data)
        {
            if (data.Length == 0) return;
            pointer = data[0];
            for (int i = 1; i < data.Length; i++) registers[(pointer + i - 1) & 0xFF] = data[i];
            if (pointer == 0x21 && data.Length > 1 && (registers[0x21] & 1) != 0 && (registers[0x20] & 0x80) != 0)
            {
                int p = (int)Math.Round(FloatModel.CanPressureMbar * 4096);
                short t = (short)Math.Round((FloatModel.CanTemperatureC - 42.5) * 480);
                registers[0x28] = (byte)p;
                registers[0x29] = (byte)(p >> 8);
                registers[0x2A] = (byte)(p >> 16);
                registers[0x2B] = (byte)t;
                registers[0x2C] = (byte)(t >> 8);
                registers[0x21] &= 0xFE;
            }
        }

        public override void Read(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++) buffer[i] = registers[(pointer + i) & 0xFF];
        }
    }

    [StandIn(0x40)]
    public class SHT21Device : I2CSlave
    {
        byte command;

        // 0xE5 relative humidity, 0xE3 temperature
        public override void Write(byte[] data)
        {
            if (data.Length > 0) command = data[0];
        }

        // 16-bit reading (status bits clear), then the checksum byte (not computed: the driver does not read it)
        public override void Read(byte[] buffer)
        {
            double s = 0;
            if (command == 0xE5) s = (FloatModel.CanHumidity + 6) * 65536 / 125;
            else if (command == 0xE3) s = (FloatModel.CanTemperatureC + 46.85) * 65536 / 175.72;
            int code = (int)Math.Round(s) & 0xFFFC;
            buffer[0] = (byte)(code >> 8);
            if (buffer.Length > 1) buffer[1] = (byte)code;
            if (buffer.Length > 2) buffer[2] = 0;
        }
    }
}
