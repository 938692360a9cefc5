/*
 * Gives every state of the state machine a common base: each concrete state implements entry,
 * per-cycle, event-check, exit and timeout methods, and wraps its own work with the protected
 * basicStateEntry and basicStateExit helpers. The constructor binds each instance to the same
 * hardware singletons and, only once per process, creates the instrument timer and the
 * under-voltage error handler. checkGlobalIssues runs safety checks in a fixed order and returns
 * either Recovery or SV.NextState, calling checkSystemData on the way. checkSystemData samples can
 * pressure, temperature, humidity, energy monitors and bellows position into static fields that
 * buildSBDMsg later formats. StateMachinePacer sleeps out the rest of each cycle.
 */
using System;
using System.Threading;
using System.Text;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using HWModules;
using SensorModules;
using SWModules;

namespace CPF
{

    public abstract class StateBase
    {
        /// <summary>
        /// Static, so one count is shared by all state instances.
        /// </summary>
        protected static int ABRetractThresholdCount = 0;

        /// <summary>
        /// Selects which acknowledgement suffix buildSBDMsg appends to the outgoing message.
        /// </summary>
        protected enum SbdReply { ACK, NAK, OK };

        protected const int MAX_SBDIX_ATTEMPTS = 5;

        // return value of the state action methods, and the seconds a CTD command waits for its response
        protected const int NORMAL = 1;
        protected const int EC_TIMEOUT = 60;

        // measured state machine cycle time and the resulting sleep used for rate limiting
        static TimeSpan SMCyclePeriod;
        /// <summary>
        /// Shared by all states because StateMachinePacer is static; both values are overwritten on
        /// every call and only hold the latest cycle.
        /// </summary>
        static int SMCycleSleepPeriod;

        public int    ECTimeout  = 0;

        protected CTD1 ctd1;
        protected FLBB1 flbb1;
        protected SensorModules.Optode1 optode1;
        protected IridiumModem1 iModem1;
        protected BTConsole btConsole;
        protected GPS1 gps1;
        protected SensorModules.MSC1 msc1;
        protected SensorModules.Radiometer1 radiometer1;
        protected BuoyancyEngine buoyancyEngine;
        protected MotherBoard motherBoard;
        protected LheBoard lheBoard;
        protected PTHSensor pthSensor;

        /// <summary>
        /// One timer for the whole process: the constructor creates it only while this is still
        /// null, and it starts disarmed.
        /// </summary>
        public static Timer instrumentTimer = null;
        public static TimeSpan instrumentTimerDelay = new TimeSpan(0, 0, 45);  // for testing..make this 45 sec or more
        /// <summary>
        /// Fixed log texts reused on every entry and exit, so no new strings are built per
        /// transition.
        /// </summary>
        static StringBuilder sbStateEntry = new StringBuilder("State Entry");
        static StringBuilder sbStateTimedOut = new StringBuilder("State Timed Out");
        static StringBuilder sbNormalStateExit = new StringBuilder("Normal State Exit");

        /// <summary>
        /// Last bellows reading, written by both checkGlobalIssues and checkSystemData, so the
        /// logged value is whichever ran most recently.
        /// </summary>
        static double bellowsPosition = double.NaN;

        /// <summary>
        /// Latest sensor and energy samples, refreshed only by checkSystemData; buildSBDMsg formats
        /// whatever was stored by the last sample.
        /// </summary>
        static public PTHData pthData = new PTHData();
        public static HWModules.EnergyMonitorLTC2946.SystemVICE systemVICEData;
        public static HWModules.EnergyMonitorLTC2946.emIVWTCE pumpIVWTCEData;
        public static HWModules.EnergyMonitorLTC2946.emIVWTCE hotelIVWTCEData;
        public static HWModules.EnergyMonitorLTC2946.EM_VandI batteryBusData;
        /// <summary>
        /// Per-instance working values used inside getSystemVICE to collect the hotel and pump
        /// readings before they are returned.
        /// </summary>
        HWModules.EnergyMonitorLTC2946.EM_VICE emVICE;
        HWModules.EnergyMonitorLTC2946.SystemVICE systemVICE;
        HWModules.EnergyMonitorHotel emHotel;
        HWModules.EnergyMonitorPump emPump;
        static StringBuilder systemDataHeader = new StringBuilder("System Data (dBar %full Volts mAmps): ");
        /// <summary>
        /// Starts at a fixed past time so the first rate-limited checkSystemData call normally
        /// takes a sample at once.
        /// </summary>
        static DateTime lastSystemDataSampleTime = new DateTime(2000, 1, 1);

        static DateTime globalIssueLastRun = new DateTime(2000, 1, 1);

        /// <summary>
        /// Scratch buffer shared by every state and helper here; its contents are valid only until
        /// the next method that clears it.
        /// </summary>
        protected static StringBuilder sbTemp = new StringBuilder(256);

        /// <summary>
        /// Reused message buffer; buildSBDMsg clears and refills it on each call rather than
        /// allocating a new one.
        /// </summary>
        protected static StringBuilder sbdwtMessage = new StringBuilder(1920);

        /// <summary>
        /// Reset to OK on every state entry, so an ACK or NAK set by a state only lasts until the
        /// next transition.
        /// </summary>
        protected SbdReply sendAckSBD = SbdReply.OK;

        static TimeSpan underVoltageErrorTS = new TimeSpan(10000, 0, 0);
        static StringBuilder underVoltageLabel = new StringBuilder("Bat Bus Under Voltage Error");
        /// <summary>
        /// Created once in the constructor and shared, so its logged error count builds up across
        /// all states.
        /// </summary>
        static ErrorHandler underVoltageError;
        const double busVoltageEndMissionThreshold = 26.5;
        static DateTime timeNow = new DateTime();

        /// <summary>
        /// Contract each concrete state fills in; the base helpers below are meant to be called
        /// from these.
        /// </summary>
        public abstract int doStateEntryActions();
        public abstract int doStateActions();
        public abstract CPFStates checkEvents();
        public abstract int doExitActions(bool timedOut);
        public abstract CPFStates doTimeoutAction();

        /// <summary>
        /// Sleeps for the rest of the state machine cycle period, warning when the cycle ran long
        /// </summary>
        /// <param name="SMCycleStartTime">machine time at the start of the cycle</param>
        public static void StateMachinePacer(TimeSpan SMCycleStartTime)
        {
            // Time spent so far in this cycle, measured from the machine time the caller took at
            // cycle start.
            SMCyclePeriod = Utility.GetMachineTime() - SMCycleStartTime;

            if (SMCyclePeriod < MissionConfig.smCyclePeriod)
            {
                // Remaining time in milliseconds; for example a 1 s configured period and a 250 ms
                // cycle give 750 ms of sleep.
                SMCycleSleepPeriod = (int)((MissionConfig.smCyclePeriod.Ticks - SMCyclePeriod.Ticks) / TimeSpan.TicksPerMillisecond);

                // A short remaining sleep means the cycle used most of its budget; for example a
                // 400 ms cycle against 1 s leaves 600 ms and logs this warning.
                if (SMCycleSleepPeriod < 700)
                {
                    sbTemp.Clear();
                    sbTemp.Append("State Machine Pacer Warning ^SP: ");
                    sbTemp.Append(SMCycleSleepPeriod);
                    EngrLogger.writeToColumns(new object[] { sbTemp });
                }

                // Clamps keep Thread.Sleep inside zero up to one full configured period.
                if (SMCycleSleepPeriod < 0)
                    SMCycleSleepPeriod = 0;

                if (SMCycleSleepPeriod > MissionConfig.smCyclePeriodMilliseconds)
                    SMCycleSleepPeriod = MissionConfig.smCyclePeriodMilliseconds;

                Thread.Sleep(SMCycleSleepPeriod);
            }
            else if (SMCyclePeriod > MissionConfig.smCyclePeriod)
            {
                // Overruns are not reported while in Recovery.
                if (SV.CurrentState == CPFStates.Recovery)
                    return;

                sbTemp.Clear();
                sbTemp.Append("Warning: State machine cycle time exceeded SMCyclePeriod = ");
                sbTemp.Append(SMCyclePeriod.ToString());
                EngrLogger.writeToColumns(new object[] { sbTemp });
            }
        }

        public StateBase()
        {
            // Every state instance holds references to the same singletons, so hardware state is
            // shared no matter which state is running.
            pthSensor = PTHSensor.Instance;

            ctd1 = CTD1.Instance;
            flbb1 = FLBB1.Instance;
            msc1 = MSC1.Instance;
            optode1 = Optode1.Instance;
            iModem1 = IridiumModem1.Instance;
            btConsole = BTConsole.Instance;
            buoyancyEngine = BuoyancyEngine.Instance;
            gps1 = GPS1.Instance;
            radiometer1 = Radiometer1.Instance;
            motherBoard = MotherBoard.Instance;
            lheBoard = LheBoard.Instance;
            emHotel = EnergyMonitorHotel.Instance;
            emPump = EnergyMonitorPump.Instance;

            if (instrumentTimer == null)
                instrumentTimer = new Timer(instrumentTimerCallback, null, Timeout.Infinite, Timeout.Infinite);

            if (underVoltageError == null)
                underVoltageError = new ErrorHandler(3, underVoltageErrorTS, underVoltageLabel, ErrorHandler.ErrorType.CRITICAL, ErrorHandler.setRecoveryMode);
        }


        public void instrumentTimerCallback(object o)
        {
            // Runs on the timer's own thread and starts a science sample cycle for every
            // instrument.
            EngrLogger.writeToColumns(new object[] { "Inst timer callback, starting new SampleCycle" });
            SciLogger.startNewSampleCycle(SciLogger.Instruments.ALL);
        }



        /// <summary>
        /// Readonly only fixes the buffer reference; the text inside can still be changed.
        /// </summary>
        public readonly StringBuilder stateName = new StringBuilder(32);
        /// <summary>
        /// Cleared to 0 on each state entry; states can advance it through checkActionReturn.
        /// </summary>
        public int nextAction { get; protected set; }


        // pre state entry actions
        //  user adds global safety stuff before 
        protected virtual int basicStateEntry()
        {
            EngrLogger.writeToColumns(sbStateEntry);

            // The motor is stopped and the PID loop turned off before any state work, so no motion
            // carries over from the previous state.
            buoyancyEngine.stopMotor();
            SV.RunPVPID = false;

            // reset state back to operations
            nextAction = 0;

            // the absolute value is that the state entry actions are getting done..
            // this sets the get to do for conditions like blueSTM, loops to in the machine to
            SV.DoStateEntry = false;
            // Pairs with basicStateExit, which sets DoStateEntry back to true so the next state
            // runs its entry actions once.
            sendAckSBD = SbdReply.OK;

            // even loops to default state should reset table num
            if (SV.PastState != CPFStates.Park) 
                SV.PressureTableNum = 0;

            // Lets the message queue apply its size limit at every state entry.
            MessageQueue.Instance.processQMaxLimit();

            return NORMAL;

        } //basic state entry


        /// <summary>
        /// Basic state exit actions used on all states
        /// </summary>
        /// <param name="timedOut">time out flag to evaluate</param>
        /// <returns></returns>
        protected int basicStateExit(bool timedOut)
        {
            // The timeout flag only chooses which log line is written; the rest of the exit work
            // is the same either way.
            if (timedOut == true)
                EngrLogger.writeToColumns(sbStateTimedOut);
            else
                EngrLogger.writeToColumns(sbNormalStateExit);

            SWModules.SV.RunPVPID = false;

            buoyancyEngine.stopMotor();

            // Setting this makes the next state run its entry actions on the following cycle.
            SV.DoStateEntry = true;

            // An SD card check failure on any exit sets the forced recovery flag, which
            // checkGlobalIssues later turns into a Recovery transition.
            if (FileSystemCheck.CheckSDCard() == false)
            {
                sbTemp.Clear();
                sbTemp.Append("File system check failed, forcing recovery");
                setForceRecovery(sbTemp);
            }

            return NORMAL;
        }


        /// <summary>
        /// Picks the new action only when the state returned a positive value; for example
        /// returnVal 3 with currentAction 1 gives 3, while 0 or a negative value keeps 1.
        /// </summary>
        protected int checkActionReturn(int returnVal, int currentAction)
        {
            if (returnVal > 0)
                return returnVal;
            else return currentAction;
        }


        public void initBuoyancyEngine()
        {
            buoyancyEngine.init();
        }

        //
        // global methods available to each state
        //

        // check issues that might not be checked in each state and safe projobility
        public CPFStates checkGlobalIssues()
        {
            // Checks run in a fixed order and the first one that trips returns Recovery at once,
            // so checks further down are skipped for that call.
            EngrLogger.Comment("Checking Global Issues");


            // check pressure using the CTD
            // have to have this here which is an exception to not have Try up here
            if (ctd1.SBE41LPF.RawPressure > 100.0)
            {
                // A raw CTD pressure above 100.0 ends the check immediately, before any other
                // test.
                sbTemp.Clear().Append("Too deep. Moving to RECOVERY MODE");
                EngrLogger.writeToColumns(sbTemp);
                return CPFStates.Recovery;
            }

            //check mission timeout
            if (SV.MissionTimedOut == false)
            {
                if (DateTime.Now - SV.MissionStartTime > SV.MissionTimeoutTS)
                {
                    SV.MissionTimedOut = true;
                    sbTemp.Clear().Append("Mission timed out. Moving to RECOVERY MODE");
                    EngrLogger.writeToColumns(sbTemp);
                    return CPFStates.Recovery;
                }
            }

            EngrLogger.writeToColumns(new object[] {"CGI getBellowsPositionStringPot()"});
            bellowsPosition = buoyancyEngine.getBellowsPositionStringPot(false);
            // Bellows limits are not enforced in Recovery or Start_of_Surface_Ops.
            if (SV.CurrentState != CPFStates.Recovery && SV.CurrentState != CPFStates.Start_of_Surface_Ops)
            {
                if ((bellowsPosition > MissionConfig.IBFillUpperLimit) || (bellowsPosition < MissionConfig.IBFillLowerLimit))
                {
                    sbTemp.Clear();
                    sbTemp.Append("GI: Bellows position exceeds limits, Pos = ");
                    sbTemp.Append(bellowsPosition.ToString());
                    // The motor is stopped only when it is driving the bellows further out of
                    // range; moving back toward the valid range is left running.
                    if ((bellowsPosition > MissionConfig.IBFillUpperLimit) && (buoyancyEngine.decreasingBuoyancy))
                    {
                        sbTemp.Append("  *Trying to pass upper bellows limit, stopping motor");
                        buoyancyEngine.stopMotor();
                        SV.RunPVPID = false;
                    }
                    else if ((bellowsPosition < MissionConfig.IBFillLowerLimit) && (buoyancyEngine.increasingBuoyancy))
                    {
                        sbTemp.Append("  *Trying to pass bellows lower limit, stopping motor");
                        buoyancyEngine.stopMotor();
                        SV.RunPVPID = false;
                    }

                    // keep track of whether we've gotten validly full or empty
                    if (bellowsPosition > MissionConfig.IBFillUpperLimit)
                        SV.BellowsAtUpperLimit = true;
                    else SV.BellowsAtLowerLimit = true;

                    EngrLogger.writeToColumns(sbTemp);
                }
                else
                {
                    // bellows is valid now so set this to false again
                    SV.BellowsAtUpperLimit = false;
                    SV.BellowsAtLowerLimit = false;
                }
            }

            // Catches recovery requests raised through setForceRecovery, including those from
            // basicStateExit.
            if (SV.ForceRecoveryState == true)
            {
                sbTemp.Clear();
                sbTemp.Append("CheckGlobalIssues forcing recovery");
                setForceRecovery(sbTemp);
                return CPFStates.Recovery;
            }

            // Rate-limited, so this usually returns at once unless SystemDataSamplePeriod has
            // passed since the last sample.
            checkSystemData(true);


            // Trips on the fourth or later recorded CTD power cycle; the count is cleared so the
            // next visit starts again from zero.
            if (ctd1.powerCycleCount > 3)
            {
                // this will transition to RECOVERY 0 and then next will be second try
                // forceRecovery will halt resetGo for the next revisit of RECOVERY 0
                SV.SurfaceOpsGo = false;
                ctd1.powerCycleCount = 0;
                EngrLogger.Comment("[ERROR] Pressure isn't changing, power cycling CTD didn't work, moving to RECOVERY MODE");
                return CPFStates.Recovery;
            }



            // returns the next ordered state to come from the state machine


            return SV.NextState;

        } // checkGlobalIssues


        protected void buildSBDMsg()
        {
            try
            {


                // Fields are appended as label and value pairs separated by commas, starting with
                // a date and time stamp.
                sbdwtMessage.Clear();
                sbdwtMessage.Append(DateTime.Now.ToString("yyyy-MM-dd"));
                sbdwtMessage.Append("T");
                sbdwtMessage.Append(DateTime.Now.ToString("HH:mm:ss"));
                sbdwtMessage.Append("Z,");
                sbdwtMessage.Append(",Lat,");
                sbdwtMessage.Append(gps1.latestPosition.latSB).Append(',');
                sbdwtMessage.Append(",Lon,");
                sbdwtMessage.Append(gps1.latestPosition.lonSB);
                sbdwtMessage.Append(",GPS TOF,");
                sbdwtMessage.Append(gps1.latestPosition.gpsTimeOfFix);

                sbdwtMessage.Append(",Num Sats,");
                sbdwtMessage.Append(gps1.latestPosition.numSats.ToString());
                sbdwtMessage.Append(',');
                sbdwtMessage.Append(SV.CurrentStateName.ToString());
                sbdwtMessage.Append(',');
                sbdwtMessage.Append(SV.ForceRecoveryReason.ToString());
                sbdwtMessage.Append(",ProfileNum,");
                sbdwtMessage.Append(SV.ProfileNum.ToString());

                // Adds the acknowledgement flag set by the current state, which is OK unless a
                // state changed it after entry.
                switch (sendAckSBD)
                {
                    case SbdReply.OK:
                        sbdwtMessage.Append(",OK SBD");
                        break;
                    case SbdReply.NAK:
                        sbdwtMessage.Append(",NAK SBD");
                        break;
                    case SbdReply.ACK:
                        sbdwtMessage.Append(",ACK SBD");
                        break;
                }

                sbdwtMessage.Append(",SQ,");
                sbdwtMessage.Append(NAL_A3LAR.SignalQuality.ToString());
                sbdwtMessage.Append(",MO Stat,-,");

                // This data is for inotice and pls initiated iridium connection
                sbdwtMessage.Append(",Mission TO,");
                sbdwtMessage.Append(SV.MissionTimeoutTS.ToString());
                sbdwtMessage.Append(",Park Time,");
                sbdwtMessage.Append(Mission.descendTable[0].parkTime.ToString());
                sbdwtMessage.Append(",Park P,");
                sbdwtMessage.Append(Mission.descendTable[0].pressure.ToString());
                sbdwtMessage.Append(",Prof Num,");
                sbdwtMessage.Append(SV.ProfileNum.ToString());
                sbdwtMessage.Append(" of ");
                sbdwtMessage.Append(SV.MaxProfiles.ToString());
                // compound the following to the line
                sbdwtMessage.Append(",Max P,");
                // Values shown here come from the last checkSystemData sample, not from fresh
                // readings.
                sbdwtMessage.Append(Program.maxPressureThisProfile.ToString("f3"));
                sbdwtMessage.Append(",BBVolts,");
                sbdwtMessage.Append(systemVICEData.hotelVolts.ToString("f3"));

                sbdwtMessage.Append(",Can P,");
                sbdwtMessage.Append(pthData.canPressure.ToString("f1"));
                sbdwtMessage.Append(",Can Hum,");
                sbdwtMessage.Append(pthData.canHumidity.ToString("f1"));
                sbdwtMessage.Append(",BBHealth,").Append(lheBoard.BatteryHealth.ToString("x4"));

            }
            catch (Exception e)
            {
                // Three inserts at index 0 put the error text ahead of whatever was appended
                // before the exception, so the partial message is still kept and logged.
                sbdwtMessage.Insert(0, ",");
                sbdwtMessage.Insert(0, e.Message);
                sbdwtMessage.Insert(0, "[ERROR] in buildSBDMsg: ");

            }
            // The message is logged on every call, whether building it succeeded or failed.
            EngrLogger.writeToColumns(sbdwtMessage);

        } //buildSBDMsg
        //*********************************************************************



        // Only used globally here but Could be used also by any state as global methods are defined 
        // for states in this class
        public void setForceRecovery(StringBuilder reason)
        {
            // The reason is copied into SV.ForceRecoveryReason before sbTemp is cleared, which
            // matters because callers pass sbTemp itself as the reason.
            SV.ForceRecoveryState = true;
            SV.ForceRecoveryReason.Clear();
            SV.ForceRecoveryReason.Append(reason);
            sbTemp.Clear();
            sbTemp.Append("[ERROR] ");
            sbTemp.Append(SV.ForceRecoveryReason);
            EngrLogger.Comment(sbTemp.ToString());

        }


        public void stopMotor()
        {
            buoyancyEngine.stopMotor();
        }


        public void checkSystemData(bool doTimeCheck = true)
        {
            timeNow = DateTime.Now;
            // With doTimeCheck false the sample is always taken, whatever the time since the last
            // one.
            if (doTimeCheck == true)
            {
                timeNow = DateTime.Now;
                if (timeNow - lastSystemDataSampleTime < MissionConfig.SystemDataSamplePeriod)
                    return;
            }

            EngrLogger.Comment("CSD getPTH()");
            // Results go into the static fields so buildSBDMsg and other states can read the
            // latest values.
            pthData = pthSensor.getPTH(false);

            EngrLogger.Comment("CSD get pump and hotel IVWTCE()");
            pumpIVWTCEData = emPump.getIVWTCE();
            hotelIVWTCEData = emHotel.getIVWTCE();
            // getSystemVICE also updates SV.busVoltage and SV.busAmps and may log an under-voltage
            // error.
            systemVICEData = getSystemVICE();

            EngrLogger.Comment("CSD getBellowsPositionStringPot()");
            bellowsPosition = buoyancyEngine.getBellowsPositionStringPot(false);

            // Arguments alternate column identifiers and their values.
            EngrLogger.writeToColumns(-1, new object[] { 
                EngrLiterals.ColumnNums.TIME, 
                timeNow,
                EngrLiterals.ColumnNums.STATE,
                SV.CurrentState,
                EngrLiterals.ColumnNums.SIGN, 
                systemDataHeader, 
                EngrLiterals.ColumnNums.PRESSURE,
                SV.Pressure, 
                EngrLiterals.ColumnNums.BELLOWSPOSITION,
                bellowsPosition,
                EngrLiterals.ColumnNums.CANPRESSURE,
                pthData.canPressure,
                EngrLiterals.ColumnNums.CANTEMPERATURE,
                pthData.canP_Temperature,
                EngrLiterals.ColumnNums.CANHUMIDITY,
                pthData.canHumidity,
                EngrLiterals.ColumnNums.CANHUMTEMPERATURE,
                pthData.canH_Temperature,
                EngrLiterals.ColumnNums.CHAR87,
                pumpIVWTCEData.milliAmps,
                EngrLiterals.ColumnNums.char88,
                pumpIVWTCEData.volts,
                EngrLiterals.ColumnNums.char89,
                pumpIVWTCEData.uWatts,
                EngrLogger.ColumnNums.pumpMilliSeconds,
                pumpIVWTCEData.milliSeconds,
                EngrLiterals.ColumnNums.char91,
                pumpIVWTCEData.uCoulombs,
                EngrLiterals.ColumnNums.char92,
                pumpIVWTCEData.milliJoules,
                EngrLiterals.ColumnNums.TOTALPUMPMILLIAMPS,
                pumpIVWTCEData.milliAmps,
                EngrLiterals.ColumnNums.TOTALPUMPVOLTS,
                pumpIVWTCEData.volts,
                EngrLogger.ColumnNums.totalPumpMicroWatts,
                pumpIVWTCEData.uWatts,
                EngrLogger.ColumnNums.totalPumpMilliSeconds,
                pumpIVWTCEData.milliSeconds,
                EngrLiterals.ColumnNums.TOTALPUMPuCoulombs,
                pumpIVWTCEData.uCoulombs,
                EngrLiterals.ColumnNums.TOTALPUMPmJ,
                pumpIVWTCEData.milliJoules
            });

            // Only a value of exactly 1 counts as not faulted; any other value logs the fault
            // line.
            if (lheBoard.isPumpPowerNotFaulted == 1)
                EngrLogger.writeToColumns(0, new object[] { "Pump motor not faulted" });
            else
                EngrLogger.writeToColumns(new object[] {"***FAULT: Pump motor faulted"});
            buoyancyEngine.getPumpMotorStats();


            sbTemp.Clear();
            sbTemp.Append("\r\n");
            sbTemp.Append("System Check, State: ");
            sbTemp.Append(SV.CurrentStateName);
            sbTemp.Append("\r\n");
            sbTemp.Append("CTD Pressure (dBar): ");
            sbTemp.Append(SV.Pressure.ToString("f1"));
            sbTemp.Append("\r\n");
            sbTemp.Append("Can Pressure (mBar): ");
            sbTemp.Append(pthData.canPressure.ToString("f1"));
            sbTemp.Append("\r\n");
            sbTemp.Append("Can Humidity (%RH): ");
            sbTemp.Append(pthData.canHumidity.ToString("f1"));
            sbTemp.Append("\r\n");
            sbTemp.Append("Battery Bus Voltage: ");
            sbTemp.Append(systemVICEData.hotelVolts.ToString("f2"));
            sbTemp.Append("\r\n");
            sbTemp.Append("Battery Bus Current (mA): ");
            sbTemp.Append(systemVICEData.hotelMilliamps.ToString("f1")); 
            sbTemp.Append("\r\n");
            sbTemp.Append("Inner Bellows Position (% full) ");
            sbTemp.Append(bellowsPosition.ToString("f1"));
            sbTemp.Append("\r\n");
            sbTemp.Append("Profile num: ");
            sbTemp.Append(SV.ProfileNum.ToString());
            sbTemp.Append(" of ");
            sbTemp.Append(SV.MaxProfiles);
            sbTemp.Append("\r\n");
            sbTemp.Append("Park/Anchor Period ([d.]hh:mm:ss): ");
            sbTemp.Append(Mission.descendTable[0].parkTime);
            sbTemp.Append("\r\n");
            sbTemp.Append("Mission time ([d.]hh:mm:ss): ");
            sbTemp.Append(DateTime.Now - SV.MissionStartTime);
            sbTemp.Append(" of ");
            sbTemp.Append(SV.MissionTimeoutTS);
            sbTemp.Append("\r\n");

            // The same readings are also sent as a readable summary to the Bluetooth console.
            btConsole.SendLine(sbTemp);


            // The timestamp is updated only after every read and log step has finished.
            lastSystemDataSampleTime = timeNow;

        }

        /// <summary>
        /// Uses EnergyMonitorLTC2946's EM_VICE to get Hotel and Pump voltage, coulombs, current, and energy then makes a convenient struct to get these readings as well as the total
        /// </summary>
        /// <returns></returns>
        private HWModules.EnergyMonitorLTC2946.SystemVICE getSystemVICE()
        {
            // initialze the variable
            systemVICE.hotelVolts = systemVICE.hotelMilliamps = systemVICE.hotelCoulombs = systemVICE.hotelJoules = systemVICE.pumpVolts = systemVICE.pumpMilliamps = systemVICE.pumpCoulombs = systemVICE.pumpJoules = double.NaN;

            emVICE.volts = double.NaN;
            emVICE.milliAmps = double.NaN;
            emVICE.milliJoules = double.NaN;

            emVICE = emHotel.getVICE();
            systemVICE.hotelVolts = emVICE.volts;
            systemVICE.hotelCoulombs = emVICE.uCoulombs;
            systemVICE.hotelMilliamps = emVICE.milliAmps;
            systemVICE.hotelJoules = emVICE.milliJoules;
            SV.busVoltage = emVICE.volts;
            // The monitor reports milliamps and SV.busAmps holds amps, for example 250 mA becomes
            // 0.25.
            SV.busAmps = emVICE.milliAmps / 1000.0;

            emVICE.volts = double.NaN;
            emVICE.milliAmps = double.NaN;
            emVICE.milliJoules = double.NaN;

            emVICE = emPump.getVICE();
            systemVICE.pumpVolts = emVICE.volts;
            systemVICE.pumpMilliamps = emVICE.milliAmps;
            systemVICE.pumpCoulombs = emVICE.uCoulombs;
            systemVICE.pumpJoules = emVICE.milliJoules;   

            // Under-voltage is not checked while the state machine is not running.
            if ( SV.CurrentState != CPFStates.SM_Not_Running)
            {
                // For example a hotel reading of 26.1 V is below 26.5 and logs one error; a NaN
                // reading compares false and logs nothing.
                if (systemVICE.hotelVolts < busVoltageEndMissionThreshold)
                {
                    underVoltageError.logError();
                }
            }

            return systemVICE;
        }

        /// <summary>
        /// Clears the accumulated totals in both the pump and hotel energy monitors together.
        /// </summary>
        public void resetEMAccumulators()
        {
            emPump.ResetAccumulators();
            emHotel.ResetAccumulators();
        }


        /// <summary>
        /// Builds a one-line status prefix in the shared sbTemp from the PID, motor, valve and
        /// state flags, for example "PID Off, Motor Stopped, Valve Closed, depthNum = 0  Pres, BP,
        /// BatV, BatI: ".
        /// </summary>
        public void writeSystemStateMessage()
        {
            timeNow = DateTime.Now;

            sbTemp.Clear();

            if (SV.RunPVPID == true)
                sbTemp.Append("PID On, ");
            else
                sbTemp.Append("PID Off, ");

            // if vent is moving, tell it
            if (buoyancyEngine.increasingBuoyancy == true)
                sbTemp.Append("BE Ext'g, ");

            if (buoyancyEngine.decreasingBuoyancy == true)
                sbTemp.Append("BE Ret'g, ");

            if (buoyancyEngine.motorStopped == true)
                sbTemp.Append("Motor Stopped, ");

            if (buoyancyEngine.isValveOpen() == true)
                sbTemp.Append("Valve Open, ");
            else
                sbTemp.Append("Valve Closed, ");

            if (SV.CurrentState == CPFStates.Park)
                sbTemp.Append("Park, ");


            sbTemp.Append("depthNum = ");
            sbTemp.Append(SV.PressureTableNum.ToString());
            sbTemp.Append("  Pres, BP, BatV, BatI: ");
        }

    } // state base
} //ns
