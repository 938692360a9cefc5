using System;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF{
    /// <summary>
    /// Class <c>Descend</c>
    /// Descend is referencing one vitalSigns position and moving towards another.  The descend is halted for each new VeSLPump tube by using the this.setPV() method.  The descend state will be halted in order of falling through the state machine stack of commands in loop() method.
    /// Extends...
    /// <see cref="Profile"/>
    /// </summary>
    public class Descend : Profile {
        private const bool inDescend = true;
        private static Action currentAction;

        /// <summary>
        /// Constructs Descend state
        /// </summary>
        /// <param name="name"> A string describing the state name to be set into stateName variable</param>
        public Descend(String name){
            // stateName is a static buffer reached through the type, so it is cleared before the
            // name is written.
            Descend.stateName.Clear(); 
            Descend.stateName.Append(name);
            // ECTimeout is in milliseconds: 7200000 ms = 2 h, after which doTimeoutAction goes to
            // startCPMode.
            Descend.ECTimeout = 7200000; //2 hour (should be plenty of time)
        }

        /// <summary>
        /// This method sets the start point for the descend profile.
        /// Extends...
        /// <see cref="Profile.doStateEntryActions"/>
        /// </summary>
        /// <returns>a typical return value of 1</returns>
        public override int doStateEntryActions(){
            StateBase.basicStateEntry();
            currentAction = Action.setPV;
            CPF.Elmo.openValve();
            SV.RunPVPID    = true;
            // Every descent starts with the PID running and glide off, whatever the previous
            // descent ended with.
            glideOn = false;
            
            Profile.ProfileState.Clear();
            Profile.ProfileState.Append(Profile.profileStateNone);

            EngrLogger.writeToColumns(false, "Sending PUBX,00");
            // The two characters after '*' are the NMEA checksum of the command body, so changing
            // the command means recomputing them.
            EVK7GPS.sendI2CCmd("$PUBX,00*33\r\n");
            return 1;
        }

        /// <summary>
        /// Method selects operation to run.  
        /// For this state, there is only one vital sign being used, pressure. The action statement
        /// will loop in the descend until the setPV() method demands a new tube, at which case it will fall through
        /// and select a lastAction state in order to cycle a new vital sign.
        /// </summary>
        /// <returns>a typical value of 1</returns>
        public override int doStateActions(){
            switch (currentAction){
                case Action.setPV:
                    StateBase.ActionReturn = Profile.setPV();
                    checkForGlide();
                    break;
                case Action.lastAction:
                    currentAction = Action.setPV; //reset back to starting action
                    break;
                default:
                    break;
            }
            // checkReturn maps ActionReturn and the current action to the next action. The plain
            // numbers the helpers in this file return line up with each class's Action values.
            currentAction = (Action)StateBase.checkReturn( StateBase.ActionReturn, (int)currentAction );
            return 1;
        }
        private static void checkForGlide(){
            targetPV = Profile.getTargetPV();
            if (!glideOn){
                // The window is non-empty only for a negative targetPV. With -0.10 it is -0.13 <
                // slope <= -0.10; outside it the PID keeps running.
                if (Program.lpfResults.slope <= targetPV && Program.lpfResults.slope > 1.3 * targetPV){
                    glideOn = true;
                    // The motor is stopped before the valve closes. The 500 ms sleep blocks the
                    // state loop for that time.
                    Elmo.stopMotor();
                    Thread.Sleep(500);
                    Elmo.closeValve();
                    SV.RunPVPID = false;
                    EngrLogger.writeToColumns(false, "Descend glide on");
                    Debug.Print("Descend glide on");
                }
            }
            else{
		// With targetPV = -0.10 this leaves the glide when slope > -0.09 or slope < -0.15. That
		// reopens the valve and hands control back to the PID.
		if (Program.lpfResults.slope > 0.9 * targetPV || Program.lpfResults.slope < 1.5 * targetPV){
                    glideOn = false;
                    Elmo.openValve();
                    SV.RunPVPID = true;
                    EngrLogger.writeToColumns(false, "Descend glide off");
                    Debug.Print("Descend glide off");
                }
            }
        }
        /// <summary>
        /// Requires that a change in state is necessary  (PressureTableNum = 6 -> Park==True).  
        /// This method is basically the check for whether or not we are at the end of a profile.  
        /// If we are, then a new profile has to be set up via some limit, i.e. another tube is switched in or two
        /// casts are performed before HOME is set and the surface can be reached.
        /// Extends...
        /// <see cref="Profile.checkEvents"/>
        /// </summary>
        /// <returns>An enum describing the correct next state to go to</returns>
        public override CPFStates checkEvents(){
            // checkForParkOrSample can increment PressureTableNum, so it must run before the
            // table-length test below, which then sees the advanced index.
            if (this.checkForParkOrSample()){
                return CPFStates.park;
            } else if(Profile.checkAnchorConditions()){
                return CPFStates.anchor;
            } else if(SV.PressureTableNum < Mission.descendTable.Length){
                return CPFStates.descend;
            } else{
                return CPFStates.startCPMode;
            }
        }
        /// <summary>
        /// Simple exit state N/A
        /// Extends...
        /// <see cref="Profile.doExitActions"/>
        /// </summary>
        /// <param name="timedOut">A bool mapping whether the state ended because the timeout occurred</param>
        /// <returns>A typical return value of 1</returns>
        public override int doExitActions(bool timedOut){
            if (timedOut) {
                StateBase.basicStateExit(true);
            } else {
                StateBase.basicStateExit(false);
            }
            return 1;
        }
        /// <summary>
        /// Required when state times out
        /// Extends...
        /// <see cref="Profile.doTimeoutAction"/>
        /// </summary>
        /// <returns>An enum describing the correct next state to go to</returns>
        public override CPFStates doTimeoutAction(){
            return CPFStates.startCPMode;
        }
        /// <summary>
        /// Checks if descend pressure set-point is reached, and then whether set-point implies park, or next step
        /// </summary>
        /// <returns>Boolean, true for park request and false for ready to sample</returns>
        private bool checkForParkOrSample(){
            if (SV.Pressure >= Profile.PressureSetPoint){
                if (Profile.getParkTime() == TimeSpan.Zero){
                    // With zero park time there is no stop; the next table entry is taken up on a
                    // later pass.
                    SV.PressureTableNum++; //increment tube counter since we are ready to sample (no parking time)
                    return false;
                } else{
                    // Park starts from a zero velocity set-point.
                    Profile.PVSetPoint = 0.0; //now set up for park
                    return true;
                }
            } else{
                return false;
            }
        }
        private static bool glideOn = false;
        private static double targetPV = Double.NaN;
        /// <summary>
        /// Enum arranging actions described elsewhere
        /// </summary>
        private enum Action{
            setPV = 1,
            lastAction,
            /// <summary>
            /// size equals lastAction, the count of actions including lastAction. A repeated value
            /// is allowed in a C# enum.
            /// </summary>
            size = 2
        }
    }
    /// <summary>
    /// Class Ascend
    /// Continued from Descend
    /// <see cref="Descend"/>
    /// </summary>
    public class Ascend : Profile {
        private const bool inAscend = false;
        private static Action currentAction;

        /// <summary>
        /// Constructor for Ascend
        /// <see cref="Descend.Descend(string)"/>
        /// </summary>
        /// <param name="name"></param>
        public Ascend(String name){
            Ascend.stateName.Clear(); 
            Ascend.stateName.Append(name);
            Ascend.ECTimeout = 7200000; //2 hour (should be plenty of time)
        }
        /// <summary>
        /// This method sets the start point for the ascend profile.
        /// Extends...
        /// <see cref="Descend.doStateEntryActions"/>
        /// </summary>
        /// <returns>a typical return value of 1</returns>
        public override int doStateEntryActions(){
            StateBase.basicStateEntry();
            currentAction = Action.setPV;
            CPF.Elmo.openValve();
            SV.RunPVPID    = true;
            // Moves the index to the first entry at or above the current depth before any
            // comparison in checkEvents.
            skipDeepStations();
            
            Profile.ProfileState.Clear();
            Profile.ProfileState.Append(Profile.profileStateNone);
            return 1;
        }
        /// <summary>
        /// Method selects operations for state Ascend
        /// This state is similar to Descend and is mostly practice at this point.  This state is referencing natural neutral positions and moving towards optimal connection location.
        /// Extends...
        /// <see cref="Descend.doStateActions"/>
        /// </summary>
        /// <returns>A typical return value of 1</returns>
        public override int doStateActions(){ 
            switch (currentAction)
            {
                case Action.setPV:
                    StateBase.ActionReturn = Profile.setPV();
                    // Re-enabled on every pass, so anything that cleared RunPVPID is overridden
                    // while ascending.
                    SV.RunPVPID = true;
                    break;
                case Action.lastAction:
                    currentAction = Action.setPV; //reset back to starting action
                    break;
                default:
                    break;
            }
            currentAction = (Action)StateBase.checkReturn( StateBase.ActionReturn, (int)currentAction );
            return 1;
        }
        /// <summary>
        /// Event check to move state into Park
        /// </summary>
        /// <returns>typical enum indicating next state </returns>
        public override CPFStates checkEvents(){
            // Length - 1 keeps the last entry from triggering park or another increment here. The
            // final leg ends on the surface test below instead.
            if (SV.PressureTableNum < Mission.ascendTable.Length - 1){
                if (SV.Pressure <= Profile.PressureSetPoint){
                    if (Profile.getParkTime() == TimeSpan.Zero){
                        // This falls through to the surface test and stays in ascend. The next
                        // pass compares against the following entry.
                        SV.PressureTableNum++; //increment tube counter since we are ready to sample (no parking time)
                    }
                    else{
                        Profile.PVSetPoint = 0.0; //now set up for park
                        return CPFStates.park;
                    }
                }
            }
            // Checked on every pass, also right after a table step above, so dropping below 1.5
            // always ends the ascent. Both branches go to initProfile; CP mode also flags the data
            // dump and stops the SBE41 profile first.
            if (SV.Pressure < 1.5){
                if (configFile.CPMode) {
                    StateBase.DumpCPData = true;
                    SBE41.sendStopProfile();
                    return CPFStates.initProfile;
                }else return CPFStates.initProfile;
            }
            return CPFStates.ascend;
        }
        /// <summary>
        /// A basic exit state just incase timeout is necessary
        /// Extends...
        /// <see cref="Descend.doExitActions"/>
        /// </summary>
        /// <param name="timedOut"> a bool passed from the state downstream (Descend) not important because timeout will not occur here</param>
        /// <returns>A typical return value of 1</returns>
        public override int doExitActions(bool timedOut){
            // sendStopProfile goes out on every exit, whether or not CP mode was started.
            SBE41.sendStopProfile();
            if (timedOut) {
                StateBase.basicStateExit(true);
            } else {
                StateBase.basicStateExit(false);
            }
            return 1;
        }
        /// <summary>
        /// Timeout of ECs
        /// Extends...
        /// <see cref="Descend.doTimeoutAction"/>
        /// </summary>
        /// <returns>An enum for the next action state</returns>
        public override CPFStates doTimeoutAction(){
            return CPFStates.initProfile;
        }

        //** And here lies the reason for skipping deep stations **
        //Time was overwhelmed getting to deep stations, so intermediate should be skipped in sequence
        private static int skipDeepStations(){
            // Each pass advances at most one entry, and the loop runs Length times, so a whole run
            // of entries deeper than the current pressure can be skipped. With pressures 500, 300,
            // 100, 10 and the float at 250, the index goes 0 → 1 → 2 and stops at 100. It never
            // passes Length - 1.
            for (int i=0; i<Mission.ascendTable.Length; ++i){
                if (SV.PressureTableNum < Mission.ascendTable.Length - 1 && SV.Pressure < Mission.ascendTable[SV.PressureTableNum].pressure){
                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append("Skipping ascend table depth = ");
                    StateBase.sbTemp.Append(Mission.ascendTable[SV.PressureTableNum].pressure.ToString());
                    EngrLogger.writeToColumns(false, StateBase.sbTemp);
                    SV.PressureTableNum++; //increment tube counter
                }
            }
            return 1;
        }        

        /// <summary>
        /// Enum Action indicating an operation
        /// </summary>
        private enum Action{
            setPV = 1,
            lastAction,
            size = 2
        }
    }
    /// <summary>
    /// Class Park
    /// This state holds a constant vital sign reading i.e. a constant pressure or salinity 
    /// This state could be slightly modified to control velocity as well as pressure or salinity
    /// Extends...
    /// <see cref="Profile"/>
    /// </summary>
    public class Park : Profile {
        private static Action currentAction;
        private static TimeSpan parkTime;
        private static System.Threading.Timer parkTimer;
        private static TimeSpan begParkTime;
        private static bool parkPeriodExpired;
        private static bool parkTimedout;

        /// <summary>
        /// Constructor for Park state
        /// <see cref="Descend.Descend(string)"/>
        /// </summary>
        /// <param name="name"></param>
        public Park(String name){
            Park.stateName.Clear(); 
            Park.stateName.Append(name);
            Park.ECTimeout = 93600000; //! This is a 26 hour timer (long park duration hopefully wont be necessary)
	        // Runs once when the state object is built, not on each park entry. Change(-1, -1)
	        // disables the timer.
	        InstrumentHandler.instrumentTimer.Change(-1,-1);  //turn off instrument timer if onetime wiper is state before.
        }
        /// <summary>
        /// Entry state actions to begin a park state
        /// Extends...
        /// <see cref="Descend.doStateEntryActions"/>
        /// </summary>
        /// <returns>A typical return value of 1</returns>
        public override int doStateEntryActions(){
            StateBase.basicStateEntry();
	        Optode.OPT_OFF();
	        FLBB.FLBB_OFF();
            currentAction = Action.findNeutralBuoyancy;
            parkTime = Profile.getParkTime();
            // A new timer is made on every entry. It fires first after parkTime and then every
            // parkTime until doExitActions stops it. Its callback runs on a timer thread, not in
            // the state loop.
            parkTimer = new System.Threading.Timer(new System.Threading.TimerCallback(parkTimerCallback), null, parkTime, parkTime);
            begParkTime = Utility.GetMachineTime();  //set time to settle into intended location
            // Starting the nudge clock at park entry makes the first nudge wait NudgeSettleTime
            // from entry.
            Profile.lastNudgeTime = begParkTime;  //needed for nudge.  set to park reference time switch into nudge.
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Starting park period = ");
            StateBase.sbTemp.Append(parkTime.ToString());
            EngrLogger.writeToColumns(false, StateBase.sbTemp);
	        // Park sampling starts 1 s after entry and repeats every parkSamplePeriod.
	        InstrumentHandler.instrumentTimer.Change(new TimeSpan(0,0,1),Mission.parkSamplePeriod);

            // Cleared after the timer is created; its first callback comes only after parkTime.
            parkPeriodExpired = false;
            parkTimedout = false;
            return 1;
        }
        /// <summary>
        /// Select operational actions for state
        /// This state begins with the findNeutralBuoyancy action and switches to a nudgecontrol action once
        /// neutral buoyancy has been achieved.
        /// </summary>
        /// <returns>A typical return value of 1</returns>
        public override int doStateActions(){
            switch (currentAction)
            {
                case Action.findNeutralBuoyancy:
                	// turn pump on
		            Elmo.openValve();
		            SV.RunPVPID    = true;

                    StateBase.ActionReturn = Profile.setPV();
                    Profile.mtTimeNow = Utility.GetMachineTime();
                    // The first advance happens when sampling is switched on; afterwards there is
                    // one advance every SedTrapLoiter. This block stamps lastSedTrapAdvTime with
                    // the same mtTimeNow, so the next block cannot also fire in this pass unless
                    // SedTrapLoiter is zero or negative. The same pair appears in nudgecontrol and
                    // in Anchor.
                    if (configFile.SedTrapGo && !configFile.SedTrapSampling) {
                        SedTrap.advance(30);
                        configFile.SedTrapSampling = true;
                        Profile.lastSedTrapAdvTime = Profile.mtTimeNow;
                        configFile.SedTrapAdvNum++;
                    }
                    if (configFile.SedTrapSampling && (Profile.mtTimeNow - Profile.lastSedTrapAdvTime) >= configFile.SedTrapLoiter) {
                        SedTrap.advance(30);
                        configFile.SedTrapSampling = true;
                        Profile.lastSedTrapAdvTime = Profile.mtTimeNow;
                        configFile.SedTrapAdvNum++;
                    }

                    // Neutral buoyancy needs all three: inside the in-band, ParkSettleTime elapsed
                    // since entry, and |LPFVelocity| under 0.002. Only then are the motor stopped
                    // and the PID switched off for nudging.
                    if (Profile.InBand && ((Profile.mtTimeNow - begParkTime) >= configFile.ParkSettleTime)) {
                        if (Math.Abs(Program.lpfResults.LPFVelocity) < 0.002){
                            // 2 is Action.nudgecontrol and overrides the setPV result above.
                            StateBase.ActionReturn = 2;  // got to 2 but it isn't showing up anywhere.  so going to nudgecontrol looks like a return 1 to me in the find neutral buoyancy
                            CPF.Elmo.stopMotor();
                            CPF.Elmo.ELMO_OFF();//Should be able to ping ELMO without having it actually move pistons
                            SV.RunPVPID    = false;
                            EngrLogger.writeToColumns(false, "Going to nudge control");
                        }
                    }                    
                    break;
                case Action.nudgecontrol:
                    Profile.mtTimeNow = Utility.GetMachineTime();
                    Profile.setPV();
                    // Outside both bands, nudging gives up and PID control resumes. Staying in
                    // nudgecontrol needs at least ApBand.
                    if (!Profile.InBand && !Profile.ApBand){
                        StateBase.ActionReturn = 1;
                        EngrLogger.writeToColumns(false, "Going to find neutral buoyancy");
                    } else{
                       StateBase.ActionReturn = 2;
                       // Nudges happen only inside the approach band but outside the in-band, at
                       // most one per NudgeSettleTime. The two pressure tests exclude each other,
                       // so a pass sends at most one nudge, and the clock restarts only when one
                       // is sent.
                       if ((Profile.mtTimeNow - Profile.lastNudgeTime) >= configFile.NudgeSettleTime){
                              if (!Profile.InBand) {
                                 if (SV.Pressure > Profile.getTargetPressure() && Program.lpfResults.LPFVelocity <= 0.0){
                                    Elmo.nudge(0);  //drop 1 cm
                                    Profile.lastNudgeTime = Profile.mtTimeNow;
                                 }
                                 if (SV.Pressure < Profile.getTargetPressure() && Program.lpfResults.LPFVelocity >= 0.0){
                                    Elmo.nudge(1);  //raise 1 cm
                                    Profile.lastNudgeTime = Profile.mtTimeNow;
                                 }
                              }
                       }
                    }
                    // Read again because the nudge calls above may have taken time.
                    Profile.mtTimeNow = Utility.GetMachineTime();
                    if (configFile.SedTrapGo && !configFile.SedTrapSampling) {
                        SedTrap.advance(30);
                        configFile.SedTrapSampling = true;
                        Profile.lastSedTrapAdvTime = Profile.mtTimeNow;
                        configFile.SedTrapAdvNum++;
                    }
                         if (configFile.SedTrapSampling && (Profile.mtTimeNow - Profile.lastSedTrapAdvTime) >= configFile.SedTrapLoiter){
                        SedTrap.advance(30);
                        configFile.SedTrapSampling = true;
                        Profile.lastSedTrapAdvTime = Profile.mtTimeNow;
                        configFile.SedTrapAdvNum++;
                    }
                    break;
                case Action.wait:
                    StateBase.ActionReturn = wait();
                    break;
                default:
                    // ActionReturn keeps its previous value here.
                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append("Error, got to default state in Park Action Sequence");
                    EngrLogger.writeToColumns(false, StateBase.sbTemp);
                    StateBase.sbTemp.Clear();
                    break;
            }
            currentAction = (Action)StateBase.checkReturn( StateBase.ActionReturn, (int)currentAction );
            return 1;
        }
         /// <summary>
         /// Event checking method for state change once parkTime has expired
         /// </summary>
         /// <returns>Enum for the next state to advance into</returns>
        public override CPFStates checkEvents(){ 
            return findNextState(); 
        }
        /// <summary>
        /// Exit state actions to terminate in a safe manner for 1.) time out condition and 2.) condition of not hitting time out.  
        /// -It is important not to disrupt race condition priority for both of these cases thus the methodology is necessary
        /// Extends...
        /// <see cref="Descend.doExitActions"/>
        /// </summary>
        /// <param name="timedOut">Boolean passed from downstream indicating whether state timeout was achieved.</param>
        /// <returns>A typical return value of 1</returns>
        public override int doExitActions(bool timedOut){
            if (timedOut) {
                StateBase.basicStateExit(true);
		        InstrumentHandler.instrumentTimer.Change(1,-1); //Turn off instrument timer and reset flag.
		        parkPeriodExpired = false;
            } else {
                StateBase.basicStateExit(false);
            }
	        Optode.OPT_ON();
	        FLBB.FLBB_ON();
            
            // Stops further callbacks; a new timer replaces this one on the next entry.
            parkTimer.Change(-1,-1);
            return 1;
        }
        /// <summary>
        /// Timeout action for the park state
        /// Extends...
        /// <see cref="Descend.doExitActions"/>
        /// </summary>
        /// <returns>An enum to indicate next state</returns>
        public override CPFStates doTimeoutAction(){ 
            // Makes findNextState advance even if the park timer has not fired.
            parkPeriodExpired = false;
            parkTimedout = true;
            return findNextState();
        }
        /// <summary>
        /// Callback method for timer event completion
        /// </summary>
        /// <param name="o"></param>
        private static void parkTimerCallback(Object o){
            parkPeriodExpired = true;
            // Uses its own buffer because the callback runs on a timer thread, while
            // StateBase.sbTemp is used by the state loop.
            System.Text.StringBuilder sbTimer = new System.Text.StringBuilder(64);
            sbTimer.Append("Park Timer expired.  Setting parkPeriodExpired = ");
            sbTimer.Append(parkPeriodExpired.ToString());
            EngrLogger.writeToColumns(false, sbTimer);
        }
        private static int findNeutralBuoyancy(){
            if(callCount >10){ //callCount in [5, 20] works fine
                callCount = 0;
                return 3; //this doesn't do anything
            }else{
                callCount++;
                return 0; //this doesn't do anything
            }
        }
        private static int holdParkPosition(){
            return 1;
        }
        private static int wait(){
            return 3;
        }
        private static CPFStates findNextState(){
            // The table index is incremented once per call that sees expiry. PastState picks the
            // leg to resume, and anything other than descend resumes ascend.
            if (parkPeriodExpired || parkTimedout){
                SV.PressureTableNum++; //increment tube counter
                if (Program.PastState == CPFStates.descend){
                    if (SV.PressureTableNum < Mission.descendTable.Length) return CPFStates.descend; else return CPFStates.startCPMode;
                }else{
                    if (SV.PressureTableNum < Mission.ascendTable.Length) return CPFStates.ascend; else return CPFStates.startCPMode;
                }
            }else{
                return CPFStates.park;
            }
        }
        private static int callCount=0;
        /// <summary>
        /// Private enum definition of the Action enumberation
        /// </summary>
        private enum Action{
            findNeutralBuoyancy = 1,
            nudgecontrol,
            wait,
            lastAction,
            size = 4
        }
    }

    /// <summary>
    /// Class Anchor
    /// </summary>
    public class Anchor : Profile {
        private static Action currentAction;
        private static TimeSpan anchorTime;
        private static System.Threading.Timer anchorTimer;

        /// <summary>
        /// Constructor for Anchor state.  
        /// <see cref="Descend.Descend(string)"/> 
        /// </summary>
        /// <param name="name"></param>
        public Anchor(String name) {
            Anchor.stateName.Clear();
            Anchor.stateName.Append(name);
            Anchor.ECTimeout = 93600000; //! This is a 26 hour timer (long park duration hopefully wont be necessary)
        }
        /// <summary>
        /// Entry states for whole anchor routine.  Turn off downstream instrumentation.  
        /// Extends...
        /// <see cref="Descend.doStateEntryActions"/>
        /// </summary>
        /// <returns>A typical return value of 1</returns>
        public override int doStateEntryActions() {
            StateBase.basicStateEntry();

            // The valve is closed with the bellows left where they are. The position and pressure
            // read below become the references for the oil retreat and false-anchor checks.
            Elmo.closeValve();
            Optode.OPT_OFF();
            FLBB.FLBB_OFF();

            currentAction = Action.setBellowsAnchorPosition;

            anchorTime = Profile.getParkTime();
            // Same timer pattern as Park: first expiry after the park time, then periodic until
            // doExitActions stops it.
            anchorTimer = new System.Threading.Timer(new System.Threading.TimerCallback(anchorTimerCallback), null, anchorTime, anchorTime);
            anchorPeriodExpired = false;

            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Starting anchor period = ");
            StateBase.sbTemp.Append(anchorTime.ToString());
            EngrLogger.writeToColumns(false, StateBase.sbTemp);
            initialAnchorPressure = SV.Pressure;
            initialAnchorBP = Program.bellowsPosition;
            InstrumentHandler.instrumentTimer.Change(new TimeSpan(0, 0, 1), Mission.parkSamplePeriod);

            return 1;
        }
        /// <summary>
        /// Select operations for state  (only one action applied for anchor)
        /// </summary>
        public override int doStateActions() {
            switch (currentAction){
                case Action.setBellowsAnchorPosition:
                    // setBellowsAnchorPosition returns 2 = Action.wait, so the anchor goes
                    // straight to waiting. wait also returns 2 and stays there.
                    StateBase.ActionReturn = setBellowsAnchorPosition();
                    break;
                case Action.wait:
                    Profile.mtTimeNow = Utility.GetMachineTime();
                    if (configFile.SedTrapGo && !configFile.SedTrapSampling) {
                        SedTrap.advance(30);
                        configFile.SedTrapSampling = true;
                        Profile.lastSedTrapAdvTime = Profile.mtTimeNow;
                        configFile.SedTrapAdvNum++;
                    }
                    if (configFile.SedTrapSampling && (Profile.mtTimeNow - Profile.lastSedTrapAdvTime) >= configFile.SedTrapLoiter) {
                        SedTrap.advance(30);
                        configFile.SedTrapSampling = true;
                        Profile.lastSedTrapAdvTime = Profile.mtTimeNow;
                        configFile.SedTrapAdvNum++;
                    }
                    if (Program.ELMO_PWR_STAT) Elmo.ELMO_OFF();  // when it wakes up from crash it has elmo on to execute soft stop routine for the elmo.
                    StateBase.ActionReturn = wait();
                    break;
            }
            currentAction = (Action)StateBase.checkReturn( StateBase.ActionReturn, (int)currentAction );
	        return 1;
        }
        /// <summary>
        /// Event checking method for state transition conditions
        /// </summary>
        /// <returns>The enum for next state transition</returns>
        public override CPFStates checkEvents() {
            // Expiry wins over the bellows and false-anchor checks on the same pass.
            if (anchorPeriodExpired){
                return CPFStates.startCPMode;
            }else{
                checkBellowsOilRetreat();
                if (checkFalseAnchor()){
                    return CPFStates.descend;
                }else{
                    return CPFStates.anchor;
                }
            }
        }
        /// <summary>
        /// Terminate anchor state by turning back on instrumentation and burning JV prior to bellowsUp()
        /// Extends...
        /// <see cref="Descend.doExitActions"/>
        /// </summary>
        /// <param name="timedOut"></param>
        /// <returns>Returns typical return value of 1</returns>
        public override int doExitActions(bool timedOut) {
            if (timedOut) {
                StateBase.basicStateExit(true);
            } else {
                StateBase.basicStateExit(false);
            }
                
            Optode.OPT_ON();
	        FLBB.FLBB_ON();
 	        InstrumentHandler.instrumentTimer.Change(1,-1); //Turn off instrument timer.
            anchorTimer.Change(-1, -1);
            // The next profile starts from the first table entry.
            SV.PressureTableNum = 0;
            return 1;
        }
        public override CPFStates doTimeoutAction() {
            return CPFStates.startCPMode;
        }
        /// <summary>
        /// Bellows command to hold constant position for anchor state
        /// </summary>
        /// <returns>An enum for next state</returns>
        private static int setBellowsAnchorPosition(){
            return 2;
        }
        /// <summary>
        /// Timer callback method with anchor state termination conditions
        /// </summary>
        /// <param name="o"></param>
        private static void anchorTimerCallback(Object o)   {
            anchorPeriodExpired = true;
        }
        /// <summary>
        /// Controls retreat in bellows during anchor state upon hitting initial set-point
        /// </summary>
        private static void checkBellowsOilRetreat(){
            // Hysteresis against initialAnchorBP: with a reference of 100, extending starts below
            // 99.0 and stops above 99.7. While the position stays below 99.0, the extend command
            // and log line repeat on every pass.
            if (Program.bellowsPosition < initialAnchorBP - 1.0){
                Elmo.extendBellows(2000);
                anchorBellowsExtend = true;
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Extending bellows back to initial anchor position");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
            }
            if (anchorBellowsExtend){
                if (Program.bellowsPosition > initialAnchorBP - .3){
                    Elmo.stopMotorAndCloseValve();
                    anchorBellowsExtend = false;
                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append("Stop extending bellows");
                    EngrLogger.writeToColumns(false, StateBase.sbTemp);
                }
            }
        }
        /// <summary>
        /// Method deals with conditions of a false anchor
        /// </summary>
        /// <returns>A boolean indicating whether a false anchor has occurred</returns>
        private static bool checkFalseAnchor(){
            // A rise of 5 or more over the pressure at anchor entry counts as a false anchor and
            // leads back to descend.
            if (SV.Pressure - initialAnchorPressure >= 5) return true; else return false;
        }
        /// <summary>
        /// Method to hold bellows constant, or to just stop command if neeed be.
        /// </summary>
        private static int wait() {
            return 2;
        }
        /// <summary>
        /// Private double holding the initial anchor pressure setting for reference
        /// </summary>
        private static double initialAnchorPressure = Double.NaN;

        /// <summary>
        /// Private double holding the anchor bellows position as initial reference
        /// </summary>
        private static double initialAnchorBP = Double.NaN;

        /// <summary>
        /// Boolean for time-period expired upon timer event call completion
        /// </summary>
        private static Boolean anchorPeriodExpired = false;
        
        /// <summary>
        /// Boolean for controlling retreat bellow extending when Anchoring
        /// </summary>
        private static Boolean anchorBellowsExtend = false;
        
        /// <summary>
        /// Indexed level of Anchor action
        /// </summary>
        private enum Action{
            setBellowsAnchorPosition = 1,
            wait,
            lastAction,
            size = 3
        }
    }
    /// <summary>
    /// Class for startCPMode
    /// Extends...
    /// <see cref="Profile"/>
    /// </summary>
    public class StartCPMode : Profile {
        private static Action currentAction;
        private static int numTrys;

        /// <summary>
        /// Constructor for startCPMode
        /// <see cref="Descend.Descend(string)"/>
        /// </summary>
        /// <param name="name"></param>
        public StartCPMode(String name) {
            StartCPMode.stateName.Clear();
            StartCPMode.stateName.Append(name);
            // 120000 ms = 2 min.
            StartCPMode.ECTimeout = 120000; //2 min
        }
        /// <summary>
        /// Entry actions for startCPMode state
        /// Extends...
        /// <see cref="Descend.doStateEntryActions"/>
        /// </summary>
        /// <returns>Returns typical value of 1</returns>
        public override int doStateEntryActions() {
            StateBase.basicStateEntry();
            currentAction = Action.sendCRLF;
		    // Turned back on in doExitActions.
		    SV.CheckStuckPressure = false;
		    SV.SbeTimerOn = false;
            // Ends sediment trap sampling with one last advance and clears both flags, so Park and
            // Anchor stop advancing the trap.
            if (configFile.SedTrapSampling){
                SedTrap.advance(30);
                configFile.SedTrapSampling = false;
                configFile.SedTrapGo = false;
            }
            return 1;
        }
        /// <summary>
        /// State checks to complete startCPmode initiation
        /// </summary>
        /// <returns>Returns sbe41 tiemr stopped, send crlf, send startprofile, restart command,and last action for fail-safe and non-bad start procedures</returns>
        public override int doStateActions() {
            switch (currentAction) {
                case Action.stopSBE41Timer:
                    StateBase.ActionReturn = stopSBE41Timer();
                    break;
                case Action.checkSBE41Timer:
                    StateBase.ActionReturn = checkSBE41Timer();
                    break;
                case Action.sendCRLF:
                    StateBase.ActionReturn = sendCRLFWait();
                    break;
                case Action.sendStartProfile:
                    StateBase.ActionReturn = sendStartProfileWait();
                    break;
                case Action.restartCommandTimer:
                    StateBase.ActionReturn = restartCommandTimer();
                    break;
                case Action.lastAction:
                    break;
            }
            currentAction = (Action)StateBase.checkReturn( StateBase.ActionReturn, (int)currentAction );
            return 1;
        }
        /// <summary>
        /// Transition out of startcpmode.  DeAnchor state if the past state was anchor, otherwise ascend state.
        /// </summary>
        public override CPFStates checkEvents() {
            // currentAction already holds the action chosen in doStateActions on this pass.
            if (currentAction == Action.lastAction && Program.PastState == CPFStates.anchor){
                Elmo.openValve();
                return CPFStates.deAnchor;
            }else if(currentAction == Action.lastAction) return CPFStates.ascend; else return CPFStates.startCPMode;
        }
        /// <summary>
        /// Exit state for startCPMode.  Primarily exit state actions are in the doStateActions method
        /// Extends...
        /// <see cref="Descend.doExitActions"/>
        /// </summary>
        /// <param name="timedOut"></param>
        public override int doExitActions(bool timedOut) {
            if (timedOut) {
                StateBase.basicStateExit(true);
            } else {
                StateBase.basicStateExit(false);
            }
            SV.CheckStuckPressure = true;
            return 1;
        }
        /// <summary>
        /// Timeout returns to proper profile depending on past state
        /// </summary>
        public override CPFStates doTimeoutAction() {
            // On timeout, CP data dumping and CP mode are switched off before leaving.
            Profile.dumpCPData = false;
            SV.InCPMode = false;
            if (Program.PastState == CPFStates.anchor){
                Elmo.openValve();
                return CPFStates.deAnchor;
            }else return CPFStates.ascend;
        }

        /// <summary>
        /// Halts timer associated with the SBE41 status
        /// </summary>
        private static int stopSBE41Timer() {
            numTrys = 0;
            return 3;
            
        }
        /// <summary>
        /// Gives check statement to stop the SBE41 timer and allow it to move into a new instruction
        /// </summary>
        private static int checkSBE41Timer() {
            // Up to 10 polls (return 2 repeats this action) before giving up with 5.
            if (numTrys <10) {
                if (SBE41.SBE41TimerStopped) {
                    StateBase.sbTemp.Clear();
                    StateBase.sbTemp.Append("SBE41 Timer Stopped, Sending SBE41 CR/LF");
                    EngrLogger.writeToColumns(false, StateBase.sbTemp);
                    return 3;
                } else {
                    ++numTrys;
                    return 2;
                }
            } else {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Exceed number of SBE41 Timer Stopped trys, exiting startCPMode");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                numTrys = 0;
                return 5;
            }
        }
        /// <summary>
        /// Action to send carriage return line feed to the SBE41 to start the command sequence
        /// <see cref="SBE41.commands.crlf"/>
        /// </summary>
        private static int sendCRLFWait() {
            // waitForResponse gives 1 for a reply, 0 to retry, anything else to give up. These map
            // to 4 sendStartProfile, 3 sendCRLF again and 5 restartCommandTimer. Retries are
            // bounded only by the 2 min state timeout.
            int retVal = SBE41.waitForResponse(SBE41.commands.crlf);
            if (retVal == 1) {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Got CR/LF response, sending startprofile");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                return 4;
            } else if (retVal == 0) {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Didn't get CR/LF response, trying again");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                return 3;
            } else {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Didn't get CR/LF response, exiting startCPMode");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                return 5;
            }
        }
        /// <summary>
        /// Sends startprofile to start the SBE41 continuous profile sampling
        /// <see cref="SBE41.commands.startProfile"/>
        /// </summary>
        private static int sendStartProfileWait() {
            int retVal = SBE41.waitForResponse(SBE41.commands.startProfile);
            if (retVal == 1) {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Got startprofile response");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                Profile.dumpCPData = true;
                SV.InCPMode = true;
                // Continuous profiling samples every 1 s, so the PID is recomputed for h = 1 (den
                // 122, p4 = 800) and its state is reset. The other two paths put back h = 3.
                SBE41.ctdSamplePeriod = 1;
                BuoyancyControl.calcPIDConstants();
                // 6 = lastAction, so checkEvents leaves the state on this pass.
                return 6;
            } else if (retVal == 0) {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Didn't get startprofile response, retrying");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                Profile.dumpCPData = false;
                SV.InCPMode = false;
                SBE41.ctdSamplePeriod = 3;
                BuoyancyControl.calcPIDConstants();
                return 4;
			} else {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Didn't get startprofile response, exiting startCPMode");
                EngrLogger.writeToColumns(false, StateBase.sbTemp);
                Profile.dumpCPData = false;
                SV.InCPMode = false;
                SBE41.ctdSamplePeriod = 3;
                BuoyancyControl.calcPIDConstants();
                return 5;
            }
        }
        /// <summary>
        /// Fail-safe to restart the SBE41 command timer when CP mode didn't start
        /// </summary>
        private static int restartCommandTimer() {
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("CP Mode didn't start, restarting SBE41 command timer");
            EngrLogger.writeToColumns(false, StateBase.sbTemp);
            SBE41.sendCRLF();
            Thread.Sleep(1000);
            SBE41.stopSBE41Timer = false;
            SBE41.restartTimer(500, 3000);
            Profile.dumpCPData = false;
            SV.InCPMode = false;
            return 6;
        }

        /// <summary>
        /// Indexing of actions included for this state
        /// </summary>
        private enum Action {
            stopSBE41Timer = 1,
            checkSBE41Timer,
            sendCRLF,
            sendStartProfile,
            restartCommandTimer,
            lastAction,
            size = 6
        }
    }
    /// <summary>
    /// Class DeAnchor
    /// This state commands a bellows adjustment and waits to come out of anchor once slope or pressure have reached set-points
    /// </summary>
    public class DeAnchor : Profile {
        private static Action currentAction;

        /// <summary>
        /// Constructor for deAnchor state
        /// </summary>
        /// <param name="name"></param>
        public DeAnchor(String name) {
            DeAnchor.stateName.Clear();
            DeAnchor.stateName.Append(name);
            // 1800000 ms = 30 min. On timeout the float ascends anyway.
            DeAnchor.ECTimeout = 1800000; //30 min
        }
        
        /// <summary>
        /// Entry actions for deAnchor
        /// </summary>
        /// <returns>Returns a typical value of 1</returns>
        public override int doStateEntryActions() {

            StateBase.basicStateEntry();
            currentAction = Action.startExtendBellows;
            deAnchorThresholdCount = 0;
		    deAnchorStartPressure = SV.Pressure;
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Deanchor JV = ");
            // Logs the same count that startExtendBellows sends.
            StateBase.sbTemp.Append(10000.ToString("F1"));
            EngrLogger.writeToColumns(false, StateBase.sbTemp.ToString());
            // Ticks are 100 ns units, so dividing by 1e7 gives seconds.
            SBE41.LPFPressure(SV.Pressure, SV.PressureTimeStamp.Ticks / 1e7, true);
            // PID history is cleared before the valve opens and the bellows extend.
            BuoyancyControl.resetPVPID();
            Elmo.openValve();
            return 1;
        }
        /// <summary>
        /// Selects deAnchor state operations
        /// </summary>
        /// <returns>Returns typical value of 1</returns>
        public override int doStateActions(){
            switch (currentAction) {
                case Action.startExtendBellows:
                    StateBase.ActionReturn = startExtendBellows();
                    break;
                case Action.wait:
                    StateBase.ActionReturn = wait();
                    break;
                case Action.lastAction:
                    break;
            }
            currentAction = (Action)StateBase.checkReturn( StateBase.ActionReturn, (int)currentAction );
            return 1;
        }
        /// <summary>
        /// Transition state evaluation
        /// </summary>
        /// <returns>Transition to ascend once deanchor conditions are met</returns>
        public override CPFStates checkEvents(){
            if (checkDeAnchorConditions()) return CPFStates.ascend; else return CPFStates.deAnchor;
        }
        /// <summary>
        /// Exit state call back method
        /// </summary>
        /// <param name="timedOut"></param>
        /// <returns>Typical return value of 1</returns>
        public override int doExitActions(bool timedOut){
            if (timedOut) {
                StateBase.basicStateExit(true);
            } else {
                StateBase.basicStateExit(false);
            }
            return 1;
        }
        /// <summary>
        /// Timeout transition call back method
        /// </summary>
        /// <returns>Returns transition to Ascend state</returns>
        public override CPFStates doTimeoutAction(){
            return CPFStates.ascend;
        }
        /// <summary>
        /// Bellows actuator call back method
        /// </summary>
        /// <returns>New state</returns>
        private static int startExtendBellows() {
            // One extend command is sent; the state then waits (2 = wait) for the pressure or
            // slope condition.
            Elmo.extendBellows(10000);
            return 2;
        }
        /// <summary>
        /// Incremental hold position back method upon which state to move forward from 
        /// </summary>
        private static int wait(){ 
            return 2;
        }
        /// <summary>
        /// Transition condition for deAnchor state
        /// </summary>
        /// <returns>Boolean saying true or false</returns>
        private static Boolean checkDeAnchorConditions() {
            // Pressure needs 10 consecutive passes with filtered pressure more than 5 above the
            // start, and one pass at or below resets the count. A slope above 0.020 ends the state
            // at once and is the reason logged when both hold.
            if ((Program.lpfResults.LPFPressure - deAnchorStartPressure) > 5) deAnchorThresholdCount++; else deAnchorThresholdCount = 0;

            if (Program.lpfResults.slope > .020 || deAnchorThresholdCount >= 10) {
                if (Program.lpfResults.slope > .020) EngrLogger.writeToColumns(false, "Deanchor velocity (slope) threshold exceeded");
                else EngrLogger.writeToColumns(false, "Deanchor pressure threshold exceeded");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Count instrumentation to leave state
        /// </summary>
        private static Int32 deAnchorThresholdCount = 0;
        private static double deAnchorStartPressure = Double.NaN;

        /// <summary>
        /// Index values for accessing correct state
        /// </summary>
        private enum Action {
            startExtendBellows=1,
            wait,
            lastAction,
            size = 3
        }
    }
    /// <summary>
    /// Mode for recoveryMode state
    /// </summary>
    public class RecoveryMode : Profile {
        private static Action currentAction;

        /// <summary>
        /// Constructor for recoveryMode state
        /// </summary>
        /// <param name="name"></param>
        public RecoveryMode(String name) {
            RecoveryMode.stateName.Clear();
            RecoveryMode.stateName.Append(name);
            RecoveryMode.ECTimeout = 1500000; //25 min, may allow a large blip to the surface before we go back into a profile
        }
        /// <summary>
        /// Entry state call back method
        /// </summary>
        /// <returns>Returns a value of 1</returns>
        public override int doStateEntryActions() {
            StateBase.basicStateEntry();
            currentAction = Action.inflateBellows;
            IModem.ON();
            EVK7GPS.ON();
            Elmo.ELMO_ON();
            // Each instrument is powered down only when its status flag says it is on.
            if (Program.FLBB_PWR_STAT) FLBB.FLBB_OFF();
            if (Program.OPT_PWR_STAT) Optode.OPT_OFF();
            SV.CheckStuckPressure = false;
            SV.RecoveryMode = true;
            SV.ForceRecoveryMode = false;
            InstrumentHandler.clearSBDWTCPData(); //clear water-column  sensors from SBD message
            return 1;
        }
        /// <summary>
        /// Opts for recoveryMode state
        /// </summary>
        /// <returns>Returns callback for moving Bellows into correct positoin for recoveryMode</returns>
        public override int doStateActions() {
            switch (currentAction) {
                case Action.inflateBellows:
                    StateBase.ActionReturn = moveBellowsToRMPosition();
                    break;
                case Action.wait:
                    StateBase.ActionReturn = wait();
                    break;
                case Action.lastAction:
                    break;
            }
            currentAction = (Action)StateBase.checkReturn( StateBase.ActionReturn, (int)currentAction );
            return 1;
        }
        /// <summary>
        /// Check events for changing states.  No return from this state
        /// The hardware button pressed is the only way back from this.
        /// </summary>
        /// <returns>Returns transition to surfaceOps once Bellows has been moved into correct position</returns>
        public override CPFStates checkEvents(){
            // The only exit besides the 25 min timeout, which also goes to surfaceOps.
            if (Program.bellowsPosition >= 153){
                return CPFStates.surfaceOps;
            }else{
                return CPFStates.recoveryMode;
            }
        }
        /// <summary>
        /// Exit state call back method
        /// </summary>
        /// <param name="timedOut"></param>
        /// <returns>A typical return value of 1</returns>
        public override int doExitActions(bool timedOut){
            if (timedOut) {
                StateBase.basicStateExit(true);
            } else {
                StateBase.basicStateExit(false);
            }
            return 1;
        }
        /// <summary>
        /// Timeout transition call back method
        /// </summary>
        /// <returns>Returns to surfaceOps state</returns>
        public override CPFStates doTimeoutAction(){
            return CPFStates.surfaceOps;
        }
        /// <summary>
        /// Bellows command call back method
        /// </summary>
        /// <returns>Incremental setting for bellows position correctly</returns>
        private static int moveBellowsToRMPosition() {
            if (Program.bellowsPosition < 153.1) {
                // Extend is issued only when the motor is not already extending, and either way
                // return 1 keeps this action. At 153.1 or more the motor stops and 2 moves to
                // wait.
                if (!Elmo.extending) {
                    Elmo.extendBellows(20000);
                    return 1;  //come back to current action after timeout
                }
                else return 1;  //extend command is running.  keep extending.
            }
            else {
                Elmo.stopMotor();
                return 2;
            }
        }
        /// <summary>
        /// Same as bellowsRM
        /// </summary>
        private static int wait() {
            return 2;
        }
        /// <summary>
        /// Indexing action of recoveryMode
        /// </summary>
        private enum Action {
            inflateBellows = 1,
	        wait,
            lastAction,
            size = 3
        }
    }
}
