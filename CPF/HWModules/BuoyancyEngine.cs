// The buoyancy engine the states drive: the Elmo pump motor and valve (Elmo.cs), the platform-velocity
// PID with its IB and OB bands (BuoyancyControlCS1.cs) and the bellows string pot (ADC2485CS1.cs).
using System.Text;
using CPF;
using SWModules;

namespace HWModules
{
    public class BuoyancyEngine
    {
        #region variables
        static BuoyancyEngine instance;
        public static BuoyancyEngine Instance
        {
            get
            {
                if (instance == null)
                    instance = new BuoyancyEngine();
                return instance;
            }
        }

        // string pot reading (mm) with the inner bellows empty and full: the stroke Elmo.moveBellowsToPosition keeps the bellows in
        const double innerEmptyMM = 157.0;
        /// <summary>
        /// The pot reading falls as the inner bellows fills, giving a 72 mm stroke from 157 to 85.
        /// </summary>
        const double innerFullMM = 85.0;

        static StringBuilder sbTemp = new StringBuilder(128);
        public static BuoyancyControl.PIDLogValues pidLogValues;

        // pressure bands around a target: in band (IB) and approach band (OB)
        public static double IB { get { return BuoyancyControl.IB; } }
        public static double OB { get { return BuoyancyControl.OB; } }

        /// <summary>
        /// These report static Elmo state, shared by every instance.
        /// </summary>
        public bool increasingBuoyancy { get { return Elmo.extending; } }
        public bool decreasingBuoyancy { get { return Elmo.retracting; } }
        public bool motorStopped { get { return Elmo.motorStopped; } }
        #endregion

        #region motor and valve
        public int init()
        {
            BuoyancyControl.init();
            // BuoyancyControl is initialised first. Only Elmo's result is returned.
            return Elmo.init();
        }

        public void initPumpMotor()
        {
            Elmo.initPumpMotor();
        }

        public void setPumpMotorAccDeacc1e9()
        {
            Elmo.setPumpMotorAccDeacc1e9();
        }

        public void openMV()
        {
            Elmo.openValve();
        }

        public void closeMV()
        {
            Elmo.closeValve();
        }

        public bool isValveOpen()
        {
            return Elmo.isValveOpen();
        }

        // empties the inner bellows; checkLimit false runs it even if the bellows was last seen at its lower limit
        public bool increaseBuoyancy(int jogVelocityCPS, bool checkLimit)
        {
            // The cleared flag stays cleared after the call.
            if (!checkLimit)
                SV.BellowsAtLowerLimit = false;
            return Elmo.extendBellows(jogVelocityCPS);
        }

        // fills the inner bellows
        public bool decreaseBuoyancy(int jogVelocityCPS)
        {
            return Elmo.retractBellows(jogVelocityCPS);
        }

        public int stopMotor()
        {
            return Elmo.stopMotor();
        }

        public void getPumpMotorStats()
        {
            sbTemp.Clear();
            sbTemp.Append("Pump motor JV = ");
            sbTemp.Append(Elmo.jogVelocity);
            sbTemp.Append(Elmo.motorStopped ? ", stopped" : ", running");
            sbTemp.Append(Elmo.isValveOpen() ? ", valve open" : ", valve closed");
            sbTemp.Append(", power ");
            sbTemp.Append(Program.ELMO_PWR_STAT ? "on" : "off");
            EngrLogger.writeToColumns(sbTemp);
        }
        #endregion

        #region bellows
        // inner bellows % full (0-100) from the string pot; also kept in SV.BellowsPosition
        public double getBellowsPositionStringPot(bool logPosition)
        {
            // For example, a reading of 121 mm gives 100*(157-121)/72 = 50%. Readings outside
            // 85-157 mm give values above 100 or below 0.
            SV.BellowsPosition = 100.0 * (innerEmptyMM - ADC2485.readBellowsPosition()) / (innerEmptyMM - innerFullMM);
            if (logPosition)
            {
                sbTemp.Clear();
                sbTemp.Append("Bellows position (% full) = ");
                sbTemp.Append(SV.BellowsPosition.ToString("f1"));
                EngrLogger.writeToColumns(sbTemp);
            }
            return SV.BellowsPosition;
        }

        // starts the motor toward the fill limits and returns 0 while outside them; stops it and returns 1 inside
        public int moveBellowsInsideLimits()
        {
            double bellowsPosition = getBellowsPositionStringPot(false);
            // Above the upper limit the bellows is emptied by extending, and below the lower limit
            // it is filled by retracting.
            if (bellowsPosition > MissionConfig.IBFillUpperLimit)
            {
                sbTemp.Clear();
                sbTemp.Append("Emptying bellows inside limits, Pos = ");
                sbTemp.Append(bellowsPosition.ToString("f1"));
                EngrLogger.writeToColumns(sbTemp);
                // The motor is started only if it is not already moving this way, so repeated
                // polling does not reissue the command.
                if (!Elmo.extending)
                    Elmo.extendBellows(10000);
                return 0;
            }
            else if (bellowsPosition < MissionConfig.IBFillLowerLimit)
            {
                sbTemp.Clear();
                sbTemp.Append("Filling bellows inside limits, Pos = ");
                sbTemp.Append(bellowsPosition.ToString("f1"));
                EngrLogger.writeToColumns(sbTemp);
                if (!Elmo.retracting)
                    Elmo.retractBellows(10000);
                return 0;
            }
            else
            {
                // Stops the motor on every call inside the limits, even if it is already stopped.
                Elmo.stopMotor();
                sbTemp.Clear();
                sbTemp.Append("Bellows inside limits, Pos = ");
                sbTemp.Append(bellowsPosition.ToString("f1"));
                EngrLogger.writeToColumns(sbTemp);
                return 1;
            }
        }

        public int exerciseBellows()
        {
            return Elmo.exerciseBellows();
        }
        #endregion

        #region platform velocity PID
        // samplePeriod: the CTD's sample period in milliseconds, as MissionConfig gives it
        public void calcPIDConstants(double samplePeriod)
        {
            // Milliseconds to seconds, for example 2000 ms to 2.0 s. It is assigned before
            // calcPIDConstants runs.
            SBE41CTD.ctdSamplePeriod = samplePeriod / 1000.0;
            BuoyancyControl.calcPIDConstants();
        }

        public void resetPVPID()
        {
            BuoyancyControl.resetPVPID();
        }

        // one PID step on a new CTD pressure (the message queue calls it while SV.RunPVPID is set):
        // platform velocity (LPF) in, jog velocity toward the set point out
        public static BuoyancyControl.PIDLogValues PIDPlatformVelocity(double velocitySetPoint, double currentPlatVel)
        {
            // pidLogValues is static, so the latest step's values are visible to every caller.
            // Every step writes a log line.
            pidLogValues = BuoyancyControl.PIDPlatformVelocity(velocitySetPoint, currentPlatVel);
            sbTemp.Clear();
            sbTemp.Append("PVPID SP = ");
            sbTemp.Append(pidLogValues.setPoint.ToString("f3"));
            sbTemp.Append(", PV = ");
            sbTemp.Append(pidLogValues.PV.ToString("f3"));
            sbTemp.Append(", u = ");
            sbTemp.Append(pidLogValues.u.ToString("f2"));
            sbTemp.Append(", JV = ");
            sbTemp.Append(Elmo.jogVelocity);
            EngrLogger.writeToColumns(sbTemp);
            return pidLogValues;
        }
        #endregion
    }
}
