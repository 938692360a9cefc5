using System;
using System.Text;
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

        static IridiumModem1 modem { get { return IridiumModem1.Instance; } }

        // the modem on COM3 powered, with no wait left over
        static void modemReady(SerialDevice device)
        {
            Devices.Attach("COM3", device);
            modem.powerUp();
            TestFloat.waitFor(() => false, 0.5);     // init's replies are handled before a command starts
            modem.waitingForResponse = false;
        }

        // sends the command as the states do and calls waitForResponse until it returns non-zero
        static int runCommand(IModem.commands command, double seconds)
        {
            int result = modem.waitForResponse(command);
            if (result != 0) return result;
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

            NAL_A3LAR.SignalQuality = -1;
            Assert.Equal(1, runCommand(IModem.commands.CSQ, 5));
            Assert.Equal(3, NAL_A3LAR.SignalQuality);

            modem.SBDWTMsg = new StringBuilder("CPF status 42");
            Assert.Equal(1, runCommand(IModem.commands.SBDWT, 5));
            Assert.Equal(1, runCommand(IModem.commands.SBDWTBuffer, 5));
            Assert.Equal(1, runCommand(IModem.commands.SBDIX, 5));
            Assert.Equal("CPF status 42", iridium.LastMOMessage);
            Assert.Equal(0, modem.sbdixMOStatus);
            Assert.True(modem.MobileOriginationSuccess());
            Assert.Equal((int)IModem.MT_STATUS.RECEIVED, modem.sbdixMTStatus);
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
            Assert.Equal(-2, runCommand(IModem.commands.CSQ, 45));
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(40));
            Assert.False(modem.waitingForResponse);
            Assert.Equal("AT+CSQ\r", silent.Written);

            // the next call sends the command again; a modem that answers ends the retries
            Devices.Attach("COM3", iridium);
            Assert.Equal(1, runCommand(IModem.commands.CSQ, 5));
        }

        [Fact]
        public void pubx00ReplyGivesTheLatestPositionAndNoAnswerGivesMinusTwo()
        {
            string position = Environment.GetEnvironmentVariable("CPF_POSITION");
            string sats = Environment.GetEnvironmentVariable("CPF_GPS_SATS");
            try
            {
                Environment.SetEnvironmentVariable("CPF_POSITION", "1234.5678S,00123.4567E");
                Environment.SetEnvironmentVariable("CPF_GPS_SATS", "6");
                Devices.Attach(0x42, new UBloxGpsDevice());

                Assert.Equal(6, GPS1.Instance.getGPSPosition((int)gpsUBlox.sourceTypes.I2C));
                EVK7GPS.Position fix = GPS1.Instance.latestPosition;
                Assert.Equal("1234.5678,S", fix.latSB.ToString());
                Assert.Equal("00123.4567,E", fix.lonSB.ToString());
                Assert.Equal(6, fix.numSats);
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
