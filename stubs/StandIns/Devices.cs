// Stand-in device API: device stand-ins attach to the host stand-in's serial ports (by name),
// I2C bus (by address) and pins (by number). Not part of the float's code.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Text;

namespace StandIns
{
    // A device on a serial port: gets the bytes the firmware writes, sends bytes back to it.
    public abstract class SerialDevice
    {
        protected internal string PortName { get; internal set; }

        // Bytes the firmware wrote.
        protected internal abstract void Received(byte[] data, int offset, int count);

        // Bytes to the firmware: they appear in the port's input buffer and raise DataReceived.
        protected void Send(string text)
        {
            Send(Encoding.UTF8.GetBytes(text));
        }

        protected void Send(byte[] data)
        {
            Devices.Deliver(PortName, data);
        }
    }

    // A device on the I2C bus.
    public abstract class I2CSlave
    {
        // A write transaction's bytes.
        public abstract void Write(byte[] data);

        // Fill a read transaction's buffer.
        public abstract void Read(byte[] buffer);
    }

    // A device on an output pin: told each level the firmware drives.
    public abstract class PinDevice
    {
        protected internal abstract void Written(int pin, bool level);
    }

    // [StandIn("COM1")] on a SerialDevice, [StandIn(0x42)] on an I2CSlave: attached on first use.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class StandInAttribute : Attribute
    {
        public readonly string Port;
        public readonly int Address = -1;

        public StandInAttribute(string port) { Port = port; }
        public StandInAttribute(int address) { Address = address; }
    }

    // [StandInPin(101)] on a PinDevice: attached on first use.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class StandInPinAttribute : Attribute
    {
        public readonly int Pin;

        public StandInPinAttribute(int pin) { Pin = pin; }
    }

    public static class Devices
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, SerialDevice> serial = new Dictionary<string, SerialDevice>();
        private static readonly Dictionary<int, I2CSlave> i2c = new Dictionary<int, I2CSlave>();
        private static readonly Dictionary<int, PinDevice> pinDevices = new Dictionary<int, PinDevice>();
        private static readonly Dictionary<int, bool> pins = new Dictionary<int, bool>();
        private static readonly Dictionary<string, SerialPort> ports = new Dictionary<string, SerialPort>();
        private static bool standardDone;

        public static void Attach(string port, SerialDevice d)
        {
            lock (sync) { d.PortName = port; serial[port] = d; }
        }

        public static void Attach(ushort addr, I2CSlave d)
        {
            lock (sync) i2c[addr] = d;
        }

        public static void Attach(int pin, PinDevice d)
        {
            lock (sync) pinDevices[pin] = d;
        }

        // Sets a pin's level (an input the firmware reads); no device is told.
        public static void SetPin(int pin, bool level)
        {
            lock (sync) pins[pin] = level;
        }

        // A pin's level; false until something sets it.
        public static bool GetPin(int pin)
        {
            EnsureStandard();
            lock (sync) return pins.TryGetValue(pin, out bool level) && level;
        }

        // Makes one of each [StandIn]/[StandInPin] class in this assembly and attaches it where nothing is attached yet.
        public static void EnsureStandard()
        {
            lock (sync)
            {
                if (standardDone) return;
                standardDone = true;
                foreach (Type t in typeof(Devices).Assembly.GetTypes())
                {
                    object[] standIns = t.GetCustomAttributes(typeof(StandInAttribute), false);
                    object[] pinStandIns = t.GetCustomAttributes(typeof(StandInPinAttribute), false);
                    if (standIns.Length == 0 && pinStandIns.Length == 0) continue;
                    object device = Activator.CreateInstance(t);
                    foreach (StandInAttribute a in standIns)
                    {
                        if (a.Port != null) { if (!serial.ContainsKey(a.Port)) Attach(a.Port, (SerialDevice)device); }
                        else if (!i2c.ContainsKey(a.Address)) Attach((ushort)a.Address, (I2CSlave)device);
                    }
                    foreach (StandInPinAttribute a in pinStandIns)
                        if (!pinDevices.ContainsKey(a.Pin)) Attach(a.Pin, (PinDevice)device);
                }
            }
        }

        internal static SerialDevice GetSerial(string port)
        {
            EnsureStandard();
            lock (sync) return serial.TryGetValue(port, out SerialDevice d) ? d : null;
        }

        internal static I2CSlave GetI2C(int addr)
        {
            EnsureStandard();
            lock (sync) return i2c.TryGetValue(addr, out I2CSlave d) ? d : null;
        }

        // An output pin driven by the firmware: the level is kept and the pin's device is told.
        internal static void Drive(int pin, bool level)
        {
            EnsureStandard();
            PinDevice d;
            lock (sync) { pins[pin] = level; pinDevices.TryGetValue(pin, out d); }
            if (d != null) d.Written(pin, level);
        }

        // The firmware's port of that name (the latest one made).
        internal static void Register(SerialPort port)
        {
            lock (sync) ports[port.PortName] = port;
        }

        internal static void Deliver(string portName, byte[] data)
        {
            SerialPort port;
            lock (sync) ports.TryGetValue(portName, out port);
            if (port != null) port.Deliver((byte[])data.Clone());
        }
    }
}
