using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CPF.Surface_States;
using HWModules;
using SensorModules;
using StandIns;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    // Program.Main from power-up through Init Mission to "@@" and Exit, the run loop's exception handling,
    // StateBase's global checks and the system data report.
    public class ProgramTests
    {
        // waits for a condition the program's own thread brings about (no queue processing here: Main does that)
        static bool until(Func<bool> condition, double seconds)
        {
            // Uses wall-clock time, so a slow machine only shortens the number of polls, not the
            // waiting period.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            // The condition is checked once more after the deadline, so a change during the last
            // 100 ms sleep still counts as success.
            return condition();
        }

        static string read(string path)
        {
            // A log file that does not exist yet reads as empty, so the polls in until keep
            // waiting instead of throwing.
            if (!File.Exists(path)) return "";
            // ReadWrite and Delete sharing lets the test read the log while the program's logger
            // still has it open for writing.
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        static string engFile { get { return EngrLogger.fileName.ToString() + ".eng"; } }

        static StateBase[] cpfStates()
        {
            // cpfStatesArray is a private static field of Program, read through reflection; it is
            // the live array Main fills, indexed by a CPFStates value cast to int.
            return (StateBase[])typeof(Program).GetField("cpfStatesArray", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        static void handleExceptions(Exception e)
        {
            // Any exception thrown inside handleExceptions reaches the caller wrapped in a
            // TargetInvocationException, as with any reflective Invoke.
            typeof(Program).GetMethod("handleExceptions", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { e });
        }

        static void assertInOrder(string text, params string[] parts)
        {
            // Each part is searched for from just past the end of the previous match, so the parts
            // must appear in order and may not overlap; for "a","b" the text "ba" fails.
            int at = 0;
            foreach (string part in parts)
            {
                int found = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "missing (in this order): " + part);
                at = found + part.Length;
            }
        }

        // the number the console report gives after a label
        static double reported(string text, string label)
        {
            // The label is escaped so that its parentheses and % are matched literally; for "CTD
            // Pressure (dBar): 12.3" the group captures "12.3".
            Match m = Regex.Match(text, Regex.Escape(label) + @"\s*(-?[0-9.]+)");
            Assert.True(m.Success, "no report of " + label);
            // InvariantCulture makes '.' the decimal separator whatever the machine's culture is.
            return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void mainStartsOffersFactoryModeRunsInitMissionLogsAndExitsOnAtAt()
        {
            var console = new TestTerminal();
            // The terminal is attached as "COM2" before Main starts; Written gathers everything
            // the program prints, and Type feeds it input lines.
            Devices.Attach("COM2", console);
            // as at boot: other tests may have run states in this process
            SV.DoStateEntry = true;
            SV.SbeTimerOn = true;
            SV.MissionTimedOut = false;
            SV.SurfaceOpsGo = false;
            SV.FailedInitialization = false;
            SV.ForceRecoveryState = false;
            CTD1.Instance.powerCycleCount = 0;
            // Primes the CTD filter at 0 dbar, so a deep pressure left by another test cannot send
            // the state machine to Recovery through the too-deep global check.
            CTD1.Instance.LPFPressure(0.0, 0.0, MissionConfig.SBE41CommandModeSamplePeriod, true);

            Stopwatch time = Stopwatch.StartNew();
            Exception thrown = null;
            // An exception escaping Main is caught into thrown and checked after the join;
            // IsBackground keeps a hung Main from holding the test process open.
            var main = new Thread(() => { try { Program.Main(); } catch (Exception e) { thrown = e; } })
                { IsBackground = true, Name = "CPF Main" };
            main.Start();

            // "$$$" in the 5 s window enters factory mode, engineering lines reach the console, "---" leaves it
            Assert.True(until(() => console.Written.Contains("Press $$$<CR> to enter factory mode. You have 5 seconds..."), 15));
            // Must arrive inside the 5-second window the prompt announces; the 100 ms poll in
            // until leaves enough of it.
            console.Type("$$$\r\n");
            Assert.True(until(() => console.Written.Contains("Factory mode. Send --- to leave."), 10));
            EngrLogger.Comment("engineering line in factory mode");
            // Checked at once with no wait: in factory mode the comment is expected on the console
            // by the time Comment returns.
            Assert.Contains("engineering line in factory mode", console.Written);
            console.Type("---\r\n");
            Assert.True(until(() => console.Written.Contains("Leaving factory mode"), 5));

            // The welcome with the build; the engineering lines no longer go to the console
            Assert.True(until(() => console.Written.Contains("OBVAREX Coastal Profiling Float\r\nBuild " + typeof(Program).Assembly.FullName), 15));
            EngrLogger.Comment("engineering line after factory mode");
            // This is also checked at once, so it shows only that the line was not echoed
            // synchronously.
            Assert.DoesNotContain("engineering line after factory mode", console.Written);

            // The state machine runs Init Mission after the start-up documented in the .eng file
            Assert.True(until(() => read(engFile).Contains("Init Mission: Setting Execution Constraint = 900000"), 30),
                "Init Mission did not start; thread alive: " + main.IsAlive);
            // Read once the constraint line is logged, while Init Mission is still running.
            Assert.Equal(CPFStates.Init_Mission, SV.CurrentState);
            Assert.Equal("Init Mission", SV.CurrentStateName.ToString());
            // Indexed by CPFStates value; entry 0 is null and the loop starts at 1, so 17 state
            // names are checked and slot 0 is not.
            string[] names = { null, "SM Not Running", "Init Mission", "Init Profile", "Descend", "Ascend", "Set Bellows", "Surface Ops",
                "PreMission Delay", "Dump CPData", "Decrease Buoyancy Fast", "Decrease Buoyancy Slow", "Park", "Anchor", "DeAnchor",
                "Start CP Mode", "Recovery", "Exit" };
            StateBase[] states = cpfStates();
            for (int i = 1; i < names.Length; i++)
                Assert.Equal(names[i], states[i].stateName.ToString());
            // 3.18:00:00 is the TimeSpan text for 3 days 18 hours.
            assertInOrder(read(engFile), "Init Platform", "Creating Mission", "Mission Timeout = 3.18:00:00", "Max Profiles = 15",
                "Initializing GPS and synching time", "System time set from GPS", "Initializing Buoyancy Engine", "Turned on ELMO",
                "Mission start time ([d.]hh:mm:ss): ", "System Data (dBar %full Volts mAmps): ",
                "Init Mission: Setting Execution Constraint");
            string science = EngrLogger.fileName.ToString() + ".sci", messages = EngrLogger.fileName.ToString() + ".msg";
            Assert.True(File.Exists(science) && File.Exists(messages));
            Assert.Contains("System Check, State: Init Mission", console.Written);

            // Init Mission powers and initialises the sensors, exercises the valve, brings the bellows inside its limits
            // and exercises it, reads the CTD's ds/dc, initialises the MSC and starts the CTD's command-mode timer
            Assert.True(until(() => { string e = read(engFile); int t = e.IndexOf("started ctd1 comand mode timer");
                                      // The exit line is searched for only after the timer line,
                                      // so the start-up's earlier "Normal State Exit" lines do not
                                      // end the wait.
                                      return t >= 0 && e.IndexOf("Normal State Exit", t) >= 0; }, 360),
                "Init Mission did not finish");
            assertInOrder(read(engFile), "Turned on FLBB", "FLBB reply: Ave 20", "Turned on SBE41",
                "Sending 11 bin setup commands", "Turned on OPT", "Initializing Pressure, Temperature, Humidity sensor",
                "Initializing MSC", "OCR504: $poll,ok", "Closed valve isValveOpen = false", "Opened valve isValveOpen = true",
                "Closed valve isValveOpen = false", "Bellows inside limits", "Extending Bellows", "Retracting Bellows",
                "SBE41: real-time output is PTS", "POFFSET = ", "MSC: $baud,115200,ok",
                "Init Mission started ctd1 comand mode timer", "Normal State Exit");

            // "@@" typed as Init Mission ends is read in PreMission Delay's entry, and the program still goes to Exit
            console.Type("@@\r\n");

            // Exit stops the motor, closes the logs and Main returns
            Assert.True(main.Join(TimeSpan.FromSeconds(30)), "Main did not return after @@");
            // After the join the program's statics are final, so flags, motor, float model and log
            // state can be read without racing Main.
            Assert.Null(thrown);
            Assert.False(Program.missionRun);
            Assert.True(BuoyancyEngine.Instance.motorStopped);
            Assert.Equal(0, FloatModel.JogVelocity);
            Assert.False(EngrLogger.engFileOpen);
            string eng = read(engFile);
            assertInOrder(eng, "PreMission Delay\tState Entry", "Console @@ received, going to Exit", "Pre-mission delay period",
                "Exit\tState Entry");
            // TrimEnd drops the trailing newline, so the closing message must be the last text in
            // the file.
            Assert.EndsWith("Finished Float Deployment, Exiting Program...", eng.TrimEnd());
            Assert.Contains("Max Profiles = 15", read(science));
            Assert.Contains("Build " + typeof(Program).Assembly.FullName, read(messages));
            Console.Error.WriteLine("ProgramTests: Main ran " + time.Elapsed.TotalSeconds.ToString("f1") + " s");
        }

        [Fact]
        public void handleExceptionsRetriesDumpCPDataThreeTimesThenForcesRecoveryOtherStatesAtOnce()
        {
            StateBase[] states = cpfStates();
            // The array is static and Main may not have run in this process yet, so the slots are
            // filled only when empty.
            if (states[(int)CPFStates.Dump_CP_Data] == null) states[(int)CPFStates.Dump_CP_Data] = new DumpCPData("Dump CPData");
            if (states[(int)CPFStates.PreMission_Delay] == null) states[(int)CPFStates.PreMission_Delay] = new PreMissionDelay("PreMission Delay");
            // The counter is public and static, so a value left by the Main test would shift the
            // retry count.
            Program.dumpCPExceptionCounter = 0;
            SV.ForceRecoveryState = false;
            SV.DoStateEntry = false;
            SV.CurrentState = CPFStates.Dump_CP_Data;

            // Each of the first three exceptions puts NextState back to Dump_CP_Data over the
            // Surface_Ops set before it: three retries.
            for (int i = 1; i <= 3; i++)
            {
                SV.NextState = CPFStates.Surface_Ops;
                handleExceptions(new InvalidOperationException("dump failed"));
                Assert.Equal(CPFStates.Dump_CP_Data, SV.NextState);
                Assert.False(SV.ForceRecoveryState);
                Assert.False(SV.DoStateEntry);      // retried without the exit actions: entry is bypassed
            }
            // The fourth consecutive exception exceeds the retries and forces Recovery with state
            // entry on.
            handleExceptions(new InvalidOperationException("dump failed"));
            Assert.Equal(CPFStates.Recovery, SV.NextState);
            Assert.True(SV.ForceRecoveryState);
            Assert.Equal("dumpCPData exception, forcing recovery", SV.ForceRecoveryReason.ToString());
            Assert.True(SV.DoStateEntry);

            SV.ForceRecoveryState = false;
            // Any state other than Dump_CP_Data goes to Recovery on its first exception.
            SV.CurrentState = SV.NextState = CPFStates.PreMission_Delay;
            handleExceptions(new InvalidOperationException("other failure"));
            Assert.Equal(CPFStates.Recovery, SV.NextState);
            Assert.True(SV.ForceRecoveryState);
            Assert.Equal("Undefined exception, forcing recovery", SV.ForceRecoveryReason.ToString());

            // an execution-constraint timeout takes the state's own timeout action instead
            Program.dumpCPExceptionCounter = 0;
            SV.CurrentState = CPFStates.Dump_CP_Data;
            // A ConstraintException is not counted; the current state's timeout action picks the
            // next state, which is Surface_Ops for DumpCPData.
            handleExceptions(new Microsoft.SPOT.ConstraintException());
            Assert.Equal(CPFStates.Surface_Ops, SV.NextState);
            Assert.Equal(0, Program.dumpCPExceptionCounter);

            // Leaves the shared counter and flag clean for the other tests.
            Program.dumpCPExceptionCounter = 0;
            SV.ForceRecoveryState = false;
        }

        [Fact]
        public void checkGlobalIssuesSendsEachCauseToRecoveryAndStopsTheMotorAtABellowsLimit()
        {
            // Creates the standard mission only when none exists, so a mission made by another
            // test stays.
            if (Mission.descendTable == null)
                Mission.createStandardMission(85f, 2, 6, 0);
            var state = new PreMissionDelay("PreMission Delay");
            SBE41CTD ctd = CTD1.Instance;
            BuoyancyEngine engine = BuoyancyEngine.Instance;
            // The timeout is saved here and restored in finally, since SV is shared.
            TimeSpan timeout = SV.MissionTimeoutTS;
            try
            {
                ctd.LPFPressure(0.0, 0.0, MissionConfig.SBE41CommandModeSamplePeriod, true);
                ctd.powerCycleCount = 0;
                SV.MissionTimedOut = false;
                // A 10-day timeout with the start at now is not timed out; moving the start 11
                // days back below exceeds it by one day.
                SV.MissionTimeoutTS = TimeSpan.FromDays(10);
                SV.MissionStartTime = DateTime.Now;
                SV.ForceRecoveryState = false;
                SV.BellowsAtUpperLimit = SV.BellowsAtLowerLimit = false;
                FloatModel.BellowsPercent = 50.0;
                SV.CurrentState = CPFStates.PreMission_Delay;
                SV.NextState = CPFStates.Descend;

                // none: the ordered next state
                Assert.Equal(CPFStates.Descend, state.checkGlobalIssues());

                // too deep
                ctd.LPFPressure(150.0, 0.0, MissionConfig.SBE41CommandModeSamplePeriod, true);
                // 150 dbar counts as too deep; the filter is reset to 0 right after so the next
                // case sees no depth issue.
                Assert.Equal(CPFStates.Recovery, state.checkGlobalIssues());
                ctd.LPFPressure(0.0, 0.0, MissionConfig.SBE41CommandModeSamplePeriod, true);

                // mission timed out (once)
                SV.MissionStartTime = DateTime.Now - TimeSpan.FromDays(11);
                // The check sets MissionTimedOut; it is cleared again so the later cases do not
                // hit the timeout path.
                Assert.Equal(CPFStates.Recovery, state.checkGlobalIssues());
                Assert.True(SV.MissionTimedOut);
                SV.MissionTimedOut = false;
                SV.MissionStartTime = DateTime.Now;

                // filling past the upper bellows limit: the motor stops, the state goes on
                engine.decreaseBuoyancy(1000);
                FloatModel.BellowsPercent = 99.5;
                SV.RunPVPID = true;
                Assert.True(engine.decreasingBuoyancy);
                // The bellows limit does not change the state: NextState is returned, but the
                // motor, the fill and the PV PID are stopped.
                Assert.Equal(CPFStates.Descend, state.checkGlobalIssues());
                Assert.True(engine.motorStopped);
                Assert.False(engine.decreasingBuoyancy);
                Assert.False(SV.RunPVPID);
                Assert.True(SV.BellowsAtUpperLimit);
                FloatModel.BellowsPercent = 50.0;
                SV.BellowsAtUpperLimit = false;

                // forced recovery
                SV.ForceRecoveryState = true;
                Assert.Equal(CPFStates.Recovery, state.checkGlobalIssues());
                Assert.Equal("CheckGlobalIssues forcing recovery", SV.ForceRecoveryReason.ToString());
                SV.ForceRecoveryState = false;

                // the CTD power cycled more than 3 times
                ctd.powerCycleCount = 4;
                SV.SurfaceOpsGo = true;
                Assert.Equal(CPFStates.Recovery, state.checkGlobalIssues());
                Assert.Equal(0, ctd.powerCycleCount);
                Assert.False(SV.SurfaceOpsGo);
            }
            finally
            {
                // Restores every shared value this test changed, even after a failed assert.
                ctd.LPFPressure(0.0, 0.0, MissionConfig.SBE41CommandModeSamplePeriod, true);
                ctd.powerCycleCount = 0;
                SV.MissionTimeoutTS = timeout;
                SV.MissionTimedOut = false;
                SV.ForceRecoveryState = false;
                SV.BellowsAtUpperLimit = false;
                FloatModel.BellowsPercent = 50.0;
            }
        }

        [Fact]
        public void checkSystemDataLogsTheSystemDataAndReportsToTheConsole()
        {
            var console = new TestTerminal();
            Devices.Attach("COM2", console);
            // The console is powered up so the system report reaches the attached terminal.
            BTConsole.Instance.powerUp();
            if (!EngrLogger.engFileOpen)
                EngrLogger.init(new StringBuilder("System data test"));
            if (Mission.descendTable == null)
                Mission.createStandardMission(85f, 2, 6, 0);
            var state = new PreMissionDelay("PreMission Delay");
            PTHSensor.Instance.Initialize();    // as Init Mission does
            SV.CurrentState = CPFStates.PreMission_Delay;
            SV.CurrentStateName.Clear().Append("PreMission Delay");
            SV.Pressure = 12.3;
            SV.ProfileNum = 2;
            SV.MaxProfiles = 6;
            FloatModel.CanPressureMbar = 812.5;
            FloatModel.CanHumidity = 41.0;
            FloatModel.BellowsPercent = 37.0;
            // Only the text after this length is searched, so a system-data line from an earlier
            // check cannot match.
            long engLength = new FileInfo(engFile).Length;
            DateTime before = DateTime.Now;
            // Truncates to whole milliseconds, because the log keeps three decimals: before
            // 12:00:00.1234567 becomes 12:00:00.123, so a line logged at 12:00:00.123 still passes
            // InRange.
            before = before.AddTicks(-(before.Ticks % TimeSpan.TicksPerMillisecond));     // the log keeps milliseconds

            state.checkSystemData(false);

            // the battery bus as the hotel monitor measures it (Decrease Buoyancy Fast logs it)
            Assert.Equal(FloatModel.BusVolts, SV.busVoltage, 3);
            Assert.Equal(FloatModel.HotelAmps, SV.busAmps, 3);
            string eng = read(engFile).Substring((int)engLength);
            string line = Array.Find(eng.Split('\n'), l => l.Contains("System Data (dBar %full Volts mAmps): "));
            Assert.NotNull(line);
            string[] columns = line.Split('\t');
            // Columns 1 and 2 hold the date and the time; the month abbreviation is parsed in the
            // current culture.
            DateTime logged = DateTime.ParseExact(columns[1] + " " + columns[2], "dd-MMM-yyyy HH:mm:ss.fff", CultureInfo.CurrentCulture);
            Assert.InRange(logged, before, DateTime.Now);       // the line carries the time of this check
            Assert.Contains("12.300000", line);
            // each pump value in its own column of the file's column names
            string[] header = read(engFile).Split('\n')[0].Split('\t');
            Assert.Equal(StateBase.pumpIVWTCEData.milliSeconds.ToString("f6"), columns[Array.IndexOf(header, "Pump ms")]);
            Assert.Equal(StateBase.pumpIVWTCEData.uWatts.ToString("f6"), columns[Array.IndexOf(header, "Total Pump uW")]);
            Assert.Equal(StateBase.pumpIVWTCEData.milliSeconds.ToString("f6"), columns[Array.IndexOf(header, "Total Pump ms")]);
            string report = console.Written;
            Assert.Contains("System Check, State: PreMission Delay", report);
            Assert.Equal(12.3, reported(report, "CTD Pressure (dBar):"));
            // A tolerance of 0.5 allows for the reading passing through the sensor and the
            // report's number format.
            Assert.Equal(812.5, reported(report, "Can Pressure (mBar):"), 0.5);
            Assert.Equal(41.0, reported(report, "Can Humidity (%RH):"), 0.5);
            Assert.Equal(37.0, reported(report, "Inner Bellows Position (% full)"), 0.5);
            Assert.Contains("Profile num: 2 of 6", report);
            FloatModel.BellowsPercent = 50.0;
        }

        [Fact]
        public void buildSBDMsgThatFailsSendsWhatItBuiltAfterTheErrorMarker()
        {
            if (Mission.descendTable == null)
                Mission.createStandardMission(85f, 2, 6, 0);
            var state = new PreMissionDelay("PreMission Delay");
            MissionClasses.PressureTable[] table = Mission.descendTable;
            try
            {
                Mission.descendTable = null;        // no mission yet: the park entries throw
                // Invoke returns normally here: buildSBDMsg handles its own failure, and any
                // exception escaping it would fail the test.
                typeof(StateBase).GetMethod("buildSBDMsg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(state, null);
            }
            finally
            {
                // Restored in finally so the other tests keep the mission.
                Mission.descendTable = table;
            }
            // sbdwtMessage is private and static; it keeps the text built before the failure,
            // including ",ProfileNum,", after the error marker.
            string message = typeof(StateBase).GetField("sbdwtMessage", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString();
            Assert.StartsWith("[ERROR] in buildSBDMsg: ", message);
            Assert.Contains(",ProfileNum,", message);
        }
    }
}
