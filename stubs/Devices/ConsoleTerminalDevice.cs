// Stands in for the Bluetooth console on COM2 as this terminal: what the firmware writes to the port goes to
// standard output; lines typed on standard input go to the port. Standard input is read (on a background thread)
// only once this device is the one attached to the port and the firmware has written to it.
using System;
using System.Text;
using System.Threading;

namespace StandIns
{
    [StandIn("COM2")]
    public class ConsoleTerminalDevice : SerialDevice
    {
        Thread reader;

        protected internal override void Received(byte[] data, int offset, int count)
        {
            StringBuilder sb = new StringBuilder(count);
            for (int i = offset; i < offset + count; i++)
                if (data[i] != 0) sb.Append((char)data[i]);
            Console.Out.Write(sb.ToString());
            Console.Out.Flush();
            lock (this)
            {
                if (reader != null || Devices.GetSerial(PortName) != this) return;
                reader = new Thread(ReadStandardInput) { IsBackground = true, Name = "console stdin" };
                reader.Start();
            }
        }

        void ReadStandardInput()
        {
            string typed;
            while ((typed = Console.In.ReadLine()) != null)
                if (Devices.GetSerial(PortName) == this) Send(typed + "\r\n");
        }
    }
}
