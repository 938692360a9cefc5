// Stands in for the Sea-Bird SBE 41CP CTD on COM1: answers the commands the SBE41 driver sends, from FloatModel's pressure.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace StandIns
{
    [StandIn("COM1")]
    public class SBE41Device : SerialDevice
    {
        readonly StringBuilder line = new StringBuilder();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly List<double> samples = new List<double>();     // pressures sampled during the profile
        readonly List<double[]> bins = new List<double[]>();    // pressure sum, count
        Timer profileTimer;

        protected internal override void Received(byte[] data, int offset, int count)
        {
            lock (this)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    char c = (char)data[i];
                    if (c == '\r') { Command(line.ToString().Trim()); line.Clear(); }
                    else if (c != '\n') line.Append(c);
                }
            }
        }

        static string F(double v, string format, int width)
        {
            return v.ToString(format, CultureInfo.InvariantCulture).PadLeft(width);
        }

        // a plain water column: temperature falls and salinity rises with pressure
        static double Temperature(double p) { return 20.0 - 0.05 * p; }
        static double Salinity(double p) { return 33.0 + 0.01 * p; }

        static string Pts(double p)
        {
            return F(p, "0.00", 8) + "," + F(Temperature(p), "0.0000", 8) + "," + F(Salinity(p), "0.0000", 8) + "\r\n";
        }

        string Setting(string name, string defaultValue)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : defaultValue;
        }

        double BinSize(double p)
        {
            if (p <= double.Parse(Setting("top_bin_max", "10"), CultureInfo.InvariantCulture))
                return double.Parse(Setting("top_bin_size", "2"), CultureInfo.InvariantCulture);
            if (p <= double.Parse(Setting("middle_bin_max", "20"), CultureInfo.InvariantCulture))
                return double.Parse(Setting("middle_bin_size", "2"), CultureInfo.InvariantCulture);
            return double.Parse(Setting("bottom_bin_size", "2"), CultureInfo.InvariantCulture);
        }

        void Command(string cmd)
        {
            double p = FloatModel.PressureDbar;
            if (cmd.Length == 0) { Send("S>\r\n"); return; }
            int eq = cmd.IndexOf('=');
            if (eq > 0) { settings[cmd.Substring(0, eq)] = cmd.Substring(eq + 1); return; }
            Send(cmd + "\r\n");     // the CTD echoes what it is sent
            if (cmd.StartsWith("startprofile"))
            {
                samples.Clear();
                string delay = cmd.Substring("startprofile".Length);
                Send("profile started, pump delay = " + (delay.Length > 0 ? delay : "0") + " seconds\r\n");
                if (profileTimer == null) profileTimer = new Timer(ProfileSample);
                profileTimer.Change(1000, 1000);
                return;
            }
            switch (cmd)
            {
                case "fp":
                    Send(F(p, "0.00", 8) + "\r\n");
                    break;
                case "pts":
                    Send(Pts(p));
                    break;
                case "ds":
                    Send("SBE 41CP stand-in, " + samples.Count + " samples in the last profile\r\n");
                    // The cutoff is only reported. This stub samples until stopprofile arrives,
                    // while an SBE 41CP ends the profile by itself once pressure rises above the
                    // cutoff.
                    Send("stop profile when pressure is less than = " + Setting("pcutoff", "0") + " decibars\r\n");
                    Send("real-time output is " + (Setting("outputpts", "n") == "y" ? "PTS" : "P") + "\r\n");
                    Send("wait " + Setting("tswait", "0") + " seconds between samples\r\n");
                    break;
                case "dc":
                    Send("SBE 41CP stand-in calibration coefficients:\r\n");
                    // POFFSET is only echoed. Here fp, pts and the profile samples give the model
                    // pressure without it, while the CTD adds its pressure offset to every
                    // pressure it reports.
                    Send("    POFFSET = " + Setting("poffset", "0") + "\r\n");
                    break;
                case "stopprofile":
                    if (profileTimer != null) profileTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    Send("profile stopped\r\n");
                    break;
                case "binaverage":
                    bins.Clear();
                    SortedDictionary<double, double[]> byBin = new SortedDictionary<double, double[]>();
                    foreach (double s in samples)
                    {
                        double size = BinSize(s);
                        double key = Math.Floor(s / size) * size + size / 2;
                        if (!byBin.ContainsKey(key)) byBin[key] = new double[2];
                        byBin[key][0] += s;
                        byBin[key][1]++;
                    }
                    bins.AddRange(byBin.Values);
                    Send("done, nbins = " + bins.Count + "\r\n");
                    break;
                case "da":
                    foreach (double[] b in bins)
                    {
                        double bp = b[0] / b[1];
                        Send(F(bp, "0.00", 8) + "," + F(Temperature(bp), "0.0000", 8) + "," + F(Salinity(bp), "0.0000", 8)
                            + (Setting("includenbin", "n") == "y" ? "," + F(b[1], "0", 4) : "") + "\r\n");
                    }
                    Send("upload complete\r\n");
                    break;
                case "dah":
                    foreach (double[] b in bins)
                    {
                        double bp = b[0] / b[1];
                        Send(((int)Math.Round((bp + 10) * 10)).ToString("X4") + ((int)Math.Round((Temperature(bp) + 5) * 1000)).ToString("X4")
                            + ((int)Math.Round((Salinity(bp) + 1) * 1000)).ToString("X4") + ((int)b[1]).ToString("X2") + "\r\n");
                    }
                    Send("upload complete\r\n");
                    break;
                case "qs":
                case "qsr":
                    break;      // the CTD goes to sleep
                default:
                    Send("? cmd\r\n");
                    break;
            }
        }

        // during a profile the CTD samples once a second and sends each sample
        void ProfileSample(object state)
        {
            lock (this)
            {
                double p = FloatModel.PressureDbar;
                samples.Add(p);
                Send(Pts(p));
            }
        }
    }
}
