// Stands in for the Elmo pump motor controller on COM4: takes the ';'-ended commands the Elmo driver writes
// (MO motor on/off, JV jog velocity, BG begin, ST stop, UM mode, AC/DC acceleration), echoes each one
// and runs FloatModel's pump at the jog velocity from BG until ST, JV=0 with BG, or MO=0.
using System.Globalization;
using System.Text;

namespace StandIns
{
    [StandIn("COM4")]
    public class ElmoDevice : SerialDevice
    {
        readonly StringBuilder command = new StringBuilder();
        bool motorOn;
        int jogVelocity;

        protected internal override void Received(byte[] data, int offset, int count)
        {
            lock (this)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    char c = (char)data[i];
                    if (c != ';') { command.Append(c); continue; }
                    Command(command.ToString().Trim());
                    command.Clear();
                }
            }
        }

        void Command(string cmd)
        {
            Send(cmd + ";");
            if (cmd == "MO=1") motorOn = true;
            else if (cmd == "MO=0") { motorOn = false; FloatModel.JogVelocity = 0; }
            else if (cmd.StartsWith("JV=")) jogVelocity = int.Parse(cmd.Substring(3), CultureInfo.InvariantCulture);
            else if (cmd == "BG") FloatModel.JogVelocity = motorOn ? jogVelocity : 0;
            else if (cmd == "ST") FloatModel.JogVelocity = 0;
        }
    }
}
