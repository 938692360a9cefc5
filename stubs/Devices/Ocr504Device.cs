// Stands in for the Satlantic OCR-504 radiometer on COM8, polled: "$sample,n" is answered with four irradiance
// channels that fall off with the float model's pressure; other commands are acknowledged.
using System;
using System.Globalization;
using System.Text;

namespace StandIns
{
    [StandIn("COM8")]
    public class Ocr504Device : SerialDevice
    {
        private static readonly double[] surface = { 120.0, 150.0, 160.0, 140.0 };   // uW/cm^2/nm at 0 dbar
        private static readonly double[] kd = { 0.12, 0.05, 0.03, 0.08 };          // attenuation per metre
        private readonly StringBuilder line = new StringBuilder();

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
            if (!cmd.StartsWith("$sample,"))
            {
                Send(cmd + ",ok\r\n");
                return;
            }
            double depth = Math.Max(0.0, FloatModel.PressureDbar);
            StringBuilder reply = new StringBuilder(cmd);
            for (int ch = 0; ch < surface.Length; ch++)
                reply.Append(',').Append((surface[ch] * Math.Exp(-kd[ch] * depth)).ToString("f4", CultureInfo.InvariantCulture));
            Send(reply.Append("\r\n").ToString());
        }
    }
}
