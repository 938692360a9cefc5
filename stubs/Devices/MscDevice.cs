// Stands in for the MSC (the ISUS nitrate and DURA pH sensor controller) on COM7: answers each "$name[,arg]"
// command with "$name[,arg],result"; pH and NO3 follow the float model's pressure, configurations report what it was set to.
using System;
using System.Globalization;
using System.Text;

namespace StandIns
{
    [StandIn("COM7")]
    public class MscDevice : SerialDevice
    {
        private readonly StringBuilder line = new StringBuilder();
        private string baud = "9600";
        private int phSamples, no3Samples;
        private bool running = true;

        protected internal override void Received(byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                char c = (char)data[i];
                if (c == '\n' || c == '\r')
                {
                    if (line.Length > 0) Answer(line.ToString());
                    line.Clear();
                }
                else line.Append(c);
            }
        }

        private void Answer(string cmd)
        {
            string[] f = cmd.Split(',');
            double p = Math.Max(0.0, FloatModel.PressureDbar);
            switch (f[0])
            {
                case "$stop":
                    running = false;
                    Send(cmd + ",ok\r\n");
                    break;
                case "$baud":
                    // Only the rate shown by $cfg changes. This stub keeps talking at the port's
                    // current speed after its ok, while a controller that takes a baud command
                    // goes on at the new rate.
                    baud = f.Length > 1 ? f[1] : baud;
                    Send(cmd + ",ok\r\n");
                    break;
                case "$cfg":
                    string who = f.Length > 1 ? f[1].ToUpperInvariant() : "";
                    int n = who == "ISUS" ? no3Samples : phSamples;
                    string[] lines = {
                        who + ",baud," + baud,
                        who + ",running," + (running ? "yes" : "no"),
                        who + ",samples," + n,
                        who + ",clock," + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") };
                    foreach (string l in lines) Send(l + "\r\n");
                    Send(cmd + "," + lines.Length + "\r\n");
                    break;
                case "$ph":
                    phSamples++;
                    Send(cmd + "," + (8.1 - 0.0006 * p).ToString("f4", CultureInfo.InvariantCulture) + "\r\n");
                    break;
                case "$no3":
                    no3Samples++;
                    Send(cmd + "," + (1.0 + 30.0 * (1.0 - Math.Exp(-p / 300.0))).ToString("f2", CultureInfo.InvariantCulture) + "\r\n");
                    break;
                default:
                    Send(cmd + ",error\r\n");
                    break;
            }
        }
    }
}
