// Stands in for the Aanderaa 4330 oxygen optode on COM6: answers Do Sample with a measurement line, keeps its Set Enable ... settings.
using System;
using System.Globalization;
using System.Text;

namespace StandIns
{
    [StandIn("COM6")]
    public class OptodeDevice : SerialDevice
    {
        readonly StringBuilder line = new StringBuilder();
        bool text = true, airSaturation = true;

        protected internal override void Received(byte[] data, int offset, int count)
        {
            lock (this)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    char c = (char)data[i];
                    if (c == '\r' || c == '\n') { Command(line.ToString().Trim()); line.Clear(); }
                    else line.Append(c);
                }
            }
        }

        void Command(string cmd)
        {
            if (cmd.StartsWith("Set Enable Text(")) text = cmd.Contains("(yes)");
            else if (cmd.StartsWith("Set Enable AirSaturation(")) airSaturation = cmd.Contains("(yes)");
            else if (cmd == "Do Sample") Send(Sample());
        }

        static string V(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }

        // oxygen falls and phase rises with pressure
        string Sample()
        {
            double p = FloatModel.PressureDbar;
            double temperature = 20.0 - 0.05 * p;
            double calPhase = 30.0 + 0.02 * p;
            StringBuilder sb = new StringBuilder(text ? "MEASUREMENT,4330,1,O2Concentration[uM]," : "4330,1,");
            // This stub sets oxygen and air saturation straight from pressure, apart from the
            // phases beside them. The 4330 itself computes oxygen from CalPhase and temperature
            // through its foil calibration, so here the phases and the oxygen values need not
            // agree.
            sb.Append(V(280.0 - 0.5 * p));
            if (airSaturation) sb.Append(text ? ",AirSaturation[%]," : ",").Append(V(100.0 - 0.2 * p));
            sb.Append(text ? ",Temperature[Deg.C]," : ",").Append(V(temperature));
            sb.Append(text ? ",CalPhase[Deg]," : ",").Append(V(calPhase));
            sb.Append(text ? ",TCPhase[Deg]," : ",").Append(V(calPhase + 0.1 * temperature));
            sb.Append(text ? ",C1RPh[Deg]," : ",").Append(V(calPhase + 6.0));
            sb.Append(text ? ",C2RPh[Deg]," : ",").Append(V(6.0 + 0.01 * p));
            sb.Append(text ? ",C1Amp[mV]," : ",").Append(V(700.0 - p));
            sb.Append(text ? ",C2Amp[mV]," : ",").Append(V(650.0 - p));
            sb.Append(text ? ",RawTemp[mV]," : ",").Append(V(200.0 + 10.0 * temperature));
            return sb.Append("\r\n").ToString();
        }
    }
}
