using System;
using System.Text;
using System.IO.Ports;

namespace CPF
{
    /// <summary>
    /// Factory mode on the Bluetooth console port: "$$$" entered within the start-up window
    /// enters it, "---" (the Bluetooth module's own command-mode exit) leaves it. While it is on,
    /// the engineering log lines (EngrLogger.SendConsoleLine) go to the port.
    /// </summary>
    public class FactoryConsole
    {
        private readonly ConsoleIOPort ioPort;
        /// <summary>
        /// Holds a partial line across calls until a CR or LF arrives.
        /// </summary>
        private readonly StringBuilder sbLine = new StringBuilder(256);
        private readonly byte[] readBytes = new byte[64];
        private bool enabled = false;

        public FactoryConsole(ConsoleIOPort ioPort)
        {
            this.ioPort = ioPort;
        }

        public bool Enabled
        {
            get { return enabled; }
        }

        public void writeLine(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line);
            ioPort.Port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Engineering log lines, sent to the port while in factory mode (a CPF.SendLineDelegate)
        /// </summary>
        public void SendLine(StringBuilder sbLineToSend)
        {
            if (enabled)
                writeLine(sbLineToSend.ToString() + "\r\n");
        }

        /// <summary>
        /// Reads the lines the port holds and acts on "$$$" and "---"
        /// </summary>
        public void readUntilLN()
        {
            while (ioPort.Port.BytesToRead > 0)
            {
                int n = ioPort.Port.Read(readBytes, 0, readBytes.Length);
                for (int i = 0; i < n; i++)
                {
                    // CR and LF each end a line. A CRLF pair yields an empty line, which checkLine
                    // ignores.
                    if (readBytes[i] == (byte)'\n' || readBytes[i] == (byte)'\r')
                        checkLine();
                    else
                        sbLine.Append((char)readBytes[i]);
                }
            }
            // Only a buffer holding exactly "$$$" is checked here. Any other unterminated text
            // waits for its line end.
            if (sbLine.ToString() == "$$$")     // the module's command-mode entry needs no <CR>
                checkLine();
        }

        private void checkLine()
        {
            string line = sbLine.ToString().Trim();
            sbLine.Clear();
            // "$$$" is acted on even when already enabled. "---" is ignored unless enabled.
            if (line == "$$$")
            {
                enabled = true;
                writeLine("Factory mode. Send --- to leave.\r\n");
            }
            else if (line == "---" && enabled)
            {
                enabled = false;
                writeLine("Leaving factory mode\r\n");
            }
        }
    }
}
