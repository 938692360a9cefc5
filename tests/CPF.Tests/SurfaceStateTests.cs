using System;
using System.IO;
using System.Text;
using System.Threading;
using CPF;
using CPF.Surface_States;
using HWModules;
using SensorModules;
using StandIns;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    // The surface states, each driven as Program's loop drives it: entry actions once, then
    // state actions, checkEvents and the message queue each cycle, against the device stand-ins and the float model.
    public class SurfaceStateTests
    {
        /// <summary>
        /// BuoyancyEngine.init runs only once per test run. Later calls only clear the limit flags
        /// and stop the motor.
        /// </summary>
        static bool engineInitialised;

        // true when the driver's port is open: what it writes reaches a device on that port
        static bool portOpen(string port, Action write)
        {
            // The probe takes the port's place, so the caller has to attach the real device again
            // afterwards.
            TestTerminal probe = new TestTerminal();
            Devices.Attach(port, probe);
            write();
            return probe.Written.Length > 0;
        }

        // logs open, the CTD (COM1) and the buoyancy engine up, the float at the surface with its bellows at neutral,
        // a mission that has not timed out and no forced recovery
        static void floatAtSurface()
        {
            if (!EngrLogger.engFileOpen)
            {
                EngrLogger.init(new StringBuilder("SurfaceStateTests"));
                SciLogger.openNewFiles();
            }
            if (Mission.descendTable == null)
                Mission.createStandardMission(85f, 2, 6, 0);

            bool ctdOpen = portOpen("COM1", () => CTD1.Instance.sendCRLF());
            Devices.Attach("COM1", new SBE41Device());
            // Init only when the port is not already open from an earlier test.
            if (!ctdOpen)
                CTD1.Instance.init();
            // Clears a response wait that an earlier test may have left pending.
            SBE41CTD.waitingForResponse = false;
            CTD1.Instance.powerCycleCount = 0;

            if (!engineInitialised)
            {
                BuoyancyEngine.Instance.init();
                engineInitialised = true;
            }
            // Both limit flags cleared, so the motor is not held at a limit an earlier test
            // reached.
            SV.BellowsAtLowerLimit = false;
            SV.BellowsAtUpperLimit = false;
            BuoyancyEngine.Instance.stopMotor();

            FloatModel.JogVelocity = 0;
            FloatModel.ValveOpen = false;
            FloatModel.BellowsPercent = FloatModel.NeutralPercent;
            FloatModel.PressureDbar = 0;

            // A 30-day timeout from now, so the mission timeout cannot fire during a test.
            SV.MissionStartTime = DateTime.Now;
            SV.MissionTimeoutTS = new TimeSpan(30, 0, 0, 0);
            SV.MissionTimedOut = false;
            SV.ForceRecoveryState = false;
            SV.ForceRecoveryReason.Clear();
            SV.SurfaceOpsGo = false;
            SV.RunPVPID = false;
            SV.InCPMode = false;
            // Ends any sample cycle an earlier test left open.
            SciLogger.endSampleCycle();
            MessageQueue.Instance.processQMaxLimit();
        }

        // Program's loop for one state: entry actions once, then state actions, checkEvents and the queue each cycle,
        // until checkEvents names another state or the time is up; eachCycle (cycle number) runs before each cycle
        // (programPace: each cycle lasts Program's state machine cycle, StateBase.StateMachinePacer; else 0.2 s)
        static CPFStates run(StateBase state, CPFStates current, CPFStates past, double seconds, Action<int> eachCycle = null,
            bool programPace = false)
        {
            // SV is set as Program sets it before entry. NextState equal to current means no
            // transition is pending.
            SV.PastState = past;
            SV.CurrentState = current;
            SV.NextState = current;
            SV.CurrentStateName = state.stateName;
            EngrLogger.CurrentState = state.stateName;
            SciLogger.CurrentState = state.stateName;
            SV.DoStateEntry = true;

            state.doStateEntryActions();
            DateTime end = DateTime.Now.AddSeconds(seconds);
            CPFStates next = current;
            for (int cycle = 0; DateTime.Now < end; cycle++)
            {
                // Taken before eachCycle, so the pacer counts the test's action as part of the
                // cycle.
                TimeSpan cycleStart = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                if (eachCycle != null) eachCycle(cycle);
                state.doStateActions();
                next = state.checkEvents();
                // The queue is processed on the leaving cycle too, before the break.
                MessageQueue.Instance.processQ();
                if (next != current) break;
                if (programPace) StateBase.StateMachinePacer(cycleStart);
                else Thread.Sleep(200);
            }
            // Still current when the time ran out without a transition.
            return next;
        }

        static string readFile(string name)
        {
            // ReadWrite sharing lets this read a file the loggers may still hold open.
            using (FileStream f = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader r = new StreamReader(f))
                return r.ReadToEnd();
        }

        // closes the engineering, science and message files as SurfaceOps does at the end of a profile and opens new
        // ones; returns the closed files' name (without extension)
        static string newLogs()
        {
            string closed = EngrLogger.fileName.ToString();
            // Repeats until the new files have another name, so the returned name belongs only to
            // closed files.
            do
            {
                EngrLogger.closeEngrLogFile();
                SciLogger.closeFiles();
                EngrLogger.openNewEngFile();
                SciLogger.openNewFiles();
            }
            while (EngrLogger.fileName.ToString() == closed);
            return closed;
        }

        // the console on COM2, powered as the program has it
        static TestTerminal consoleUp()
        {
            TestTerminal console = new TestTerminal();
            Devices.Attach("COM2", console);
            BTConsole.Instance.powerUp();
            return console;
        }

        // The pre-mission delay waits, and $GO typed on the console starts the first profile
        [Fact]
        public void preMissionDelayWaitsUntilGoThenInitProfile()
        {
            floatAtSurface();
            TestTerminal console = consoleUp();
            PreMissionDelay state = new PreMissionDelay("PreMission Delay");

            // Two seconds with no $GO: the state stays.
            Assert.Equal(CPFStates.PreMission_Delay, run(state, CPFStates.PreMission_Delay, CPFStates.Init_Mission, 2));

            CPFStates next = run(state, CPFStates.PreMission_Delay, CPFStates.Init_Mission, 10,
                cycle => { if (cycle == 2) console.Type("$GO\r\n"); });
            Assert.Equal(CPFStates.Init_Profile, next);
            Assert.False(SV.SurfaceOpsGo);      // taken: the next state that waits for $GO waits again
        }

        // A profile is counted and the MSC's ISUS and DURA configurations go to the science file; reaching
        // SV.MaxProfiles forces recovery, which the global check then carries out
        [Fact]
        public void initProfileCountsTheProfileCollectsMscConfigsAndForcesRecoveryAtMaxProfiles()
        {
            floatAtSurface();
            newLogs();
            InitProfile state = new InitProfile("Init Profile");
            SV.MaxProfiles = 5;
            SV.ProfileNum = 0;

            Assert.Equal(CPFStates.Start_of_Surface_Ops, run(state, CPFStates.Init_Profile, CPFStates.PreMission_Delay, 30));
            Assert.Equal(1, SV.ProfileNum);
            Assert.False(SV.ForceRecoveryState);
            string sci = readFile(newLogs() + ".sci");
            Assert.Contains("Profile start ISUS,", sci);
            Assert.Contains("Profile start DURA,", sci);
            // checkGlobalIssues starts from SV.NextState. Without forced recovery it keeps the
            // state that run returned.
            SV.NextState = CPFStates.Start_of_Surface_Ops;
            Assert.Equal(CPFStates.Start_of_Surface_Ops, state.checkGlobalIssues());

            // One below the limit, so this profile reaches it: 4 becomes 5 with MaxProfiles 5.
            SV.ProfileNum = SV.MaxProfiles - 1;
            Assert.Equal(CPFStates.Start_of_Surface_Ops, run(state, CPFStates.Init_Profile, CPFStates.Ascend, 30));
            Assert.Equal(SV.MaxProfiles, SV.ProfileNum);
            Assert.True(SV.ForceRecoveryState);
            Assert.Contains("max profiles", SV.ForceRecoveryReason.ToString());
            Assert.Equal(CPFStates.Recovery, state.checkGlobalIssues());
            // Reset so later tests do not start in recovery.
            SV.ForceRecoveryState = false;
        }

        // The bellows are moved to the surface-ops position, then the CP data are dumped
        [Fact]
        public void surfaceOpsSetBellowsMovesTheBellowsToItsPositionThenDumpCPData()
        {
            floatAtSurface();
            // Six points above the position, so the bellows must move down. The range below allows
            // up to 3 points of overshoot.
            FloatModel.BellowsPercent = MissionConfig.SOSetBellowsPosition + 6;
            SurfaceOpsSetBellows state = new SurfaceOpsSetBellows("Set Bellows");
            SV.ProfileNum = 1;

            Assert.Equal(CPFStates.Dump_CP_Data, run(state, CPFStates.Start_of_Surface_Ops, CPFStates.Init_Profile, 40));
            Assert.InRange(FloatModel.BellowsPercent, MissionConfig.SOSetBellowsPosition - 3, MissionConfig.SOSetBellowsPosition);
            Assert.Equal(0, FloatModel.JogVelocity);    // motor stopped at the position
        }

        // Binaverage, da and dah of the profile the CTD kept; dah's bins go to the science file
        [Fact]
        public void dumpCPDataUploadsTheBinnedProfileIntoTheScienceFileThenSurfaceOps()
        {
            floatAtSurface();
            newLogs();
            // a profile the CTD keeps: samples at 30 dbar, once a second while profiling
            FloatModel.PressureDbar = 30.0;
            SBE41CTD.startProfile();
            Thread.Sleep(3500);
            CTD1.Instance.sendStopProfile();
            FloatModel.PressureDbar = 0;
            // Runs the queue for 0.5 s. The condition never holds, so this only waits.
            TestFloat.waitFor(() => false, 0.5);

            DumpCPData state = new DumpCPData("Dump CPData");
            Assert.Equal(CPFStates.Surface_Ops, run(state, CPFStates.Dump_CP_Data, CPFStates.Start_of_Surface_Ops, 30));

            string closed = newLogs();
            string eng = readFile(closed + ".eng");
            Assert.Contains("Got good binaverage response", eng);
            Assert.Contains("Good da response", eng);
            Assert.Contains("Good dah response", eng);
            // the one 2 dbar bin around 30 dbar, as dah gives it: pressure (30 + 10) * 10 = 0x0190
            string[] sci = readFile(closed + ".sci").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains(sci, line => line.StartsWith("0190"));
        }

        // Surface samples, the MSC configurations at the profile's end, a GPS fix, the SBD status message sent,
        // an MT message read and acknowledged in the next SBD message; then ABD_Fast
        [Fact]
        public void surfaceOpsSamplesFixesSendsTheSbdMessageAndAcksTheMTMessage()
        {
            floatAtSurface();
            newLogs();
            IridiumModemDevice iridium = new IridiumModemDevice();
            iridium.QueueMT("$PARKTIME,5;");
            Devices.Attach("COM3", iridium);
            SV.ProfileNum = 2;
            SV.MaxProfiles = 15;
            SurfaceOps state = new SurfaceOps("Surface Ops");

            // one surface sample instead of five (each waits 25 s)
            var samplesToGet = typeof(SurfaceOps).GetField("numSurfaceSamplesToGet",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            object fiveSamples = samplesToGet.GetValue(null);
            samplesToGet.SetValue(null, 1);
            // Taken before the run, because Surface Ops closes these files and opens new ones.
            string profileFiles = EngrLogger.fileName.ToString();
            CPFStates next;
            try
            {
                next = run(state, CPFStates.Surface_Ops, CPFStates.Dump_CP_Data, 60);
            }
            finally
            {
                samplesToGet.SetValue(null, fiveSamples);
            }

            Assert.Equal(CPFStates.ABD_Fast, next);
            Assert.NotEqual(profileFiles, EngrLogger.fileName.ToString());     // the profile's files closed, new ones open
            string sci = readFile(profileFiles + ".sci");
            Assert.Contains("Starting Surface Optode and OCR Samples number 1 of 1", sci);
            Assert.Contains("Profile end ISUS,", sci);
            Assert.Contains("Lat,", sci);
            // the second SBD message acknowledges the MT message read by SBDRT
            Assert.NotNull(iridium.LastMOMessage);
            Assert.Contains(",ProfileNum,2", iridium.LastMOMessage);
            Assert.Contains(",ACK SBD", iridium.LastMOMessage);
            Assert.DoesNotContain("[ERROR]", iridium.LastMOMessage);
        }

        // ABD fast fills the inner bellows until the CTD reads the AB pressure threshold three times, then Descend;
        // on its timeout it goes on to ABD slow, which leaves the surface the same way
        [Fact]
        public void decreaseBuoyancyFastAndSlowLeaveTheSurfaceThenDescend()
        {
            floatAtSurface();
            SV.SbeTimerOn = true;       // the CTD's command-mode timer asks for pressures
            CTD1.Instance.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);
            try
            {
                ABDecreaseBuoyancyFast fast = new ABDecreaseBuoyancyFast("Decrease Buoyancy Fast");
                // Paced as Program paces it, so fill rates and CTD sample timing match the
                // firmware's loop.
                Assert.Equal(CPFStates.Descend, run(fast, CPFStates.ABD_Fast, CPFStates.Surface_Ops, 60, null, true));
                Assert.True(FloatModel.BellowsPercent > FloatModel.NeutralPercent);
                Assert.True(FloatModel.PressureDbar >= MissionConfig.ABPressureThreshold);
                Assert.Equal(0, FloatModel.JogVelocity);

                // Exit actions first, as Program runs them before a timeout action.
                fast.doExitActions(true);
                Assert.Equal(CPFStates.ABD_Slow, fast.doTimeoutAction());

                // slow: from where a timed-out fast leaves it, a little heavier than neutral, still at the surface
                double start = FloatModel.NeutralPercent + 5;
                FloatModel.BellowsPercent = start;
                FloatModel.PressureDbar = 0;
                // Wait until the filtered pressure is back below the threshold. Otherwise the slow
                // state could leave at once on the depth the fast state reached.
                TestFloat.waitFor(() => CTD1.Instance.SBE41LPF.RawPressure < MissionConfig.ABPressureThreshold, 5);
                ABDecreaseBuoyancySlow slow = new ABDecreaseBuoyancySlow("Decrease Buoyancy Slow");
                Assert.Equal(CPFStates.Descend, run(slow, CPFStates.ABD_Slow, CPFStates.ABD_Fast, 40, null, true));
                Assert.True(FloatModel.PressureDbar >= MissionConfig.ABPressureThreshold);
                Assert.True(FloatModel.BellowsPercent > start);
            }
            finally
            {
                // Stopped even when an assert fails, so the model does not keep jogging into the
                // next test.
                BuoyancyEngine.Instance.stopMotor();
            }
        }

        // Recovery holds the bellows at its position, sends an SBD message and leaves on $GO: to Init Profile before
        // the first profile, to ABD Fast later, also when the recovery was forced
        [Fact]
        public void recoveryHoldsTheBellowsSendsAnSbdMessageAndLeavesOnGo()
        {
            floatAtSurface();
            TestTerminal console = consoleUp();
            IridiumModemDevice iridium = new IridiumModemDevice();
            Devices.Attach("COM3", iridium);
            Recovery state = new Recovery("Recovery");

            // before the first profile: the message goes at once, the bellows go to the surface-ops position
            SV.ProfileNum = 0;
            FloatModel.BellowsPercent = MissionConfig.SOSetBellowsPosition + 5;
            bool typed = false;
            CPFStates next = run(state, CPFStates.Recovery, CPFStates.PreMission_Delay, 60, cycle =>
            {
                // $GO only after the message has gone and the bellows have stopped at or below the
                // position. Typed once.
                if (!typed && iridium.LastMOMessage != null && FloatModel.JogVelocity == 0
                    && FloatModel.BellowsPercent <= MissionConfig.SOSetBellowsPosition)
                {
                    console.Type("$GO\r\n");
                    typed = true;
                }
            });
            Assert.True(typed, "message " + iridium.LastMOMessage + ", bellows " + FloatModel.BellowsPercent);
            Assert.Equal(CPFStates.Init_Profile, next);
            Assert.Contains(",Recovery,", iridium.LastMOMessage);
            Assert.InRange(FloatModel.BellowsPercent, MissionConfig.SOSetBellowsPosition - 4, MissionConfig.SOSetBellowsPosition);

            // a forced recovery later in the mission: $GO still leaves it, to ABD Fast
            SV.ProfileNum = 3;
            setForcedRecovery(state, "test forced recovery");
            // Forced or not, $GO leaves Recovery. With ProfileNum above 0 it goes to ABD Fast.
            next = run(state, CPFStates.Recovery, CPFStates.Descend, 20, cycle => { if (cycle == 2) console.Type("$GO\r\n"); });
            Assert.Equal(CPFStates.ABD_Fast, next);
        }

        static void setForcedRecovery(StateBase state, string reason)
        {
            state.setForceRecovery(new StringBuilder(reason));
            Assert.True(SV.ForceRecoveryState);
        }
    }
}
