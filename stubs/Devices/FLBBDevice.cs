// Stands in for the WET Labs ECO FLBB (chlorophyll fluorescence and backscatter) on COM5: answers $pkt, $ave, $run and the !!!!! stop.
using System;
using System.Globalization;
using System.Text;

namespace StandIns
{
    [StandIn("COM5")]
    public class FLBBDevice : SerialDevice
    {
        readonly StringBuilder line = new StringBuilder();
        int pkt = 1, ave = 1;

        protected internal override void Received(byte[] data, int offset, int count)
        {
            lock (this)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    char c = (char)data[i];
                    if (c == '!') line.Clear();     // stop: drops a half-typed command
                    else if (c == '\r' || c == '\n') { Command(line.ToString().Trim()); line.Clear(); }
                    else line.Append(c);
                }
            }
        }

        void Command(string cmd)
        {
            string[] words = cmd.Split(' ');
            int n;
            bool hasNumber = words.Length > 1 && int.TryParse(words[1], out n);
            switch (words[0])
            {
                case "$pkt": if (hasNumber) pkt = int.Parse(words[1]); Send("Pkt " + pkt + "\r\n"); break;
                case "$ave": if (hasNumber) ave = int.Parse(words[1]); Send("Ave " + ave + "\r\n"); break;
                case "$run":
                    for (int i = 0; i < pkt; i++) Send(Sample());
                    break;
            }
        }

        // counts from the pressure: a chlorophyll maximum near 20 dbar, backscatter falling with depth
        string Sample()
        {
            double p = FloatModel.PressureDbar;
            DateTime now = DateTime.Now;
            int chl = 50 + (int)(400 * Math.Exp(-(p - 20) * (p - 20) / 200)) + now.Second % 3;
            int bb = 60 + (int)(100 * Math.Exp(-p / 30)) + now.Second % 2;
            int therm = 540 + (int)(10 * (20.0 - 0.05 * p));
            return now.ToString("MM/dd/yy\tHH:mm:ss", CultureInfo.InvariantCulture) + "\t695\t" + chl + "\t700\t" + bb + "\t" + therm + "\r\n";
        }
    }
}
