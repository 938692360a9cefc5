// Stands in for the sediment trap behind its SC16IS752 I2C-UART bridge (I2C address 0x31): the bridge registers
// SedTrap and I2CUartBridge use (THR/RHR at 0, FIFO level at 7, LCR at 3) and the trap's commands:
// S and A move to the next position and answer "(n)", H homes and answers "!", a bare CR gives the prompt.
using System.Collections.Generic;
using System.Text;

namespace StandIns
{
    [StandIn(0x31)]
    public class SedTrapBridgeDevice : I2CSlave
    {
        readonly Queue<byte> rxFifo = new Queue<byte>();     // trap -> firmware
        readonly StringBuilder line = new StringBuilder();
        byte register;
        byte lcr;
        public int Position { get; private set; }

        public override void Write(byte[] data)
        {
            lock (this)
            {
                if (data.Length == 0) return;
                register = (byte)((data[0] >> 3) & 0x0f);
                if (data.Length < 2) return;
                if (register == 3) lcr = data[1];
                else if (register == 0 && (lcr & 0x80) == 0 && lcr != 0xBF) Trap((char)data[1]);
            }
        }

        public override void Read(byte[] buffer)
        {
            lock (this)
            {
                byte value = 0;
                if (register == 7) value = (byte)System.Math.Min(rxFifo.Count, 64);
                else if (register == 0 && rxFifo.Count > 0) value = rxFifo.Dequeue();
                else if (register == 2) value = 0x01;     // ISR: no interrupt pending
                for (int i = 0; i < buffer.Length; i++) buffer[i] = value;
            }
        }

        void Trap(char c)
        {
            if (c != '\r') { line.Append(c); return; }
            string cmd = line.ToString().Trim().ToUpperInvariant();
            line.Clear();
            string reply;
            if (cmd == "S" || cmd == "A") reply = "Moved to position (" + (++Position) + ")";
            else if (cmd == "H") { Position = 0; reply = "Home!"; }
            else if (cmd.Length == 0) reply = "ST>";
            else reply = "?";
            foreach (byte b in Encoding.ASCII.GetBytes(reply + "\r\n")) rxFifo.Enqueue(b);
        }
    }
}
