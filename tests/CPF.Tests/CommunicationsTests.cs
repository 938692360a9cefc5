using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CPF;
using HWModules;
using SensorModules;
using StandIns;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    // Communications: the Iridium modem driver (COM3) and the u-blox GPS (I2C 0x42).
    public class CommunicationsTests
    {
        // An I2C address where nothing answers: every read gives zeros.
        class SilentI2C : I2CSlave
        {
            public override void Write(byte[] data) { }
            public override void Read(byte[] buffer) { Array.Clear(buffer, 0, buffer.Length); }
        }

        // A GPS on I2C 0x42 that answers every command with the given text (0xFD/0xFE: bytes waiting, 0xFF: the bytes).
        class ScriptedGps : I2CSlave
        {
            /// <summary>
            /// Every command byte appends the whole reply again, so replies to unread commands pile
            /// up in the queue.
            /// </summary>
            readonly string reply;
            readonly Queue<byte> output = new Queue<byte>();
            /// <summary>
            /// Starts at 0xFF, so a read before any register is chosen streams reply bytes.
            /// </summary>
            byte register = 0xFF;

            public ScriptedGps(string reply) { this.reply = reply; }

            public override void Write(byte[] data)
            {
                if (data.Length == 0) return;
                // First bytes of 0xFD and above only select a register; any other first byte
                // counts as a command and queues the reply.
                if (data[0] >= 0xFD) register = data[0];
                else foreach (byte b in Encoding.ASCII.GetBytes(reply)) output.Enqueue(b);
            }

            public override void Read(byte[] buffer)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    // 0xFD gives the high byte of the waiting count and 0xFE the low byte: 300
                    // bytes waiting read as 1, then 44.
                    if (register == 0xFD) buffer[i] = (byte)(output.Count >> 8);
                    else if (register == 0xFE) buffer[i] = (byte)output.Count;
                    else buffer[i] = output.Count > 0 ? output.Dequeue() : (byte)0xFF;
                    // The register steps after each byte and stops at 0xFF, so a two-byte read
                    // from 0xFD gives high then low byte and leaves the stream selected. An empty
                    // stream reads 0xFF.
                    if (register < 0xFF) register++;
                }
            }
        }

        // A serial device that keeps every byte written to it, zeros too.
        class RawRecorder : SerialDevice
        {
            readonly List<byte> bytes = new List<byte>();

            /// <summary>
            /// Text and Received take the same lock, so Text never reads the list while bytes are
            /// being added.
            /// </summary>
            public string Text { get { lock (bytes) return Encoding.ASCII.GetString(bytes.ToArray()); } }

            protected override void Received(byte[] data, int offset, int count)
            {
                lock (bytes) for (int i = offset; i < offset + count; i++) bytes.Add(data[i]);
            }
        }

        static IridiumModem1 modem { get { return IridiumModem1.Instance; } }

        // the modem on COM3 powered, with no wait left over
        static void modemReady(SerialDevice device)
        {
            Devices.Attach("COM3", device);
            modem.powerUp();
            // The predicate is always false, so this is a plain 0.5 s wait.
            TestFloat.waitFor(() => false, 0.5);     // init's replies are handled before a command starts
            // Cleared so the next command is sent afresh rather than taken as still waiting on
            // init.
            modem.waitingForResponse = false;
        }

        // sends the command as the states do and calls waitForResponse until it returns non-zero
        static int runCommand(IModem.commands command, double seconds)
        {
            // The first call sends the command; a non-zero result here needs no wait.
            int result = modem.waitForResponse(command);
            if (result != 0) return result;
            // If the wait runs out, this returns the last result seen, which may be 0.
            TestFloat.waitFor(() => (result = modem.waitForResponse(command)) != 0, seconds);
            return result;
        }

        [Fact]
        public void modemRepliesSetSignalQualityAndTheSbdixStatusFields()
        {
            IridiumModemDevice iridium = new IridiumModemDevice { SignalQuality = 3 };
            iridium.QueueMT("$PARKTIME,5;");
            iridium.QueueMT("$PARKPRESSURE,30;");
            iridium.QueueMT("$GO;");
            modemReady(iridium);

            // Set to -1 so the check below proves the CSQ reply set it, not a leftover value.
            NAL_A3LAR.SignalQuality = -1;
            Assert.Equal(1, runCommand(IModem.commands.CSQ, 5));
            Assert.Equal(3, NAL_A3LAR.SignalQuality);

            // Write text, then buffer, then SBDIX, in the order the states send them.
            modem.SBDWTMsg = new StringBuilder("CPF status 42");
            Assert.Equal(1, runCommand(IModem.commands.SBDWT, 5));
            Assert.Equal(1, runCommand(IModem.commands.SBDWTBuffer, 5));
            Assert.Equal(1, runCommand(IModem.commands.SBDIX, 5));
            Assert.Equal("CPF status 42", iridium.LastMOMessage);
            Assert.Equal(0, modem.sbdixMOStatus);
            Assert.True(modem.MobileOriginationSuccess());
            Assert.Equal((int)IModem.MT_STATUS.RECEIVED, modem.sbdixMTStatus);
            // Three MT messages were queued and SBDIX received one, leaving two.
            Assert.Equal(2, modem.sbdixMTQueued);
        }

        [Fact]
        public void waitForResponseTimesOutAndResendsTheCommand()
        {
            // a successful command first, so the retry count starts from zero
            IridiumModemDevice iridium = new IridiumModemDevice();
            modemReady(iridium);
            Assert.Equal(1, runCommand(IModem.commands.CSQ, 5));

            // IModem's per-try timeout is a fixed 40 s (no parameter): one try is waited for
            TestTerminal silent = new TestTerminal();
            Devices.Attach("COM3", silent);
            DateTime start = DateTime.Now;
            // 45 s covers the single 40 s try; -2 is the timeout result.
            Assert.Equal(-2, runCommand(IModem.commands.CSQ, 45));
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(40));
            // The flag is cleared on timeout, so the next call sends the command again.
            Assert.False(modem.waitingForResponse);
            // Exactly one send: no resend happens while the try is waited for.
            Assert.Equal("AT+CSQ\r", silent.Written);

            // the next call sends the command again; a modem that answers ends the retries
            Devices.Attach("COM3", iridium);
            Assert.Equal(1, runCommand(IModem.commands.CSQ, 5));
        }

        [Fact]
        public void modemReinitFromTheDataHandlerLeavesTheHandlerAttachedOnce()
        {
            modemReady(new IridiumModemDevice());
            TestTerminal modemLine = new TestTerminal();
            Devices.Attach("COM3", modemLine);
            modemLine.Type(new string('x', 2100));      // more than the driver's buffer: the handler re-opens the port
            Thread.Sleep(1000);

            IModem.ReleaseDataHandler();                // as the POSIX session does: no handler reads the port now
            try
            {
                modemLine.Type("OK\r\n");
                Thread.Sleep(500);
                // The four bytes of "OK\r\n" stay unread only if no handler is left attached,
                // including any added by the re-open.
                Assert.Equal(4, IModem.iModemPort.BytesToRead);
            }
            finally
            {
                // Discarded before reattaching so the handler does not act on the leftover reply.
                IModem.iModemPort.DiscardInBuffer();
                IModem.AttachDataHandler();
            }
        }

        [Fact]
        public void consoleSendLineWritesTheLineWithoutPadding()
        {
            Devices.Attach("COM2", new TestTerminal());
            BTConsole.Instance.powerUp();
            RawRecorder console = new RawRecorder();
            // Swapped in after powerUp so only SendLine's bytes are recorded; RawRecorder keeps
            // zeros, so any padding would show.
            Devices.Attach("COM2", console);

            BTConsole.Instance.SendLine(new StringBuilder("Main Menu"));
            Assert.Equal("Main Menu" + Environment.NewLine, console.Text);
        }

        [Fact]
        public void gpsReplyOfAnotherSentenceOrWithoutSatelliteCountGivesNoStaleFix()
        {
            try
            {
                // A first fix from the default device, kept to compare against below.
                Devices.Attach(0x42, new UBloxGpsDevice());
                int sats = GPS1.Instance.getGPSPosition((int)gpsUBlox.sourceTypes.I2C);
                string lat = GPS1.Instance.latestPosition.latSB.ToString();

                // another NMEA sentence first in the stream: -2, and the last fix is kept
                Devices.Attach(0x42, new ScriptedGps("$GPGGA,081350.00,4717.11321,N,00833.91518,E,1,09,0.92,546.5,M,47.6,M,,*6B\r\n"));
                // Only a PUBX,00 reply gives a fix; the GGA sentence counts as no answer.
                Assert.Equal(-2, GPS1.Instance.getGPSPosition((int)gpsUBlox.sourceTypes.I2C));
                Assert.Equal(lat, GPS1.Instance.latestPosition.latSB.ToString());
                Assert.Equal(sats, GPS1.Instance.latestPosition.numSats);

                // a PUBX,00 reply with an empty satellite field: -1, not the last fix's count
                Devices.Attach(0x42, new ScriptedGps("$PUBX,00,081350.00,4717.11321,N,00833.91518,E,546.5,G3,2.1,2.0,0.007,77.52,0.007,,0.92,1.19,0.77,,0,0*5F\r\n"));
                Assert.Equal(-1, GPS1.Instance.getGPSPosition((int)gpsUBlox.sourceTypes.I2C));
                // The empty satellite field sets -1 instead of keeping the earlier count.
                Assert.Equal(-1, GPS1.Instance.latestPosition.numSats);
            }
            finally
            {
                // The default device is put back for the other tests.
                Devices.Attach(0x42, new UBloxGpsDevice());
            }
        }

        [Fact]
        public void pubx00ReplyGivesTheLatestPositionAndNoAnswerGivesMinusTwo()
        {
            // Saved so the finally block can restore them; a null value there removes the
            // variable.
            string position = Environment.GetEnvironmentVariable("CPF_POSITION");
            string sats = Environment.GetEnvironmentVariable("CPF_GPS_SATS");
            try
            {
                Environment.SetEnvironmentVariable("CPF_POSITION", "1234.5678S,00123.4567E");
                Environment.SetEnvironmentVariable("CPF_GPS_SATS", "6");
                Devices.Attach(0x42, new UBloxGpsDevice());

                Assert.Equal(6, GPS1.Instance.getGPSPosition((int)gpsUBlox.sourceTypes.I2C));
                EVK7GPS.Position fix = GPS1.Instance.latestPosition;
                // The hemisphere is split off with a comma: "1234.5678S" becomes "1234.5678,S".
                Assert.Equal("1234.5678,S", fix.latSB.ToString());
                Assert.Equal("00123.4567,E", fix.lonSB.ToString());
                Assert.Equal(6, fix.numSats);
                // Time of fix as six digits, a dot and two digits.
                Assert.Matches(@"^\d{6}\.\d{2}$", fix.gpsTimeOfFix);

                // a GPS that does not answer: -2, and the last fix is kept
                Devices.Attach(0x42, new SilentI2C());
                Assert.Equal(-2, GPS1.Instance.getGPSPosition((int)gpsUBlox.sourceTypes.I2C));
                Assert.Equal("1234.5678,S", GPS1.Instance.latestPosition.latSB.ToString());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CPF_POSITION", position);
                Environment.SetEnvironmentVariable("CPF_GPS_SATS", sats);
                Devices.Attach(0x42, new UBloxGpsDevice());
            }
        }
    }
}
