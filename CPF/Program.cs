using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using SWModules;
using HWModules;
using SensorModules;
using CPF.Profile_States;
using CPF.Surface_States;
using CPF;
using SV = SWModules.SV;

namespace CPF
{
    public partial class Program
    {
        #region program variables
        // *** Begin variables ***

        // CPf StateBase classes. The entries indexed into this array must
        // match up in index and order with the CPFStates enumeratrion #
        // in sw/SwModules/StaticVariables.cs

        // CPF-wide buffer for formatting strings. Avoids creating lots
        // of StringBuilder objects on the heap.
        private static StringBuilder sbTemp = new StringBuilder(512);

        /// <summary>
        /// Checked by both the outer and the inner state loops; clearing it ends the mission after
        /// the current cycle.
        /// </summary>
        private static bool MissionRun = true;
        private static double MaxPressureThisProfile;
        public static int dumpCPExceptionCounter = 0;

        /// <summary>
        /// One slot per CPFStates value up to cpfStatesLength. A slot left null throws as soon as
        /// the loop indexes it.
        /// </summary>
        private static StateBase[] cpfStatesArray = new StateBase[(int)CPFStates.cpfStatesLength];


        /// <summary>
        /// Set at class initialization, so the first global-issue check comes about 5 s after
        /// start.
        /// </summary>
        private static TimeSpan lastCGICheckTime = Utility.GetMachineTime();
        private static readonly TimeSpan CGICheckPeriod = new TimeSpan(0, 0, 5);
        #endregion

        public static bool missionRun
        {
            get
            {
                return MissionRun;
            }

            set
            {
                MissionRun = value;
            }
        }

        public static double maxPressureThisProfile { get => MaxPressureThisProfile; set => MaxPressureThisProfile = value; }

        public static void Main()
        {
            try
            {
                // Initialize the motherboard
                MotherBoard motherboard = MotherBoard.Instance;
                // Turn on the 12V Sw power to test motherboard
                motherboard.Enable12V();
                motherboard.Enable5V();

                // Set the system time from the RTC
                #region Set the system time from the RTC
                Utility.SetLocalTime(GHI.Processor.RealTimeClock.GetDateTime());
                #endregion

                // Initialize the Queue for Events
                var queue = MessageQueue.Instance;

                // Initialize the serial port communications with the Bluetooth module
                BTConsole btConsole = BTConsole.Instance;
                btConsole.powerUp(); 

                // Check the factory mode "jumper" to see if we should
                // run the factory test or the float
                FactoryModeTestAndRun(motherboard, btConsole);
                // Just to make debugging a little more deterministic
                Debug.GC(true);
                Thread.Sleep(3000);
                // Drains messages queued during power-up and factory mode.
                queue.processQ();

                #region open engrLogger file
                // A logger failure does not stop start-up; it is only recorded in
                // SV.FailedInitialization.
                try
                {
                    // Let's log that we're just begining initialization
                    sbTemp.Clear().Append("Init Platform");
                    // Initialze the engineering logger
                    EngrLogger.init(sbTemp);
                    SciLogger.openNewFiles();
                }
                catch
                {
                    //Error here should be the only reason for not logging data
                    Debug.Print("Engr Logger failed initialization");
                    SWModules.SV.FailedInitialization = true;
                }
                #endregion

                SendWelcomeMessage(btConsole);

                #region Create Standard Mission and arrays
                // Log that we're entering this phase
                EngrLogger.Comment("Creating Mission");
                // Create the standard mission
                Mission.createStandardMission(Mission.stdParkDepth, Mission.stdParkSamplePeriodMinutes, Mission.stdParkTimeHours, Mission.stdParkTimeMinutes);
                // Save a copy of the mission descriptor for reference
                Mission.documentMission();
                #endregion

                // Instantiate CPFStates and load the states into the state array
                // Corresponding state numbers can be found in the CPFStates enumeration in StaticVariables.cs
                // State consructors have 2 paramters, state name and next state/default timeout state
                // Do not duplicate state classes in the array, state variables are defined in the StateBase object
                // Instantiate CPFStates here:

                cpfStatesArray[(int)CPFStates.SM_Not_Running] = new InitMission("SM Not Running");
                cpfStatesArray[(int)CPFStates.Init_Mission] = new InitMission("Init Mission");
                cpfStatesArray[(int)CPFStates.Init_Profile] = new InitProfile("Init Profile");
                cpfStatesArray[(int)CPFStates.Descend] = new Descend("Descend");
                cpfStatesArray[(int)CPFStates.Ascend] = new Ascend("Ascend");
                cpfStatesArray[(int)CPFStates.Start_of_Surface_Ops] = new SurfaceOpsSetBellows("Set Bellows");
                cpfStatesArray[(int)CPFStates.Surface_Ops] = new SurfaceOps("Surface Ops");
                cpfStatesArray[(int)CPFStates.PreMission_Delay] = new PreMissionDelay("PreMission Delay");
                cpfStatesArray[(int)CPFStates.Dump_CP_Data] = new DumpCPData("Dump CPData");
                cpfStatesArray[(int)CPFStates.ABD_Fast] = new ABDecreaseBuoyancyFast("Decrease Buoyancy Fast");
                cpfStatesArray[(int)CPFStates.ABD_Slow] = new ABDecreaseBuoyancySlow("Decrease Buoyancy Slow");
                cpfStatesArray[(int)CPFStates.Park] = new Park("Park");
                // Needs Mission.descendTable to have at least one entry; otherwise the outer catch
                // ends the program before the run loop.
                cpfStatesArray[(int)CPFStates.Anchor] = new Anchor("Anchor", Mission.descendTable[0].parkTime);
                cpfStatesArray[(int)CPFStates.DeAnchor] = new Deanchor("DeAnchor");
                cpfStatesArray[(int)CPFStates.StartCPMode] = new StartCPMode("Start CP Mode");
                cpfStatesArray[(int)CPFStates.Recovery] = new Recovery("Recovery");
                cpfStatesArray[(int)CPFStates.Exit] = new Exit("Exit");

                // Initialize the current state before trying to restore the last known state
                SWModules.SV.CurrentState = CPFStates.SM_Not_Running;
                // Gives LoadLastState a name to log if the restored state differs.
                SWModules.SV.CurrentStateName = cpfStatesArray[(int)SWModules.SV.CurrentState].stateName;

                // Attempt to restore last known state from flash
                LoadLastState();

                // Also set the next state to the current state
                SWModules.SV.NextState = SWModules.SV.CurrentState;

                // Initialize past state to a nonsene value so that a state constructor will
                // be called on entering run loop each time.
                SWModules.SV.PastState = default(CPFStates);

                // Setup key objects/methods in BT Console that can't be accessed in constructor, 
                btConsole.DescendTable = Mission.descendTable[0];

                #region Init GPS
                // Intialize the GPS - this also synchronizes the system and RTC times
                // to GPS time
                sbTemp.Clear().Append("Initializing GPS and synching time");
                EngrLogger.writeToColumns(sbTemp);
                GPS1 gps1 = GPS1.Instance;
                motherboard.EnableChannelPower(15);
                Thread.Sleep(1000);
                gps1.synchToGPSTime();
                // Process the queue, because otherwise the scilog messages only
                // show up after all the GPS has been read.
                queue.processQMaxLimit();
                // Disable the Watchdog timer; diagnostic for now.
                GHI.Processor.Watchdog.Disable();
                #endregion
                #region Init Buoyancy Engine
                // Intialize the BuoyancyEngine - this also checks to see if the current
                // temperature will freeze the buoyancy engine
                sbTemp.Clear().Append("Initializing Buoyancy Engine");
                EngrLogger.writeToColumns(sbTemp);
                // Enable the channel power for the buoyancy engine and ALL the sensors
                motherboard.EnableChannelPower(2);
                BuoyancyEngine.Instance.init();


                // process the queue to handle any messages from gps and st engine
                queue.processQMaxLimit();
                #endregion
                // force state to init mission at start of mission
                SWModules.SV.CurrentState = CPFStates.Init_Mission;
                SWModules.SV.CurrentStateName = cpfStatesArray[(int)SWModules.SV.CurrentState].stateName;
                HWModules.EngrLogger.CurrentState = cpfStatesArray[(int)SWModules.SV.CurrentState].stateName;
                SWModules.SV.NextState = SWModules.SV.CurrentState;
                // Set to a value other than CurrentState so the first pass sees a state change.
                SWModules.SV.PastState = CPFStates.SM_Not_Running;

                SWModules.SV.MissionStartTime = DateTime.Now;
                sbTemp.Clear();
                sbTemp.Append("Mission start time ([d.]hh:mm:ss): ");
                sbTemp.Append(SWModules.SV.MissionStartTime);
                HWModules.EngrLogger.Comment(sbTemp.ToString());

                // Log any times in it should have exited in past states..
                cpfStatesArray[(int)SWModules.SV.CurrentState].checkSystemData(false);





                #region Main "Forever" loop
                // *** Main forever loop- this is the main state loop. It will stay
                // within this loop until we exit (a @@ message to reboot).
                while (missionRun)
                {
                    try
                    {
                        // Install the ExecutionConstraint timeout
                        // This should NEVER occur
                        ExecutionConstraint.Install(cpfStatesArray[(int)SWModules.SV.CurrentState].ECTimeout, 0);

                        #region LogStates
                        // Log the Event, State/s
                        sbTemp.Clear();
                        sbTemp.Append(cpfStatesArray[(int)SWModules.SV.CurrentState].stateName);
                        sbTemp.Append(": Setting Execution Constraint = ");
                        sbTemp.Append(cpfStatesArray[(int)SWModules.SV.CurrentState].ECTimeout.ToString());
                        EngrLogger.writeToColumns(sbTemp);
                        #endregion

                        // Loop in here until something causes an exit
                        // Check if state needs to do entry initialization
                        do
                        {
                            // Start of this cycle, used by the pacer below.
                            TimeSpan cycleStartTime = Utility.GetMachineTime();
                            if (SWModules.SV.DoStateEntry)
                            {
                                cpfStatesArray[(int)SWModules.SV.CurrentState].doStateEntryActions();
                            }

                            // Execute the "run" actions for the state
                            cpfStatesArray[(int)SWModules.SV.CurrentState].doStateActions();

                            // Check to see if any events have occurred or timeouts have happened
                            // (unless a console @@ read earlier in this cycle has already set the next state)
                            if (SWModules.SV.NextState == SWModules.SV.CurrentState)
                                SWModules.SV.NextState = cpfStatesArray[(int)SWModules.SV.CurrentState].checkEvents();

                            #region State Exit Preparation
                            // Process the event queue 
                            queue.processQ();

                            // Check to see if we need to look at a global issue
                            if ((Utility.GetMachineTime() - lastCGICheckTime) > CGICheckPeriod)
                            {
                                // The Surface_Ops instance checks global issues whatever the
                                // current state is. Its result replaces what checkEvents chose.
                                SV.NextState = cpfStatesArray[(int)CPFStates.Surface_Ops].checkGlobalIssues();
                                lastCGICheckTime = Utility.GetMachineTime();
                            }

                            // Normal exits run with timedOut false here; the exception path runs
                            // them with true in handleExceptions.
                            if (SWModules.SV.NextState != SWModules.SV.CurrentState)
                            {
                                // Do the state exit actions
                                queue.processQMaxLimit();
                                // Exit with no exception
                                cpfStatesArray[(int)SWModules.SV.CurrentState].doExitActions(false);
                            }
                            #endregion
                            // keep the state machine to its cycle period
                            StateBase.StateMachinePacer(cycleStartTime);
                        }
                        while (SWModules.SV.NextState == SWModules.SV.CurrentState && missionRun);
                    }
                    catch (Exception e)
                    {
                        // Yep, handling exceptions here.
                        handleExceptions (e);
                    }

                    #region State transition
                    //Turn off the execution consraint
                    ExecutionConstraint.Install(-1, 0);
                    // Saved before CurrentState changes; Park and StartCPMode branch on it. A
                    // retry into the same state makes PastState equal to that state.
                    SWModules.SV.PastState = SWModules.SV.CurrentState;
                    SWModules.SV.CurrentState = SWModules.SV.NextState;
                    SWModules.SV.CurrentStateName = cpfStatesArray[(int)SWModules.SV.CurrentState].stateName;
                    HWModules.EngrLogger.CurrentState = cpfStatesArray[(int)SWModules.SV.CurrentState].stateName;
                    SciLogger.CurrentState = cpfStatesArray[(int)SWModules.SV.CurrentState].stateName;
                    #endregion

                }   // End of run loop, user command to exit the Exit state.

                #endregion
            }
            catch (Exception e)
            {
                // If ANY exception happens outside of the run loop state machine, catch it here
                // and log it in the same format as the run loop uses.
                if (HWModules.EngrLogger.engFileOpen)
                {
                    sbTemp.Clear();
                    sbTemp.Append("*** Exception in CPF Program Initialization: ");
                    sbTemp.Append(e.Message);
                    sbTemp.Append(";");
                    sbTemp.Append(e.InnerException);
                    sbTemp.Append(";");
                    sbTemp.Append(e.StackTrace);
                    EngrLogger.writeToColumns(sbTemp);
                }
                SV.FailedInitialization = true;
            }

            // Now shutting down:
            // *** Exit the Program ****

            // Stop any active motor
            cpfStatesArray[(int)CPFStates.Surface_Ops]?.stopMotor();

            // Close any open log files
            SciLogger.closeMsgFile();
            SciLogger.closeLogFile();

            // Close the EngrLogger file
            EngrLogger.Comment("Finished Float Deployment, Exiting Program...");
            // Closed last so the closing comment above is still written.
            EngrLogger.closeEngrLogFile();

        } // End of Main

        /// <summary>
        /// Sends the same text to the Bluetooth console and to the SciLogger message header.
        /// </summary>
        private static void SendWelcomeMessage(BTConsole btConsole)
        {
            // Just print the build version. That's it.
            sbTemp.Clear().Append("OBVAREX Coastal Profiling Float");
            sbTemp.Append("\r\nBuild ").Append(System.Reflection.Assembly.GetExecutingAssembly().FullName);
            sbTemp.Append("\r\n");
            btConsole.SendLine(sbTemp);
            // Also add the build to the SciLogger's header, if needed - the message
            // grows as it's used. It should have cleared before it's grown any, but
            // if it's grown before making it to a file, it'll eventually get an
            // out of memory exception. I suspect the build version is enough.
            SciLogger.appendToMsgHeader(sbTemp);
        }

        /// <summary>
        /// The factory console reads the Bluetooth port directly while factory mode lasts. The
        /// default handler is released first and reattached at the end.
        /// </summary>
        private static void FactoryModeTestAndRun(MotherBoard motherboard, BTConsole btConsole)
        {
            // Release the default data handler to use SerialPort directly
            btConsole.IOPort.ReleaseDefaultDataHandler();

            // Enable the main channel power so to power up the Bluetooth module when charging
            // and the factory test application can send "$$$" to terminal mode.
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.MainPower);
            // Gives the Bluetooth module time to come up on main power before the prompt is sent.
            Thread.Sleep(3000);

            // Instantiate a FactoryConsole with IOPort property registered to the INITIAL_CHANGE bluetooth module port
            FactoryConsole factoryConsole = new FactoryConsole(btConsole.IOPort);
            // Engineering log lines are echoed to the factory console until the handler is removed
            // below.
            EngrLogger.SendConsoleLine += factoryConsole.SendLine;

            // Wait until factory mode ends
            factoryConsole.writeLine("Press $$$<CR> to enter factory mode. You have 5 seconds...\r\n");
            // This sleep is the 5 s window the prompt promises; one read follows it.
            Thread.Sleep(5000);
            try
            {
                factoryConsole.readUntilLN();
            }
            catch (Exception e)
            {
                EngrLogger.writeToColumns("EXCEPTION" + e.ToString());
            }

            while (factoryConsole.Enabled)
            {
                // Handle exceptions in this loop in case BT and USB configuration
                // applications overflow the small factory port buffer
                try
                {
                    factoryConsole.readUntilLN();
                }
                catch (Exception e)
                {
                    EngrLogger.writeToColumns("EXCEPTION" + e.ToString());
                }

                // Polls the factory console every 20 ms until it is disabled.
                Thread.Sleep(20);
            }

            EngrLogger.SendConsoleLine -= factoryConsole.SendLine;
            // Hands the port back to BTConsole's default handler.
            btConsole.IOPort.AttachDefaultDataHandler();
        }

        private static void LoadLastState()
        {
            // Save the current state so we can check whether it has changed
            CPFStates saveCurrentState = SV.CurrentState;
            StringBuilder saveCurrentStateName = SV.CurrentStateName;

            // Try to load last state
            ConfigurationMemory.Load();

            // If a different state got loaded, tell some people about it.
            if (saveCurrentState != SV.CurrentState)
                EngrLogger.Comment("State changed on load from " + saveCurrentStateName + " to " + SV.CurrentStateName);
            
            // Set Current State Name based on load
            SV.CurrentStateName = cpfStatesArray[(int)SV.CurrentState].stateName;
        }

        // Exception handling for the run loop
        private static void handleExceptions(Exception currentException)
        {
            // A state overran its ECTimeout. Its exit actions run with timedOut true, then its
            // timeout action picks the next state.
            if (currentException is ConstraintException)
            {
                // An exception containing the word "Exec" indicates
                // a state took longer than the maximum state time. This is a redundant,
                // catastrophic failure time. It means we've had an exception
                // while in the run loop.
                EngrLogger.writeToColumns("*** Constraint Exception Fired");
                // Do the exit actions first
                cpfStatesArray[(int)SV.CurrentState].doExitActions(true);
                SV.NextState = cpfStatesArray[(int)SV.CurrentState].doTimeoutAction();
            }
            else
            {
                // Build the exception message.
                sbTemp.Clear();
                sbTemp.Append("[ERROR]: Exception in State Machine loop: ");
                sbTemp.Append(currentException.Message);
                sbTemp.Append(";");
                sbTemp.Append(currentException.InnerException);
                sbTemp.Append(";");
                sbTemp.Append(currentException.StackTrace);
                EngrLogger.writeToColumns(sbTemp);

                // Handle State specific exceptions.
                if (SV.CurrentState == CPFStates.Dump_CP_Data)
                {
                    // If this is the dump_CP_Data state, we may want
                    // to try to go back to Dump_CP_Data a couple times.
                    dumpCPExceptionCounter++;
                    // Up to 3 retries of Dump_CP_Data. The 4th exception forces Recovery, for
                    // example exceptions 1 to 3 retry and the 4th recovers.
                    if (dumpCPExceptionCounter <= 3)
                    {
                        // Log another message
                        EngrLogger.writeToColumns("Exception in dumpCPData, trying again");
                        // Force another entry into dump CP Data, bypassing entry logic
                        SV.NextState = CPFStates.Dump_CP_Data;
                    }
                    else
                    {
                        // Ugh, we've tried 3 times. Fail our way to surface
                        sbTemp.Clear();
                        sbTemp.Append("dumpCPData exception, forcing recovery");
                        cpfStatesArray[(int)SV.CurrentState].setForceRecovery(sbTemp);
                        // Do the exit actions first
                        cpfStatesArray[(int)SV.CurrentState].doExitActions(true);
                        SV.NextState = CPFStates.Recovery;
                    }
                }
                else
                {
                    // Do the exit actions first
                    cpfStatesArray[(int)SV.CurrentState].doExitActions(true);

                    // Things are bad, but all we can do is head for the surface.
                    SV.NextState = CPFStates.Recovery;

                    sbTemp.Clear();
                    sbTemp.Append("Undefined exception, forcing recovery");
                    cpfStatesArray[(int)SV.CurrentState].setForceRecovery(sbTemp);
                }
            }
        }

    }

}
