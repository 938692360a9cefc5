using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    // Mission core: the CTD's lines through the MessageQueue, its reply checks, the engineering and science logs,
    // the error handler and the SD card check, all through the program's own classes.
    public class MissionCoreTests
    {
        /// <summary>
        /// Static so each driver's init runs once per test run.
        /// </summary>
        static bool ctdInitialised, flbbInitialised;

        // the SBE41 stand-in on COM1 and the driver's init (port open, reply handler), once per test run (init takes ~15 s)
        static void ctdUp()
        {
            Devices.Attach("COM1", new SBE41Device());
            if (!ctdInitialised)
            {
                CTD1.Instance.init();
                ctdInitialised = true;
            }
            SV.SbeTimerOn = false;      // no command-mode timer lines in between
            SBE41CTD.waitingForResponse = false;
            // Drains messages left in the queue so they are not handled during the test.
            MessageQueue.Instance.processQ();
        }

        // new engineering and science files for this test (the logger opens both)
        internal static void freshLogs()
        {
            if (EngrLogger.engFileOpen)
                EngrLogger.openNewEngFile();
            else
                EngrLogger.init(new StringBuilder("MissionCoreTests"));
        }

        internal static string readLog(string extension)
        {
            using (FileStream f = new FileStream(EngrLogger.fileName + extension, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader r = new StreamReader(f))
                return r.ReadToEnd();
        }

        [Fact]
        public void ctdPtsReplyThroughTheQueueGivesPressureAndLPF()
        {
            ctdUp();
            SV.CurrentState = CPFStates.Descend;
            SV.InCPMode = false;
            SV.RunPVPID = false;
            SciLogger.endSampleCycle();
            FloatModel.JogVelocity = 0;
            FloatModel.ValveOpen = false;
            FloatModel.BellowsPercent = FloatModel.NeutralPercent;
            FloatModel.PressureDbar = 42.5;

            // filter primed at 40 dbar; a power cycle counted before the CTD answers
            CTD1.Instance.LPFPressure(40.0, 0, MissionConfig.SBE41CommandModeSamplePeriod, true);
            CTD1.Instance.powerCycleCount = 2;
            // NaN so the wait below can only pass once the reply has set the pressure.
            SV.Pressure = double.NaN;
            TimeSpan before = SV.PressureTimeStamp;

            SBE41CTD.sendPTS();

            Assert.True(TestFloat.waitFor(() => SV.Pressure == 42.5, 5), "SV.Pressure = " + SV.Pressure);
            Assert.True(SV.PressureTimeStamp > before);
            SBE41CTD.LPFResults lpf = CTD1.Instance.lpfResults;
            Assert.Equal(42.5, lpf.RawPressure);
            Assert.Equal(42.5, CTD1.Instance.SBE41LPF.RawPressure);
            // command mode: 3 s samples, so the raw velocity is the pressure step over 3 s
            Assert.Equal((40.0 - 42.5) / 3.0, lpf.diffVelocity, 9);
            // One 42.5 step barely moves the filter from its primed 40.0.
            Assert.InRange(lpf.LPFPressure, 40.0, 40.001);
            // A good reply resets the power cycle count from 2 to 0.
            Assert.Equal(0, CTD1.Instance.powerCycleCount);
        }

        // calls waitForResponse as a state does each cycle, with the queue processed in between, until it is not NO_RESPONSE
        static int waitForCTD(SBE41CTD.commands command, int timeoutSeconds, int retries, List<int> results)
        {
            // Stays NO_RESPONSE if the 10 s wait ends first.
            int result = SBE41CTD.NO_RESPONSE;
            TestFloat.waitFor(() =>
            {
                result = CTD1.Instance.waitForResponse(command, timeoutSeconds, retries);
                results.Add(result);
                return result != SBE41CTD.NO_RESPONSE;
            }, 10);
            return result;
        }

        [Fact]
        public void ctdWaitForResponseGoodNoReplyRetriesAndGivesUp()
        {
            ctdUp();
            freshLogs();
            SV.CurrentState = CPFStates.Init_Mission;
            SciLogger.endSampleCycle();

            // ds answered: NO_RESPONSE while the reply is on its way, then GOOD_RESPONSE
            List<int> results = new List<int>();
            Assert.Equal(SBE41CTD.GOOD_RESPONSE, waitForCTD(SBE41CTD.commands.ds, 2, 1, results));
            // The first call only sends the command; the reply is not in yet.
            Assert.Equal(SBE41CTD.NO_RESPONSE, results[0]);

            TestTerminal silent = new TestTerminal();
            Devices.Attach("COM1", silent);
            try
            {
                // no reply: NO_RESPONSE through the first try and the one retry, the command sent again, then the error
                results.Clear();
                DateTime start = DateTime.Now;
                // A 1 s timeout and one retry mean two waits, so at least 2 s pass before -1.
                Assert.Equal(-1, waitForCTD(SBE41CTD.commands.ds, 1, 1, results));
                Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(2));
                Assert.All(results.Take(results.Count - 1), r => Assert.Equal(SBE41CTD.NO_RESPONSE, r));
                // Each send ends in '\r', so two sends are counted: the first try and its one
                // retry.
                Assert.Equal(2, silent.Written.Split('\r').Length - 1);
                Assert.True(TestFloat.waitFor(() => readLog(".eng").Contains("SBE41 waitingForResponse expended all retries"), 3));

                // the next command starts afresh
                Assert.Equal(SBE41CTD.NO_RESPONSE, CTD1.Instance.waitForResponse(SBE41CTD.commands.ds, 1, 1));
                // A third send: the retry count does not carry over from the failed command.
                Assert.Equal(3, silent.Written.Split('\r').Length - 1);
            }
            finally
            {
                // Cleared so a command still waited on does not leak into later tests.
                SBE41CTD.waitingForResponse = false;
                Devices.Attach("COM1", new SBE41Device());
            }
        }

        [Fact]
        public void engineeringLineLandsInTheEngFileUnderItsColumns()
        {
            // Writes with a level above 5 are dropped.
            MissionConfig.verbosityLevel = 5;
            Assert.True(EngrLogger.init(new StringBuilder("Init Platform")));
            string engFile = EngrLogger.fileName + ".eng";
            Assert.Equal(Path.GetFullPath(TestFloat.SD), Path.GetDirectoryName(Path.GetFullPath(engFile)));

            // Level -1 is at or below any verbosity level, so this line is written. The arguments
            // run as column, value pairs.
            EngrLogger.writeToColumns(-1, new object[] {
                EngrLiterals.ColumnNums.TIME, new DateTime(2024, 5, 6, 7, 8, 9),
                EngrLiterals.ColumnNums.STATE, CPFStates.Descend,
                EngrLiterals.ColumnNums.SIGN, "column test",
                EngrLiterals.ColumnNums.PRESSURE, 12.5,
                EngrLiterals.ColumnNums.BELLOWSPOSITION, 47.25,
                EngrLiterals.ColumnNums.TOTALPUMPmJ, 3.0 });
            // above the verbosity level nothing is written
            EngrLogger.writeToColumns(MissionConfig.verbosityLevel + 1, "too verbose");

            string[] lines = readLog(".eng").Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] header = lines[0].Split('\t');
            // Single also checks that the line was written only once.
            string[] line = lines.Single(l => l.Contains("column test")).Split('\t');
            // init writes a line that starts with "$" and ends with the name it was given.
            Assert.Contains(lines, l => l.StartsWith("$\t") && l.EndsWith("\tInit Platform"));
            // The date is written as dd-MMM-yyyy, the time to the millisecond, and numbers with
            // six decimals.
            Assert.Equal("06-May-2024", line[Array.IndexOf(header, "Date")]);
            Assert.Equal("07:08:09.000", line[Array.IndexOf(header, "Time")]);
            Assert.Equal("column test", line[Array.IndexOf(header, "Comment")]);
            Assert.Equal("12.500000", line[Array.IndexOf(header, "Pressure")]);
            Assert.Equal("47.250000", line[Array.IndexOf(header, "Bel Pos")]);
            Assert.Equal("3.000000", line[Array.IndexOf(header, "Total Pump mJ")]);
            Assert.DoesNotContain("too verbose", readLog(".eng"));
        }

        [Fact]
        public void errorHandlerEscalatesAtItsCountWithinItsTimeLimitOnly()
        {
            freshLogs();
            SV.ForceRecoveryState = false;
            // Three errors within one second escalate; the action sets recovery mode.
            ErrorHandler handler = new ErrorHandler(3, TimeSpan.FromSeconds(1), new StringBuilder("Test errors"),
                ErrorHandler.ErrorType.CRITICAL, ErrorHandler.setRecoveryMode);
            try
            {
                handler.logError();
                handler.logError();
                Assert.False(SV.ForceRecoveryState);

                // the time limit passes: the count starts over
                Thread.Sleep(1100);
                handler.logError();
                handler.logError();
                Assert.False(SV.ForceRecoveryState);

                // The third error within the limit escalates.
                handler.logError();
                Assert.True(SV.ForceRecoveryState);
                Assert.True(handler.goneCritical);
                Assert.True(TestFloat.waitFor(() => readLog(".eng").Contains("ERROR: Test errors count = 3 of 3"), 3));
                // The line for the count before escalation is logged too.
                Assert.Contains("ERROR: Test errors count = 2 of 3", readLog(".eng"));
            }
            finally
            {
                SV.ForceRecoveryState = false;
            }
        }

        [Fact]
        public void sdCardCheckFailsWhenTheFolderCannotBeWritten()
        {
            string saved = Environment.GetEnvironmentVariable("CPF_SD");
            Directory.CreateDirectory(TestFloat.SD);
            string blocker = Path.Combine(TestFloat.SD, "plain-file");
            // A plain file where a folder is needed, so nothing can be made below it.
            File.WriteAllText(blocker, "in the way");
            try
            {
                // the SD folder would be below a plain file: it can be neither made nor written
                Environment.SetEnvironmentVariable("CPF_SD", Path.Combine(blocker, "SD"));
                Assert.False(FileSystemCheck.CheckSDCard());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CPF_SD", saved);
                File.Delete(blocker);
            }
            // With the variable restored the check passes and leaves no "fscheck" files behind.
            Assert.True(FileSystemCheck.CheckSDCard());
            Assert.Empty(Directory.GetFiles(TestFloat.SD, "fscheck*"));
        }

        [Fact]
        public void flbbAndOptodeSamplesReachTheScienceLogThroughTheQueue()
        {
            freshLogs();
            SV.CurrentState = CPFStates.Park;
            if (!flbbInitialised)
            {
                FLBB1.Instance.init();
                flbbInitialised = true;
            }
            FLBB1.Instance.powerUp();
            Optode1.Instance.powerUp();
            MessageQueue.Instance.processQ();

            // The instruments are flags combined with "|", so one cycle samples both.
            SciLogger.startNewSampleCycle(SciLogger.Instruments.FLBB | SciLogger.Instruments.Optode);

            // samplingInstruments turns false once every named instrument has reported.
            Assert.True(TestFloat.waitFor(() => !SciLogger.samplingInstruments, 5), "sample cycle did not complete");
            // samples are written unflushed (the file is flushed when closed at the surface); the next log line flushes it
            SciLogger.writeToLog(new StringBuilder("end of sample cycle"));
            string sci = readLog(".sci");
            Assert.Matches(@"(^|\n)695\t\d+\t700\t\d+\t\d+", sci);     // FLBB line without its date and time
            Assert.Contains("4330,1,", sci);                            // Optode line
        }

        // the FLBB, Optode and CTD handlers on lines of every shape: one that begins with the FLBB's start byte '/', a bare
        // line feed, a burst of more than the handler holds; the Optode's retries count per request; the fast-pressure parser
        [Fact]
        public void instrumentHandlersTakeEveryLineShapeAndOptodeRetriesCountPerRequest()
        {
            ctdUp();
            freshLogs();
            SV.CurrentState = CPFStates.Park;
            SV.RunPVPID = false;
            SciLogger.endSampleCycle();
            if (!flbbInitialised)
            {
                FLBB1.Instance.init();
                flbbInitialised = true;
            }
            Optode1.Instance.powerUp();
            MessageQueue.Instance.processQ();
            TestTerminal flbb = new TestTerminal(), optode = new TestTerminal(), ctd = new TestTerminal();
            Devices.Attach("COM5", flbb);
            Devices.Attach("COM6", optode);
            Devices.Attach("COM1", ctd);
            try
            {
                // three 'get all' requests answered, the fourth not: its first timeout (30 s, checked at the end) is a retry
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(0, Aandera4330Optode.waitForResponse(Aandera4330Optode.commands.getAll));
                    Aandera4330Optode.checkResponse(Encoding.ASCII.GetBytes("#\r"));
                    Assert.Equal(1, Aandera4330Optode.waitForResponse(Aandera4330Optode.commands.none));
                }
                Assert.Equal(0, Aandera4330Optode.waitForResponse(Aandera4330Optode.commands.getAll));
                DateTime unanswered = DateTime.Now;

                // Begins with '/', the FLBB's start byte.
                flbb.Type("/05/06/24\t12:34:56\t695\t321\t700\t45\t550\r\n");
                flbb.Type("\n");
                Thread.Sleep(200);      // the bare line feed handled on its own, then the burst
                flbb.Type(new string('x', 2000));
                // 2000 bytes with no line end are more than the handler holds, so it logs an
                // overrun.
                Assert.True(TestFloat.waitFor(() => readLog(".eng").Contains("[ERROR] FLBB: Error: FLBB EH Message Overrun"), 5));
                flbb.Type("Ave 5\r\n");
                // After the overrun the handler still takes a normal line.
                Assert.True(TestFloat.waitFor(() => readLog(".eng").Contains("FLBB reply: Ave 5"), 5));

                optode.Type("\n");
                Thread.Sleep(200);      // the bare line feed handled on its own, then the burst
                optode.Type(new string('x', 2000));
                Assert.True(TestFloat.waitFor(() => readLog(".eng").Contains("[ERROR] Optode: Error"), 5));
                optode.Type("4330,1,271.500,19.600,30.400\r\n");

                // 20 PTS lines at once, more than the CTD handler's 512-byte buffer, then one more line
                StringBuilder burst = new StringBuilder();
                for (int i = 1; i <= 20; i++)
                    burst.Append((40.0 + i).ToString("0.00").PadLeft(8)).Append(", 17.9500, 33.4100\r\n");
                ctd.Type(burst.ToString());
                Thread.Sleep(200);
                ctd.Type("   70.00, 17.9500, 33.4100\r\n");
                // The line after the burst still sets the pressure, so the handler came through
                // the overrun.
                Assert.True(TestFloat.waitFor(() => SV.Pressure == 70.0, 5), "SV.Pressure = " + SV.Pressure);

                // parsePOnly takes a line with the pressure alone.
                Assert.Equal(42.5, SBE41CTD.parsePOnly(Encoding.ASCII.GetBytes("   42.50\r\n")));

                SciLogger.writeToLog(new StringBuilder("end of lines"));
                string sci = readLog(".sci");
                Assert.Contains("695\t321\t700\t45\t550", sci);
                Assert.Contains("4330,1,271.500,19.600,30.400", sci);

                // Sleeps until 31 s after the unanswered request, past its 30 s timeout.
                TimeSpan left = unanswered.AddSeconds(31) - DateTime.Now;
                if (left > TimeSpan.Zero) Thread.Sleep(left);
                // Still 0: the first timeout is a retry, since the three answered requests used
                // none of this one's retries.
                Assert.Equal(0, Aandera4330Optode.waitForResponse(Aandera4330Optode.commands.none));
            }
            finally
            {
                // Cleared so the unanswered request does not leak into later tests.
                Aandera4330Optode.waitingForResponse = false;
                Devices.Attach("COM5", new FLBBDevice());
                Devices.Attach("COM6", new OptodeDevice());
                Devices.Attach("COM1", new SBE41Device());
            }
        }
    }
}
