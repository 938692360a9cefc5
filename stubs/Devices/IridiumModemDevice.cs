// Stands in for the NAL Research A3LA-R Iridium modem on COM3: answers the AT commands the IModem driver sends
// (echo, OK, READY, +CSQ, +CREG, +SBDIX with its status fields, +SBDRT with a queued MT message).
// Settings: CPF_IRIDIUM_CSQ (signal 0-5, default 5), CPF_IRIDIUM_MT (an MT message waiting at the gateway).
using System;
using System.Collections.Generic;
using System.Text;

namespace StandIns
{
    [StandIn("COM3")]
    public class IridiumModemDevice : SerialDevice
    {
        readonly StringBuilder line = new StringBuilder();
        readonly Queue<string> gatewayMT = new Queue<string>();    // MT messages waiting at the gateway
        bool takingText;            // after READY: the next bytes are the MO message
        string moBuffer = "";
        string mtBuffer = "";
        int momsn, mtmsn;

        public int SignalQuality = int.Parse(Settings.Get("CPF_IRIDIUM_CSQ", "5"));
        public string LastMOMessage { get; private set; }     // the last MO message sent by SBDIX

        public IridiumModemDevice()
        {
            string mt = Settings.Get("CPF_IRIDIUM_MT", "");
            if (mt.Length > 0) gatewayMT.Enqueue(mt);
        }

        // An MT message for the float, delivered at its next SBDIX
        public void QueueMT(string text)
        {
            lock (this) gatewayMT.Enqueue(text);
        }

        protected internal override void Received(byte[] data, int offset, int count)
        {
            lock (this)
            {
                if (takingText)
                {
                    // the message ends at a CR or with the write that carried it
                    string text = Encoding.UTF8.GetString(data, offset, count);
                    int cr = text.IndexOf('\r');
                    moBuffer = cr >= 0 ? text.Substring(0, cr) : text;
                    takingText = false;
                    Send("\r\n0\r\n\r\nOK\r\n");
                    return;
                }
                for (int i = offset; i < offset + count; i++)
                {
                    char c = (char)data[i];
                    if (c == '\r') { Command(line.ToString()); line.Clear(); }
                    else if (c != '\n') line.Append(c);
                }
            }
        }

        void Command(string cmd)
        {
            if (!cmd.StartsWith("AT", StringComparison.OrdinalIgnoreCase)) return;   // a modem waits for AT
            Send(cmd + "\r");
            string at = cmd.Substring(2).ToUpperInvariant();
            if (at.Length == 0 || at.StartsWith("&"))
                Reply("OK");
            else if (at == "+CSQ")
                Reply("+CSQ:" + SignalQuality, "OK");
            else if (at == "+CREG?")
                Reply("+CREG:000," + (SignalQuality > 0 ? "001" : "002"), "OK");
            else if (at == "+GSN")
                Reply(Settings.Get("CPF_IRIDIUM_IMEI", "300234010000000"), "OK");
            else if (at == "+SBDC")
            {
                momsn = 0;
                Reply("0", "OK");
            }
            else if (at.StartsWith("+SBDD"))
            {
                if (at != "+SBDD1") moBuffer = "";
                if (at != "+SBDD0") mtBuffer = "";
                Reply("0", "OK");
            }
            else if (at == "+SBDWT")
            {
                takingText = true;
                Reply("READY");
            }
            else if (at == "+SBDIX")
                Sbdix();
            else if (at == "+SBDRT")
                Send("\r\n+SBDRT:\r" + mtBuffer + "\r\n\r\nOK\r\n");
            else
                Reply("ERROR");
        }

        // An SBD session: the MO message goes out when there is signal; a waiting MT message comes in.
        void Sbdix()
        {
            int moStatus, mtStatus, mtLength = 0;
            if (SignalQuality <= 0)
            {
                moStatus = 32;       // no network service
                mtStatus = 2;
            }
            else
            {
                moStatus = 0;
                if (moBuffer.Length > 0)
                {
                    momsn++;
                    LastMOMessage = moBuffer;
                }
                if (gatewayMT.Count > 0)
                {
                    mtBuffer = gatewayMT.Dequeue();
                    mtmsn++;
                    mtLength = mtBuffer.Length;
                    mtStatus = 1;
                }
                else mtStatus = 0;
            }
            Reply("+SBDIX: " + moStatus + ", " + momsn + ", " + mtStatus + ", " + (mtStatus == 1 ? mtmsn : 0) + ", " + mtLength + ", " + gatewayMT.Count, "OK");
        }

        void Reply(params string[] lines)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string l in lines) sb.Append("\r\n").Append(l).Append("\r\n");
            Send(sb.ToString());
        }
    }
}
