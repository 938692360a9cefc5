using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using CPF.Profile_States;
using HWModules;
using Microsoft.SPOT.Hardware;
using SensorModules;
using StandIns;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    // The profile states (Descend, Park, Anchor, StartCPMode, DeAnchor, Ascend), each state driven as Program's loop
    // drives it against the stand-ins, and the Profile rules they rest on (target pressure/PV, pressure band,
    // anchor detection, false-anchor exit). Mission: Mission.createStandardMission(85f, 2, 6, 0).
    public class ProfileStateTests
    {
        /// <summary>
        /// The drivers keep their serial ports in private static fields. Reading them tells setUp
        /// whether init already ran in this process, so each driver is initialised only once.
        /// </summary>
        static readonly FieldInfo ctdPort = typeof(SBE41CTD).GetField("SBE41Port", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo elmoPort = typeof(Elmo).GetField("ElmoPort", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Always the same instance, so filter state and timers carry from one test to the next
        /// unless setUp resets them.
        /// </summary>
        static CTD1 ctd { get { return CTD1.Instance; } }

        // Reaches Profile's protected rules as a state does.
        class Probe : Profile
        {
            /// <summary>
            /// Entry and exit go through Profile's basic actions, so tests see the same bookkeeping
            /// a real state does.
            /// </summary>
            public override int doStateEntryActions() { return basicStateEntry(); }
            public override int doStateActions() { return RetState.OK; }
            public override CPFStates checkEvents() { return SV.CurrentState; }
            public override int doExitActions(bool timedOut) { return basicStateExit(timedOut); }
            public override CPFStates doTimeoutAction() { return SV.CurrentState; }

            public static double targetPressure() { return getTargetPressure(); }
            public static double targetPV() { return getTargetPV(); }
            // the PV set point setPV gives at this CTD pressure
            public double pvAt(double pressure)
            {
                // This is the same call setUp uses to prime the filter, so setPV works from this
                // pressure alone and not a blend with the last one.
                ctd.LPFPressure(pressure, now(), MissionConfig.SBE41CommandModeSamplePeriod, true);
                setPV();
                return SV.PVSetPoint;
            }
            public bool anchored() { return checkAnchorConditions(); }
        }

        /// <summary>
        /// Machine time in seconds as a double. For example, 25,000,000 ticks / 10,000,000 gives
        /// 2.5 s.
        /// </summary>
        static double now() { return Utility.GetMachineTime().Ticks / (double)TimeSpan.TicksPerSecond; }

        // The float as the state before leaves it: logs open, standard mission, drivers initialised once,
        // the float model at this pressure and bellows, the CTD sampling in command mode (or CP mode), the LPF primed.
        static void setUp(double pressure, double bellowsAboveNeutral, double seaFloor, bool cpMode = false)
        {
            // Logs open once per process; later calls reuse the open files.
            if (!EngrLogger.engFileOpen)
            {
                EngrLogger.init(new StringBuilder("ProfileStateTests"));
                SciLogger.openNewFiles();
            }
            // The mission is rebuilt on every call because tests shorten park times in its tables.
            // That way one test's times never reach the next.
            Mission.createStandardMission(85f, 2, 6, 0);
            SV.SbeTimerOn = true;
            SV.RunPVPID = false;
            SV.InCPMode = false;
            SV.ProfileNum = 2;
            SV.PressureTableNum = 0;
            SV.BellowsAtLowerLimit = SV.BellowsAtUpperLimit = false;
            // init opens the port, so it is called only when the port is still closed.
            if (!((SerialPort)elmoPort.GetValue(null)).IsOpen)
                BuoyancyEngine.Instance.init();
            if (!((SerialPort)ctdPort.GetValue(null)).IsOpen)
                ctd.init();
            // Stops motion and a CTD profile left running by an earlier test.
            BuoyancyEngine.Instance.stopMotor();
            ctd.sendStopProfile();

            FloatModel.NeutralPercent = 50.0;
            // Bellows are set relative to a neutral point of 50%. For example, 15 gives 65% and
            // -15 gives 35%.
            FloatModel.BellowsPercent = 50.0 + bellowsAboveNeutral;
            FloatModel.SeaFloorDbar = seaFloor;
            FloatModel.PressureDbar = pressure;

            ctd.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);
            if (cpMode)
            {
                // The command-mode timer has to be confirmed stopped before the CP profile starts,
                // so the two modes never sample together.
                ctd.stopCommandModeTimer();
                Assert.True(TestFloat.waitFor(() => SBE41CTD.SBE41TimerStopped, 5));
                SBE41CTD.startProfile();
                SV.InCPMode = true;
            }
            // Replies still queued from before are handled now, so none of them overwrite the
            // primed filter afterwards.
            drainQueue();
            // The sample period has to match the mode the CTD is left in.
            ctd.LPFPressure(pressure, now(), cpMode ? MissionConfig.SBE41CPSamplePeriod : MissionConfig.SBE41CommandModeSamplePeriod, true);
            // A fresh time stamp gives sample() and anchor counting a known starting point.
            SV.PressureTimeStamp = Utility.GetMachineTime();
        }

        static void drainQueue()
        {
            Thread.Sleep(200);
            while (MessageQueue.Instance.Count > 0)
                MessageQueue.Instance.processQMaxLimit();
        }

        // Program's loop for one state: entry actions once, then state actions, events and the queue each cycle
        // until the state names another one or the time is up. eachCycle looks at the float after every cycle.
        static CPFStates run(StateBase state, CPFStates current, CPFStates past, double seconds, Action eachCycle = null)
        {
            // These are set as the loop sets them. NextState equal to current means no transition
            // is pending at entry.
            SV.PastState = past;
            SV.CurrentState = current;
            SV.NextState = current;
            SV.CurrentStateName = state.stateName;
            state.doStateEntryActions();
            Stopwatch sw = Stopwatch.StartNew();
            CPFStates next = current;
            // When time runs out the current state comes back, so the caller's assert on the
            // expected next state fails.
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                state.doStateActions();
                next = state.checkEvents();
                MessageQueue.Instance.processQ();
                // eachCycle also runs on the cycle that names a new state, so the float is
                // observed at the transition itself.
                if (eachCycle != null) eachCycle();
                if (next != current) break;
                Thread.Sleep(100);
            }
            return next;
        }

        // one CTD pressure from the stand-in (fp), handled by the message queue
        static void sample(double pressure)
        {
            FloatModel.PressureDbar = pressure;
            // Waits for a new time stamp, so the queue has handled this pressure before the caller
            // checks anything.
            TimeSpan last = SV.PressureTimeStamp;
            ctd.sendFastPressure();
            Assert.True(TestFloat.waitFor(() => SV.PressureTimeStamp != last, 5), "no CTD pressure");
        }

        /// <summary>
        /// With the timer stopped, only the pressures a test sends arrive. Timer samples would add
        /// time stamps and counts of their own.
        /// </summary>
        static void silenceCommandModeTimer()
        {
            ctd.stopCommandModeTimer();
            Assert.True(TestFloat.waitFor(() => SBE41CTD.SBE41TimerStopped, 5));
            drainQueue();
        }

        // The PV PID fills the bellows so the float sinks, the float glides at the descend PV, and Descend
        // ends in Park at the park pressure.
        [Fact]
        public void descendSinksUnderPVControlGlidesAndParksAtTheParkPressure()
        {
            setUp(77.0, 15.0, 200.0);
            bool pumped = false, glided = false;
            Descend descend = new Descend("Descend");
            try
            {
                CPFStates next = run(descend, CPFStates.Descend, CPFStates.ABD_Fast, 80, () =>
                {
                    // pumped counts only while the PID runs and the motor jogs at a negative
                    // velocity.
                    pumped |= SV.RunPVPID && FloatModel.JogVelocity < 0;
                    // A glide counts only after pumping has been seen. It needs the PID off, the
                    // motor still and the valve closed.
                    glided |= pumped && !SV.RunPVPID && FloatModel.JogVelocity == 0 && !FloatModel.ValveOpen;
                });
                Assert.Equal(CPFStates.Park, next);
                Assert.True(pumped, "the PV PID never filled the bellows");
                Assert.True(glided, "no glide: motor stopped, valve closed, PID off");
                Assert.True(ctd.SBE41LPF.RawPressure >= 85.0);
            }
            finally
            {
                descend.doExitActions(false);
            }
        }

        // Park holds the park pressure in band (PV set point 0 under the PID), samples the MSC, and after
        // the park period goes on by the descend table (one entry: StartCPMode).
        [Fact]
        public void parkHoldsInBandSamplesAndEndsAfterTheParkPeriod()
        {
            setUp(85.0, 0.0, 200.0);
            // The period is cut to 8 s. The next setUp rebuilds the table, so there is nothing to
            // restore.
            Mission.descendTable[0].parkTime = TimeSpan.FromSeconds(8);
            TimeSpan delay = StateBase.instrumentTimerDelay;
            // instrumentTimerDelay is static, so the shorter delay lets samples happen inside the
            // run and is put back in finally.
            StateBase.instrumentTimerDelay = TimeSpan.FromSeconds(1);
            bool held = false, sampled = false;
            Park park = new Park("Park");
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                CPFStates next = run(park, CPFStates.Park, CPFStates.Descend, 30, () =>
                {
                    held |= SV.RunPVPID && Profile.InBand && SV.PVSetPoint == 0.0;
                    sampled |= SciLogger.isPHandNO3Done() > 0;
                });
                Assert.Equal(CPFStates.StartCPMode, next);
                Assert.True(sw.Elapsed.TotalSeconds >= 8.0, "left before the park period");
                Assert.True(held, "not held in band");
                Assert.True(sampled, "no pH and NO3 sample");
                // The descend table moved from entry 0 to entry 1.
                Assert.Equal(1, SV.PressureTableNum);
            }
            finally
            {
                StateBase.instrumentTimerDelay = delay;
                park.doExitActions(false);
            }

            // parked at an ascend station: the period ends before the pH and NO3 samples are in; Park waits for them
            // and then goes on to the next station, the table moved on once
            setUp(85.0, 0.0, 200.0);
            Mission.ascendTable[0].parkTime = TimeSpan.FromSeconds(1);
            // Ending the sample cycle leaves the pH and NO3 samples outstanding, so the 1 s period
            // runs out first.
            SciLogger.endSampleCycle();
            park = new Park("Park");
            try
            {
                Assert.Equal(CPFStates.Park, run(park, CPFStates.Park, CPFStates.Ascend, 2.5));
                // Once both samples are marked in, the next check leaves Park.
                SciLogger.pHSampleIn = SciLogger.NO3SampleIn = true;
                Assert.Equal(CPFStates.Ascend, park.checkEvents());
            }
            finally
            {
                park.doExitActions(false);
            }
            // Exit actions do not move the table a second time.
            Assert.Equal(1, SV.PressureTableNum);

            // a park left before its period ends: its timer does not end the next profile's park
            setUp(85.0, 0.0, 200.0);
            Mission.descendTable[0].parkTime = TimeSpan.FromSeconds(2);
            park = new Park("Park");
            SV.PastState = CPFStates.Descend;
            SV.CurrentState = CPFStates.Park;
            // Park is entered with the 2 s period and left at once, before the period ends.
            park.doStateEntryActions();
            park.doExitActions(false);
            SV.ProfileNum = 3;
            Mission.descendTable[0].parkTime = TimeSpan.FromSeconds(5);
            // Samples are marked in so that only a timer could end this park. A 2 s timer left
            // from the earlier entry would end it inside the 3 s run.
            SciLogger.pHSampleIn = SciLogger.NO3SampleIn = true;
            try
            {
                Assert.Equal(CPFStates.Park, run(park, CPFStates.Park, CPFStates.Descend, 3));
            }
            finally
            {
                park.doExitActions(false);
            }
        }

        // On the sea floor Anchor stops the CTD's command-mode sampling, samples the MSC and after the anchor
        // period (getParkTime(): the descend table's park time after Descend, ProfileNum != 1) goes to StartCPMode.
        [Fact]
        public void anchorOnTheBottomSamplesAndEndsInStartCPMode()
        {
            setUp(40.0, 5.0, 40.0);
            Mission.descendTable[0].parkTime = TimeSpan.FromSeconds(8);
            TimeSpan delay = StateBase.instrumentTimerDelay;
            StateBase.instrumentTimerDelay = TimeSpan.FromSeconds(1);
            bool sampled = false;
            // Anchor takes its period from the descend table, shortened to 8 s above.
            Anchor anchor = new Anchor("Anchor", Mission.descendTable[0].parkTime);
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                CPFStates next = run(anchor, CPFStates.Anchor, CPFStates.Descend, 30, () =>
                {
                    sampled |= SciLogger.isPHandNO3Done() > 0;
                });
                Assert.Equal(CPFStates.StartCPMode, next);
                Assert.True(sw.Elapsed.TotalSeconds >= 8.0, "left before the anchor period");
                Assert.True(sampled, "no pH and NO3 sample");
                // The flag shows Anchor asked for the command-mode timer to stop.
                Assert.True(SBE41CTD.stopSBE41Timer, "CTD command-mode timer not stopped");
            }
            finally
            {
                StateBase.instrumentTimerDelay = delay;
                anchor.doExitActions(false);
            }

            // back on the bottom in the same profile (after a false anchor, its samples in) with the anchor period
            // used up: Anchor ends at once
            SciLogger.pHSampleIn = SciLogger.NO3SampleIn = true;
            try
            {
                // The same Anchor instance is reused, so its period counts as already spent.
                Assert.Equal(CPFStates.StartCPMode, run(anchor, CPFStates.Anchor, CPFStates.Descend, 2));
            }
            finally
            {
                anchor.doExitActions(false);
            }
        }

        // StartCPMode wakes the CTD (CR/LF), starts its profile, and after Anchor opens the valve for DeAnchor.
        [Fact]
        public void startCPModeStartsTheCTDProfileAndGoesToDeAnchorAfterAnchor()
        {
            setUp(40.0, 0.0, 40.0);
            StartCPMode startCP = new StartCPMode("Start CP Mode");
            try
            {
                // The past state Anchor is what sends StartCPMode on to DeAnchor and opens the
                // valve.
                CPFStates next = run(startCP, CPFStates.StartCPMode, CPFStates.Anchor, 20);
                Assert.Equal(CPFStates.DeAnchor, next);
                Assert.True(SV.InCPMode);
                Assert.True(FloatModel.ValveOpen);
                // the CTD now sends a sample every second
                drainQueue();
                TimeSpan last = SV.PressureTimeStamp;
                Assert.True(TestFloat.waitFor(() => SV.PressureTimeStamp != last, 3), "no CP-mode samples");
            }
            finally
            {
                ctd.sendStopProfile();
                SV.InCPMode = false;
                BuoyancyEngine.Instance.stopMotor();
            }
        }

        // DeAnchor empties the bellows at DeanchorJV until the float rises off the bottom, then Ascend.
        [Fact]
        public void deAnchorLeavesTheBottomAndGoesToAscend()
        {
            // DeAnchor follows StartCPMode, so the CTD already has to be profiling.
            setUp(40.0, 0.0, 40.0, cpMode: true);
            Deanchor deanchor = new Deanchor("DeAnchor");
            try
            {
                CPFStates next = run(deanchor, CPFStates.DeAnchor, CPFStates.StartCPMode, 80);
                Assert.Equal(CPFStates.Ascend, next);
                // The filtered rise rate crossed DeanchorVelocityLimit, which is what signals
                // leaving the bottom.
                Assert.True(ctd.lpfResults.slope > MissionConfig.DeanchorVelocityLimit);
                Assert.True(FloatModel.PressureDbar < 40.0, "still on the bottom");
                Assert.True(FloatModel.BellowsPercent < 50.0, "bellows not emptied");
            }
            finally
            {
                deanchor.doExitActions(false);
                ctd.sendStopProfile();
                SV.InCPMode = false;
            }
        }

        // Ascend under the PV PID samples at each ascend-table station it passes and ends at the CP cut-off
        // in Init_Profile, stopping the CTD profile.
        [Fact]
        public void ascendSamplesAtStationsAndEndsAtTheCutoff()
        {
            // The float starts just above the cut-off with the bellows 15% below neutral, with the
            // CTD profiling.
            setUp(6.0, -15.0, 200.0, cpMode: true);
            bool pid = false;
            Ascend ascend = new Ascend("Ascend");
            try
            {
                CPFStates next = run(ascend, CPFStates.Ascend, CPFStates.DeAnchor, 80, () =>
                {
                    pid |= SV.RunPVPID && SV.PVSetPoint > 0.0;
                });
                Assert.Equal(CPFStates.Init_Profile, next);
                Assert.True(pid, "PV PID not run toward the ascend PV");
                // The float ends within 0.5 dbar below the cut-off.
                Assert.True(ctd.SBE41LPF.RawPressure < MissionConfig.CpPressureCutoff + 0.5);
                // the 5 dbar station was passed: table index 16 -> 17
                Assert.Equal(Mission.ascendTable.Length - 1, SV.PressureTableNum);
                // the CTD profile was stopped
                drainQueue();
                TimeSpan last = SV.PressureTimeStamp;
                // With the profile stopped, no new time stamp arrives within 2.5 s.
                Assert.False(TestFloat.waitFor(() => SV.PressureTimeStamp != last, 2.5), "CTD still profiling");
            }
            finally
            {
                BuoyancyEngine.Instance.stopMotor();
                ctd.sendStopProfile();
                SV.InCPMode = false;
            }

            // a park pressure off the 5 dbar grid: stations 87 ... 2 dbar; Ascend starts shallower than all of them
            setUp(1.0, -15.0, 200.0);
            // This replaces the 85 dbar mission setUp built, and finally puts it back for the
            // tests after this one.
            Mission.createStandardMission(87f, 2, 6, 0);
            ascend = new Ascend("Ascend");
            SV.PastState = CPFStates.DeAnchor;
            SV.CurrentState = CPFStates.Ascend;
            try
            {
                ascend.doStateEntryActions();
                // Starting shallower than every station, entry moves the index straight to the
                // last one.
                Assert.Equal(Mission.ascendTable.Length - 1, SV.PressureTableNum);
            }
            finally
            {
                ascend.doExitActions(false);
                BuoyancyEngine.Instance.stopMotor();
                Mission.createStandardMission(85f, 2, 6, 0);
            }
        }

        // getTargetPressure and getTargetPV: descend table in Descend, ascend table in Ascend (PV index clamped to the
        // table), descend table entry 0 in Park whatever the index, and an exception in any other state.
        [Fact]
        public void targetPressureAndPVFollowTheStatesTable()
        {
            Mission.createStandardMission(85f, 2, 6, 0);
            SV.PressureTableNum = 0;
            SV.CurrentState = CPFStates.Descend;
            Assert.Equal(85.0, Probe.targetPressure());
            // The value is compared to 5 decimal places because the table stores PV as float.
            Assert.Equal(-0.20, Probe.targetPV(), 5);

            SV.CurrentState = CPFStates.Ascend;
            SV.PressureTableNum = 3;
            Assert.Equal(70.0, Probe.targetPressure());
            Assert.Equal(0.10, Probe.targetPV(), 5);
            // An index past the end is clamped, and the clamped value is written back to
            // SV.PressureTableNum.
            SV.PressureTableNum = Mission.ascendTable.Length + 2;
            Assert.Equal(0.10, Probe.targetPV(), 5);
            Assert.Equal(Mission.ascendTable.Length - 1, SV.PressureTableNum);

            SV.CurrentState = CPFStates.Park;
            SV.PressureTableNum = 5;
            Assert.Equal(85.0, Probe.targetPressure());
            Assert.Equal(-0.20, Probe.targetPV(), 5);

            SV.CurrentState = CPFStates.Anchor;
            // Throws<Exception> needs exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => Probe.targetPressure());
            Assert.Throws<Exception>(() => Probe.targetPV());
        }

        // checkPressureBand through setPV: in band (IB) 0, near (OB) the approach velocity toward the set point,
        // outside the descend PV toward it; with no park time the table's PV whatever the band.
        [Fact]
        public void pressureBandGivesZeroApproachOrTablePV()
        {
            setUp(85.0, 0.0, 200.0);
            Probe probe = new Probe();
            SV.CurrentState = CPFStates.Descend;
            SV.PastState = CPFStates.ABD_Fast;
            SV.PressureTableNum = 0;

            // 85.5 is 0.5 dbar off the 85 dbar target, which is in band, so the PV is 0.
            Assert.Equal(0.0, probe.pvAt(85.5));
            Assert.True(Profile.InBand);
            Assert.Equal("In Band", Profile.ProfileState.ToString());
            // The band edge itself, target minus IB, still counts as in band.
            Assert.Equal(0.0, probe.pvAt(85.0 - BuoyancyEngine.IB));

            // 3 dbar shallower than the target gives the approach velocity toward greater pressure
            // (negative). 3 dbar deeper gives the same speed positive.
            Assert.Equal(-MissionConfig.ApproachVelocity, probe.pvAt(82.0));
            Assert.False(Profile.InBand);
            Assert.Equal("Approach Band", Profile.ProfileState.ToString());
            Assert.Equal(MissionConfig.ApproachVelocity, probe.pvAt(88.0));

            // 15 dbar off the target gives the descend table's PV, with the sign pointing toward
            // the target.
            Assert.Equal(-0.20, probe.pvAt(70.0), 5);
            Assert.Equal("Outside Band", Profile.ProfileState.ToString());
            Assert.Equal(0.20, probe.pvAt(95.0), 5);

            // ascend stations have no park time: the table PV even at the station's pressure
            SV.CurrentState = CPFStates.Ascend;
            SV.PastState = CPFStates.DeAnchor;
            SV.PressureTableNum = 3;
            // 0.2 dbar from the 70 dbar station still gives the table PV, because ascend entries
            // have no park time.
            Assert.Equal(0.10, probe.pvAt(70.2), 5);
            Assert.False(Profile.InBand);
            Assert.Equal("Outside Band", Profile.ProfileState.ToString());
        }

        // checkAnchorConditions: only deeper than AnchorPressureMinimum, one count per new CTD pressure with a low
        // Diff2Velocity, a moving pressure starts the count over, AnchorPressureCountThreshold counts detect the bottom.
        [Fact]
        public void anchorDetectionCountsStillSamplesOnNewPressuresOnly()
        {
            setUp(3.0, 0.0, 200.0);
            silenceCommandModeTimer();
            Probe probe = new Probe();
            SV.PastState = CPFStates.ABD_Fast;
            SV.CurrentState = CPFStates.Descend;
            // Entry actions start the anchor count from zero.
            probe.doStateEntryActions();

            // still, but shallower than the minimum
            for (int i = 0; i < 4; i++) { sample(3.0); Assert.False(probe.anchored()); }

            // Diff2Velocity needs three samples at the new pressure before it reads still, so the
            // first count comes after the third.
            for (int i = 0; i < 3; i++) sample(40.0);
            Assert.False(probe.anchored());     // 1
            Assert.False(probe.anchored());     // same pressure time stamp: not counted
            Assert.False(probe.anchored());
            sample(40.0);
            Assert.False(probe.anchored());     // 2
            sample(41.0);
            Assert.False(probe.anchored());     // moving: count back to 0
            sample(41.0);
            Assert.False(probe.anchored());     // still moving over the Diff2 span
            sample(41.0);
            Assert.False(probe.anchored());     // 1
            sample(41.0);
            Assert.False(probe.anchored());     // 2
            // The PID is turned on here to show that detection turns it off and stops the motor.
            SV.RunPVPID = true;
            sample(41.0);
            Assert.True(probe.anchored());      // 3: bottom
            Assert.False(SV.RunPVPID);
            Assert.Equal(0, FloatModel.JogVelocity);
        }

        // Anchor's false-anchor exit: falseAnchorCountThreshold (3) successive cycles with the pressure
        // ExitAnchorPressureThreshold away from the anchor pressure send the float back to Descend; a cycle back
        // near it starts the count over.
        [Fact]
        public void falseAnchorGoesBackToDescendAfterThreePressureDepartures()
        {
            setUp(40.0, 0.0, 200.0);
            silenceCommandModeTimer();
            sample(40.0);
            Anchor anchor = new Anchor("Anchor", Mission.descendTable[0].parkTime);
            SV.PastState = CPFStates.Descend;
            SV.CurrentState = CPFStates.Anchor;
            try
            {
                // Entry takes the filtered 40 dbar as the anchor pressure.
                anchor.doStateEntryActions();
                drainQueue();
                Assert.Equal(CPFStates.Anchor, anchor.checkEvents());
                // 46 is 6 dbar away from the anchor pressure. Each checkEvents is one cycle and
                // counts again without a new sample, unlike anchor detection.
                sample(46.0);
                Assert.Equal(CPFStates.Anchor, anchor.checkEvents());
                Assert.Equal(CPFStates.Anchor, anchor.checkEvents());
                sample(42.0);
                Assert.Equal(CPFStates.Anchor, anchor.checkEvents());   // back near: count over
                // 34 is 6 dbar on the other side. Departures in either direction count, and the
                // third successive cycle goes to Descend.
                sample(34.0);
                Assert.Equal(CPFStates.Anchor, anchor.checkEvents());
                Assert.Equal(CPFStates.Anchor, anchor.checkEvents());
                Assert.Equal(CPFStates.Descend, anchor.checkEvents());
            }
            finally
            {
                anchor.doExitActions(false);
            }
        }
    }
}
