/*
 * Switches the CTD from timed command-mode sampling to its continuous profiling (CP) mode before
 * the float moves on. doStateActions runs one step per call: stop the CTD command-mode timer, wait
 * for a CR/LF reply, then send startprofile and wait for its reply. On success the CP flags are
 * set and the buoyancy PID is retuned for the CP sample period. On a failed reply the command-mode
 * timer is restarted instead. Either way the sequence ends at lastAction, where checkEvents sends
 * the float to DeAnchor if it came from Anchor, and otherwise to Ascend.
 */
using Microsoft.SPOT.Hardware;
using System;
using System.Threading;
using SensorModules;
using HWModules;
using SWModules;

namespace CPF.Profile_States
{
    public class StartCPMode : Profile
    {
        /// <summary>
        /// Values run from stopSBE41Timer = 1 up to lastAction = 6, and size equals lastAction.
        /// </summary>
        public enum Action { stopSBE41Timer = 1, checkSBE41Timer, sendCRLF, sendStartProfile, restartCommandTimer, lastAction, size = lastAction };
        private static Action currentAction;

        public StartCPMode(String name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 600000;    // 10 min timeout in milliseconds
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();                  // do state entry actions in base class

            // Each entry restarts the sequence from the first step.
            currentAction = Action.stopSBE41Timer;

            return RetState.OK;
        }

        #region doStateActions

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.stopSBE41Timer:
                    ctd1.stopCommandModeTimer();
                    // Goes straight on to the CR/LF exchange without logging.
                    nextAction = (int)Action.sendCRLF;
                    break;
                case Action.sendCRLF:
                    nextAction = sendCRLFWait();
                    break;
                case Action.sendStartProfile:
                    nextAction = sendStartProfileWait();
                    break;
                case Action.restartCommandTimer:
                    nextAction = restartCommandTimer();
                    break;
                // Nothing more to do here; checkEvents sees lastAction and leaves the state.
                case Action.lastAction:
                    break;
            }

            // if all actions in previous state are done then true is returned and
            // the appropriate action returns -1 so the instrument will fall through
            // the CASE statement. This way actions can be overlapped.
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);

            return RetState.OK;
        }

        private int stopSBE41Timer()
        {
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("Stopping SBE41 Timer");
            EngrLogger.writeToColumns(StateBase.sbTemp);
            ctd1.stopCommandModeTimer();
            return (int)Action.checkSBE41Timer;
        }

        private int sendCRLFWait()
        {
            int sendCRLFWaitRet;
            // A waitForResponse result of 1 is a reply. 0 means still waiting, so this step
            // repeats on the next call. Anything else ends the attempt and falls back to command
            // mode.
            sendCRLFWaitRet = ctd1.waitForResponse(SBE41CTD.commands.CR, 5, 5);
            if (sendCRLFWaitRet == 1)
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Got CR/LF response, sending startprofile");
                EngrLogger.writeToColumns(StateBase.sbTemp);
                return (int)Action.sendStartProfile;
            }
            else if (sendCRLFWaitRet == 0)
            {
                return (int)Action.sendCRLF;
            }
            else
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Didn't get CR/LF response timed out, exiting startCPMode");
                EngrLogger.writeToColumns(StateBase.sbTemp);
                return (int)Action.restartCommandTimer;
            }
        }

        private int sendStartProfileWait()
        {
            int sendStartProfileWaitRet;
            sendStartProfileWaitRet = ctd1.waitForResponse(SBE41CTD.commands.startprofile, 3, 0);
            if (sendStartProfileWaitRet == 1)
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Got startprofile response");
                EngrLogger.writeToColumns(StateBase.sbTemp);
                // CP mode is confirmed: the flags mark CP data for dumping, and the PID constants
                // are recomputed for the CP sample period.
                Profile.dumpCPData = true;
                SV.InCPMode = true;
                buoyancyEngine.calcPIDConstants(MissionConfig.SBE41CPSamplePeriod);
                return (int)Action.lastAction;
            }
            else if (sendStartProfileWaitRet == 0)
            {
                // While still waiting, the CP flags stay off so nothing treats the CTD as
                // profiling before it answers.
                Profile.dumpCPData = false;
                SV.InCPMode = false;
                return (int)Action.sendStartProfile;
            }
            else
            {
                StateBase.sbTemp.Clear();
                StateBase.sbTemp.Append("Didn't get startprofile response timed out, exiting startCPMode");
                EngrLogger.writeToColumns(StateBase.sbTemp);
                Profile.dumpCPData = false;
                SV.InCPMode = false;
                // The PID is tuned back to the command-mode period, matching the timer that
                // restartCommandTimer starts.
                buoyancyEngine.calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
                return (int)Action.restartCommandTimer;
            }
        }

        /// <summary>
        /// Returns the CTD to timed command-mode sampling after a failed start; the CR/LF and a
        /// one-second pause come before the timer restarts. It still ends at lastAction, so the
        /// float leaves this state without CP mode.
        /// </summary>
        private int restartCommandTimer()
        {
            StateBase.sbTemp.Clear();
            StateBase.sbTemp.Append("CP Mode didn't start, restarting SBE41 command timer");
            EngrLogger.writeToColumns(StateBase.sbTemp);

            ctd1.sendCRLF();
            Thread.Sleep(1000);
            ctd1.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);
            Profile.dumpCPData = false;
            SV.InCPMode = false;
            return (int)Action.lastAction;
        }
        #endregion

        public override CPFStates checkEvents()
        {
            // Exit waits for lastAction whether or not CP mode started. After an Anchor, the valve
            // is opened through openMV before going to DeAnchor.
            if (currentAction == Action.lastAction && SV.PastState == CPFStates.Anchor)
            {
                buoyancyEngine.openMV();
                return CPFStates.DeAnchor;
            }
            else if (currentAction == Action.lastAction)
            {
                return CPFStates.Ascend;
            }
            else
            {
                return CPFStates.StartCPMode;
            }
        }

        //--------------------------------------------------------------------

        public override int doExitActions(bool timedOut)
        {
            if (timedOut)
            {
                basicStateExit(true);   //do basic exit actions in base class
            }
            else
            {
                basicStateExit(false);  //do basic exit actions in base class
            }
            
            return RetState.OK;
        }

        //--------------------------------------------------------------------

        public override CPFStates doTimeoutAction()
        {
            // After the 10 min timeout, CP mode is treated as not started, and the float goes
            // where checkEvents would have sent it.
            Profile.dumpCPData = false;
            SV.InCPMode = false;
            if (SV.PastState == CPFStates.Anchor)
            {
                buoyancyEngine.openMV();
                return CPFStates.DeAnchor;
            }
            else
                return CPFStates.Ascend;          // back to Profile mode
        }
    }
}
