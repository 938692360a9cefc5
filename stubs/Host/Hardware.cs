// Stands in for the NETMF host: Microsoft.SPOT.Hardware (Utility, Cpu.Pin, Port, OutputPort, InputPort, I2CDevice, SPI).
using System;
using System.Diagnostics;
using StandIns;

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        private static readonly Stopwatch sinceStart = Stopwatch.StartNew();

        // Time since the program started.
        public static TimeSpan GetMachineTime()
        {
            return sinceStart.Elapsed;
        }

        // The host clock is not set from here.
        public static void SetLocalTime(DateTime dt)
        {
        }
    }

    public static class Cpu
    {
        public enum Pin
        {
            GPIO_Pin7 = 7,
        }
    }

    public class Port : IDisposable
    {
        public enum ResistorMode
        {
            Disabled = 0,
        }

        protected readonly int pin;

        protected Port(Cpu.Pin pin)
        {
            this.pin = (int)pin;
        }

        public void Dispose()
        {
        }
    }

    // Drives a pin: the level goes to Devices and to the pin's attached device.
    public class OutputPort : Port
    {
        public OutputPort(Cpu.Pin pin, bool initialState) : base(pin)
        {
            Devices.Drive(this.pin, initialState);
        }

        public void Write(bool state)
        {
            Devices.Drive(pin, state);
        }
    }

    // Reads the pin level Devices holds (set by a device stand-in or a test).
    public class InputPort : Port
    {
        public InputPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistor) : base(pin)
        {
        }

        public bool Read()
        {
            return Devices.GetPin(pin);
        }
    }

    // The I2C bus: transactions go to the slave attached at Config.Address.
    public class I2CDevice
    {
        public class Configuration
        {
            public readonly ushort Address;

            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;

            protected I2CTransaction(byte[] buffer)
            {
                Buffer = buffer;
            }
        }

        public sealed class I2CReadTransaction : I2CTransaction
        {
            internal I2CReadTransaction(byte[] buffer) : base(buffer) { }
        }

        public sealed class I2CWriteTransaction : I2CTransaction
        {
            internal I2CWriteTransaction(byte[] buffer) : base(buffer) { }
        }

        public Configuration Config;

        public I2CDevice(Configuration config)
        {
            Config = config;
        }

        public static I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            return new I2CReadTransaction(buffer);
        }

        public static I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            return new I2CWriteTransaction(buffer);
        }

        // Returns the number of bytes transferred; 0 when no device answers at the address.
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            lock (this)
            {
                I2CSlave slave = Devices.GetI2C(Config.Address);
                if (slave == null) return 0;
                int count = 0;
                foreach (I2CTransaction x in xActions)
                {
                    if (x is I2CWriteTransaction) slave.Write((byte[])x.Buffer.Clone());
                    else slave.Read(x.Buffer);
                    count += x.Buffer.Length;
                }
                return count;
            }
        }
    }

    // No SPI device stand-in is attached: the data line reads low.
    public class SPI
    {
        public enum SPI_module
        {
            SPI2 = 1,
        }

        public class Configuration
        {
            public Configuration(Cpu.Pin ChipSelect_Port, bool ChipSelect_ActiveState, uint ChipSelect_SetupTime,
                uint ChipSelect_HoldTime, bool Clock_IdleState, bool Clock_Edge, uint Clock_RateKHz, SPI_module SPI_mod)
            {
            }
        }

        public SPI(Configuration config)
        {
        }

        public void WriteRead(ushort[] writeBuffer, ushort[] readBuffer)
        {
            Array.Clear(readBuffer, 0, readBuffer.Length);
        }
    }
}
