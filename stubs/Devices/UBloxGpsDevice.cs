// Stands in for the u-blox GPS on the I2C bus at 0x42: answers $PUBX,00 (position) and $PUBX,04 (time) from the
// host clock (UTC) and the settings CPF_POSITION (e.g. "4430.1234N,12405.5678W") and CPF_GPS_SATS (default 8).
// Register 0xFD/0xFE holds the number of bytes waiting, register 0xFF the byte stream.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StandIns
{
    [StandIn(0x42)]
    public class UBloxGpsDevice : I2CSlave
    {
        readonly Queue<byte> output = new Queue<byte>();
        readonly StringBuilder command = new StringBuilder();
        byte register = 0xFF;

        public override void Write(byte[] data)
        {
            lock (this)
            {
                if (data.Length == 0) return;
                if (data[0] >= 0xFD) { register = data[0]; return; }
                foreach (byte b in data)
                {
                    if (b == '\n') { Answer(command.ToString()); command.Clear(); }
                    else if (b != '\r') command.Append((char)b);
                }
            }
        }

        public override void Read(byte[] buffer)
        {
            lock (this)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (register == 0xFD) buffer[i] = (byte)(output.Count >> 8);
                    else if (register == 0xFE) buffer[i] = (byte)output.Count;
                    else buffer[i] = output.Count > 0 ? output.Dequeue() : (byte)0xFF;
                    if (register < 0xFF) register++;
                }
            }
        }

        void Answer(string cmd)
        {
            DateTime now = DateTime.UtcNow;
            string time = now.ToString("HHmmss.ff", CultureInfo.InvariantCulture);
            string body = null;
            if (cmd.StartsWith("$PUBX,00"))
            {
                string[] pos = Settings.Get("CPF_POSITION", "4430.1234N,12405.5678W").Split(',');
                string lat = pos[0].Substring(0, pos[0].Length - 1), ns = pos[0].Substring(pos[0].Length - 1);
                string lon = pos[1].Substring(0, pos[1].Length - 1), ew = pos[1].Substring(pos[1].Length - 1);
                int sats = int.Parse(Settings.Get("CPF_GPS_SATS", "8"), CultureInfo.InvariantCulture);
                body = "PUBX,00," + time + "," + lat + "," + ns + "," + lon + "," + ew + ",0.0," + (sats >= 4 ? "G3" : "NF")
                    + ",5.0,5.0,0.000,0.00,0.000,,1.00,1.50,1.20," + sats + ",0,0";
            }
            else if (cmd.StartsWith("$PUBX,04"))
            {
                int tow = (int)(now - now.Date).TotalSeconds + (int)now.DayOfWeek * 86400;
                int week = (int)((now - new DateTime(1980, 1, 6)).TotalDays / 7);
                body = "PUBX,04," + time + "," + now.ToString("ddMMyy", CultureInfo.InvariantCulture) + "," + tow + ".00," + week + ",18,0,0.000,21";
            }
            if (body == null) return;
            byte sum = 0;
            foreach (char c in body) sum ^= (byte)c;
            foreach (byte b in Encoding.ASCII.GetBytes("$" + body + "*" + sum.ToString("X2") + "\r\n")) output.Enqueue(b);
        }
    }
}
