using System;
using System.IO.Ports;
using System.Threading;

using HWModules;
using SWModules;
using CPF.Profile_States;
using SensorModules;

namespace CPF.Profile_States
{
    public class Ascend : Profile
    {
        const Boolean inAscend = false;
        public enum Action { ascendActions = 0x01, lastAction, size = lastAction };

        static
        Action currentAction;
        public int CurrentAction { get { return (int)currentAction; } }

        public Ascend(string name)
        {
            stateName.Clear();
            stateName.Append(name);
            ECTimeout = 30 * 60 * 1000;
        }

        public override int doStateEntryActions()
        {
            basicStateEntry();
            ProfileState.Clear();
            ProfileState.Append(profileStateNone);
            // msg header and log file
            sbTemp.Clear();
            sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            sbTemp.Append('\t');
            sbTemp.Append("Start Ascend, bellows position = ");
            sbTemp.Append(SV.BellowsPosition.ToString("f2"));
            SciLogger.writeToLog(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("Start Ascend");
            sbTemp.Append('\t');
            sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            SciLogger.appendToMsgFooter(sbTemp);

            // check to see if deep station sampling needs to be skipped on this profile
            skipDeepStations();
            currentAction = Action.ascendActions;
            msc1.ResetSequencers();
            buoyancyEngine.openMV();
            // wait a bit for several intervals before turning on PVPID
            Thread.Sleep(500);
            SV.RunPVPID = true;
            // assert upper limit on queue processing if going to start PVPID with initial condition from pressure
            MessageQueue.Instance.processQMaxLimit();
            SBE41CTD.runAscendPVPID = true;
            return RetState.OK;
        }

        public override int doStateActions()
        {
            switch (currentAction)
            {
                case Action.ascendActions:
                    nextAction = setPV();
                    // turn on PVPID
                    SV.RunPVPID = true;
                    // execute SequenceT1T2Samples. Normally this would be called by CTD,
                    // but CTD going away in CP states (saving power)
                    msc1.SequenceT1T2Samples();
                    break;
                case Action.lastAction:
                    currentAction = Action.ascendActions;
                    break;
                default: break;
            }
            currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
            return RetState.OK;
        }

        public override CPFStates checkEvents()
        {
            // basic stuff first
            // check to see if away from pressure table entry
            if (SV.PressureTableNum < Mission.ascendTable.Length)
            {
                if (ctd1.SBE41LPF.RawPressure <= PressureSetPoint)
                {
                    // check to see if parking required
                    if (getParkTime() == TimeSpan.Zero)
                    {
                        // at station: save current segment log file
                        SciLogger.startNewSampleCycle(SciLogger.Instruments.ParkSample);
                        SV.PressureTableNum++;
                    }
                    else
                    {
                        // setting PVSetPoint to zero, ascend PVPID should decrease bellows content
                        PVSetPoint = 0.0;
                        return CPFStates.Park;  
                    }
                }
            }

            // check to see if we've reached cutoff
            if (ctd1.SBE41LPF.RawPressure < MissionConfig.CpPressureCutoff + 0.5)
            {
                if (MissionConfig.CPMode)
                {
                    ctd1.sendStopProfile();
                }
                sbTemp.Clear();
                sbTemp.Append("At CP mode pressure cutoff, stopping profile: ");
                sbTemp.Append(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
                SciLogger.appendToMsgHeader(sbTemp);
                EngrLogger.Comment(sbTemp.ToString());
                return CPFStates.Init_Profile;
            }
            return CPFStates.Ascend;
        }

        public override int doExitActions(bool timedOut)
        {
            ctd1.sendStopProfile();
            msc1.ResetSequencers();
            // GPS on for near-surface maneuvers
            gps1.powerUp();
            // iridium on for surface communications
            btConsole.powerUp();
            if (timedOut)
            {
                sbTemp.Clear();
                sbTemp.Append("Ascend State Timed Out: ");
                sbTemp.Append(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
                SciLogger.appendToMsgHeader(sbTemp);
                EngrLogger.Comment(sbTemp.ToString());
                basicStateExit(true);
            }
            else
            {
                sbTemp.Clear();
                sbTemp.Append("Ascend State Normal Exit: ");
                sbTemp.Append(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
                SciLogger.appendToMsgHeader(sbTemp);
                EngrLogger.Comment(sbTemp.ToString());
                basicStateExit(false);
            }
            return RetState.OK;
        }

        public override CPFStates doTimeoutAction()
        {
            return CPFStates.Init_Profile;
        }

        private int skipDeepStations()
        {
            for (int c = 0; c < Mission.ascendTable.Length; c++)
            {
                if (SV.PressureTableNum < Mission.ascendTable.Length - 1 && ctd1.SBE41LPF.RawPressure < Mission.ascendTable[SV.PressureTableNum].pressure)
                    SV.PressureTableNum++;
            }
            sbTemp.Clear();
            sbTemp.Append("Starting at ascend table depth = ");
            sbTemp.Append(Mission.ascendTable[SV.PressureTableNum].pressure.ToString());
            EngrLogger.writeToColumns(new Object[] { sbTemp });
            return RetState.OK;
        }
    }
}
