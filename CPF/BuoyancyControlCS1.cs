using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using System.IO.Ports;
using HWModules;
using SBE41 = HWModules.SBE41CTD;

namespace CPF
{
    public class BuoyancyControl
    {
        #region variables
        public static StringBuilder sbTemp = new StringBuilder(128);

        static double _InBand;
        public static double IB
        {
            get { return _InBand; }
            private set { _InBand = value; }
        }

        static double _ApproachBand;
        public static double OB
        {
            get { return _ApproachBand; }
            private set { _ApproachBand = value; }
        }
        #endregion

        #region constructors
        public static void init()
        {
            IB = 0.75;
            OB = 5;

        }
        #endregion

        #region platform control velocity PID

        /// <summary>
        /// Discrete PID with a filtered derivative and anti-windup. All fields are static, so there
        /// is one controller shared by every state.
        /// </summary>
        public struct PlatVel
        {
            //these constants are the PID constants that define our control

            public static double K = 80.0;
            public static double Ti = 50000.0;
            public static double Td = 10.0;
            public static double Tf = 10.0;
            public static double Tt = 100.0;
            public static double B = 1.0;
            /// <summary>
            /// Output limits, in the same units as u. Multiplied by 2000 they give ±83333 counts
            /// per second at the Elmo.
            /// </summary>
            public static double uLow = -41.666666666666664; //50mA - 2Amps, both up and down
            public static double uHigh = 41.666666666666664;

            //this constant is the sample period of the system.
            public static double h = 3.0;

            //these constants are calculated at startup from the q constants as well as the sample period.
            public static double den = Tf * Tf + 2 * h * Tf + 2 * h * h;
            /// <summary>
            /// With the defaults h = 3 and Tf = 10, den = 100 + 60 + 18 = 178. That gives p1 ≈
            /// 0.562, p2 ≈ 0.101, p3 = 0.0048, p4 ≈ 266.7 and p5 = 0.03. These initializers run
            /// once; calcPIDConstants recomputes them.
            /// </summary>
            public static double p1 = Tf * Tf / den;
            public static double p2 = 2 * h * h / den;
            public static double p3 = K * h / Ti;
            public static double p4 = K * Td / h;
            public static double p5 = h / Tt;

            //these values are based on the PID calculations
            public static double I = 0.0;
            /// <summary>
            /// y1 is the filtered velocity and y2 its change per sample. Both feed the derivative
            /// term.
            /// </summary>
            public static double y1 = 0.0;
            public static double y2 = 0.0;
            public static double v = 0.0;
            public static double u = 0.0;

            public static int uCPS = 0;    //uCPC is the value converted to trick counts per second that the Elmo recognizes.
                                           // = u * 2000, which is 10 rev/s * 200 tricks/revolution
                             
        }
        public struct PIDLogValues
        {
            //this struct reports the values already calculated in the PID function to our SM for logging and later recreation of the PID.
            public double setPoint;
            public double PV;
            public double y1;
            public double y2;
            public double I;
            public double v;
            public double u;
            public double uCPS;
            public double h;
        }
        static PIDLogValues BCPIDLogValues;

        //resetPVPID essentially reenters the PID into its initial state to eliminate errors from switching between PID control sets.
        public static void resetPVPID()
        {
            PlatVel.I = 0.0;
            PlatVel.y1 = 0.0;
            PlatVel.y2 = 0.0;
            PlatVel.v = 0.0;
            PlatVel.u = 0.0;
            PlatVel.uCPS = 0;
        }

        //calcPIDConstants allows the PID code to reach into our SBE for the unit's sampling interval and recalculates the PID constants
        public static void calcPIDConstants()
        {
            // With h = 1: den = 100 + 20 + 2 = 122, p1 ≈ 0.820, p2 ≈ 0.016, p3 = 0.0016, p4 = 800,
            // p5 = 0.01.
            PlatVel.h = SBE41.ctdSamplePeriod;
            PlatVel.den = PlatVel.Tf * PlatVel.Tf + 2.0 * PlatVel.h * PlatVel.Tf + 2.0 * PlatVel.h * PlatVel.h;
            PlatVel.p1 = PlatVel.Tf * PlatVel.Tf / PlatVel.den;
            PlatVel.p2 = 2.0 * PlatVel.h * PlatVel.h / PlatVel.den;
            PlatVel.p3 = PlatVel.K * PlatVel.h / PlatVel.Ti;
            PlatVel.p4 = PlatVel.K * PlatVel.Td / PlatVel.h;
            PlatVel.p5 = PlatVel.h / PlatVel.Tt;
            resetPVPID(); // reset the PID every time the constants change to eliminate jitter
            sbTemp.Clear();
            sbTemp.Append("Calculated new PID Constant, h = ");
            sbTemp.Append(PlatVel.h.ToString());
            EngrLogger.writeToColumns(false, sbTemp);
        }

        //PIDPlatformVelocity accepts a configured velocitySetPoint and outputs to the Elmo, using the current platform velocity.
        public static PIDLogValues PIDPlatformVelocity(double velocitySetPoint, double currentPlatVel)
        {

            // h here only updates the logged value. p1..p5 keep what the last calcPIDConstants
            // computed, so a new ctdSamplePeriod takes effect only after that call.
            PlatVel.h = SBE41.ctdSamplePeriod;

            // Order matters here. y2 is updated from the old y1, and only then does y1 advance by
            // y2.
            PlatVel.y2 = PlatVel.p1 * PlatVel.y2 + PlatVel.p2 * (currentPlatVel - PlatVel.y1);
            PlatVel.y1 += PlatVel.y2;

            PlatVel.v = PlatVel.K * (PlatVel.B * velocitySetPoint - PlatVel.y1) - PlatVel.p4 * PlatVel.y2 + PlatVel.I;

            if (PlatVel.v < PlatVel.uLow) PlatVel.u = PlatVel.uLow;
            else if (PlatVel.v > PlatVel.uHigh) PlatVel.u = PlatVel.uHigh;
            else PlatVel.u = PlatVel.v;

            PlatVel.I = PlatVel.I + PlatVel.p3 * (velocitySetPoint - PlatVel.y1) + PlatVel.p5 * (PlatVel.u - PlatVel.v);

            //sending off the value

            PlatVel.uCPS = (int)(PlatVel.u * 2000);
            // The cast truncates toward zero, so |u| < 0.0005 gives 0 counts and is sent as an
            // extend. Negative counts go to retractBellows with their sign kept.
            if (PlatVel.uCPS >= 0)
            {
                Elmo.extendBellows(PlatVel.uCPS);
            }
            else
            {
                Elmo.retractBellows(PlatVel.uCPS);
            }

            //this for logging

            BCPIDLogValues.I = PlatVel.I;
            BCPIDLogValues.PV = currentPlatVel;
            BCPIDLogValues.setPoint = velocitySetPoint;
            BCPIDLogValues.u = PlatVel.u;
            BCPIDLogValues.uCPS = PlatVel.uCPS;
            BCPIDLogValues.v = PlatVel.v;
            BCPIDLogValues.y1 = PlatVel.y1;
            BCPIDLogValues.y2 = PlatVel.y2;
            BCPIDLogValues.h = PlatVel.h;

            // PIDLogValues is a struct, so the caller receives a copy of the shared static.
            return BCPIDLogValues;
        }
        #endregion

    }
}
