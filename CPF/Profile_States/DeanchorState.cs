/*
 * Drives the float off the bottom. On entry it records the raw pressure as a reference, logs the
 * deanchor buoyancy amount, feeds the current sample to the pressure filter, resets the
 * buoyancy-engine controller and opens the valve. The action sequence starts with one buoyancy
 * increase and then runs wait, while checkEvents re-tests the filtered pressure and slope on every
 * cycle and moves to Ascend once either test passes. A state timeout also leads to Ascend.
 */
using System;

using SWModules;
using HWModules;
using CPF.Profile_States;
using SensorModules;

namespace CPF.Profile_States
{
        public class Deanchor : Profile
        {
            private enum Action { startExtendBellows = 0x01, wait, lastAction, size = lastAction };
            static Action currentAction;
            /// <summary>
            /// Counts consecutive checks in which the filtered pressure exceeds the entry pressure
            /// by more than the configured minimum; any check that does not resets it to zero, so
            /// only an unbroken run can reach the threshold.
            /// </summary>
            static int deAnchorThresholdCount = 0;
            static double deAnchorStartPressure = double.NaN;
                
            public Deanchor(string name)
            {
                stateName.Clear();
                stateName.Append(name);
                ECTimeout = 30 * 60 * 1000;
            }

            public override int doStateEntryActions()
            {
                basicStateEntry();
                currentAction = Action.startExtendBellows;
                // reset threshold count and record start pressure
                deAnchorThresholdCount = 0;
                // Reference pressure for the whole state; checkDeAnchorConditions measures change
                // against this value rather than against the previous sample.
                deAnchorStartPressure = ctd1.SBE41LPF.RawPressure;
                sbTemp.Clear();
                sbTemp.Append("Deanchor JV = ");
                sbTemp.Append(MissionConfig.DeanchorJV.ToString("F1"));
                EngrLogger.writeToColumns(new Object[] { sbTemp.ToString() });
                // The timestamp is converted from ticks to seconds as a double before it is passed
                // to the filter along with the current raw pressure.
                ctd1.LPFPressure(ctd1.SBE41LPF.RawPressure, SV.PressureTimeStamp.Ticks / (double)TimeSpan.TicksPerSecond, MissionConfig.SBE41CPSamplePeriod, true);
                buoyancyEngine.resetPVPID();
                buoyancyEngine.openMV();
                return RetState.OK;
            }

            public override int doStateActions()
            {
                switch (currentAction)
                {
                    case Action.startExtendBellows:
                        nextAction = startExtendBellows();
                        break;
                    case Action.wait:
                        nextAction = wait();
                        break;
                    default: break;
                }
                currentAction = (Action)checkActionReturn(nextAction, (int)currentAction);
                return RetState.OK;
            }

            public override CPFStates checkEvents()
            {
                if (checkDeAnchorConditions())
                    return CPFStates.Ascend;
                else 
                    return CPFStates.DeAnchor;
            }

            public override int doExitActions(bool timedOut)
            {
                if (timedOut)
                {
                    // deanchor can stay on w/o watchdog reset
                    basicStateExit(true);
                }
                else
                {
                    basicStateExit(false);
                }
                return RetState.OK;
            }

            public override CPFStates doTimeoutAction()
            {
                return CPFStates.Ascend;
            }

            // action methods
            private int startExtendBellows()
            {
                // Requests the configured deanchor buoyancy increase; like wait, it reports Wait
                // to checkActionReturn, which decides the next action.
                buoyancyEngine.increaseBuoyancy(MissionConfig.DeanchorJV, true);
                return RetState.Wait;
            }

            private static int wait()
            {
                return RetState.Wait;
            }

            private bool checkDeAnchorConditions()
            {
                // Example: with a count threshold of 3, three calls in a row with the filtered
                // pressure over the minimum are needed; a single call at or under it starts the
                // count again from zero.
                if (ctd1.lpfResults.LPFPressure - deAnchorStartPressure > MissionConfig.DeanchorPressureMinimum )
                    deAnchorThresholdCount++;
                else
                    deAnchorThresholdCount = 0;

                // The slope test ends the state on a single call without waiting for the count;
                // the log line records which test fired, and names the slope when both hold.
                if (ctd1.lpfResults.slope > MissionConfig.DeanchorVelocityLimit || deAnchorThresholdCount >= MissionConfig.DeanchorPressureCountThreshold)
                {
                    if (ctd1.lpfResults.slope > MissionConfig.DeanchorVelocityLimit)
                        EngrLogger.writeToColumns(new Object[] { "Deanchor velocity (slope) threshold exceeded" });
                    else
                        EngrLogger.writeToColumns(new Object[] { "Deanchor pressure threshold exceeded" });
                    return true;
                }
                else
                    return false;
            }
        }
}
