// Stands in for the NETMF host: System.IO.Ports as NETMF has it. Bytes written go to the device
// attached by port name; bytes the device sends are buffered and raise DataReceived on a pool thread.
using System;
using System.Collections.Generic;
using System.Threading;
using StandIns;

namespace System.IO.Ports
{
    public enum Parity
    {
        None = 0,
    }

    public enum StopBits
    {
        One = 1,
    }

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialErrorReceivedEventArgs : EventArgs
    {
    }

    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);
    public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);

    public class SerialPort
    {
        private readonly List<byte> inBuffer = new List<byte>();
        private readonly object eventLock = new object();

        public readonly string PortName;
        public int ReadTimeout = -1;
        public int WriteTimeout = -1;
        public bool IsOpen { get; private set; }

        public event SerialDataReceivedEventHandler DataReceived;
        public event SerialErrorReceivedEventHandler ErrorReceived;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = portName;
            Devices.Register(this);
        }

        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public int BytesToRead
        {
            get { lock (inBuffer) return inBuffer.Count; }
        }

        // Returns what is buffered; with nothing there it waits up to ReadTimeout (if set) for bytes.
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (inBuffer)
            {
                if (count > 0 && inBuffer.Count == 0 && ReadTimeout > 0) Monitor.Wait(inBuffer, ReadTimeout);
                int n = Math.Min(count, inBuffer.Count);
                inBuffer.CopyTo(0, buffer, offset, n);
                inBuffer.RemoveRange(0, n);
                return n;
            }
        }

        // Bytes go to the attached device; with none attached (or the port closed) they are taken and dropped.
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) return;
            SerialDevice device = Devices.GetSerial(PortName);
            if (device != null) device.Received(buffer, offset, count);
        }

        public void WriteByte(byte value)
        {
            Write(new byte[] { value }, 0, 1);
        }

        public void DiscardInBuffer()
        {
            lock (inBuffer) inBuffer.Clear();
        }

        // Writes reach the device at once: nothing waits in an output buffer.
        public void DiscardOutBuffer()
        {
        }

        public void Flush()
        {
        }

        // Bytes from the device: buffered while the port is open, then DataReceived is raised on a pool thread
        // (one handler run at a time per port, as NETMF's event thread does).
        internal void Deliver(byte[] data)
        {
            if (!IsOpen) return;
            lock (inBuffer)
            {
                inBuffer.AddRange(data);
                Monitor.PulseAll(inBuffer);
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                lock (eventLock)
                {
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null) handler(this, new SerialDataReceivedEventArgs());
                }
            });
        }
    }
}
