/*
 * Drives the bellows pump motor controller over a serial port with short ASCII commands, each
 * ended by ';'. It also switches the controller's power pin and commands a valve whose state is
 * read back on an input pin. Motion is velocity jogging: sendJV powers the controller on if
 * needed, sends motor-on, the jog velocity and begin, then records the velocity. stopMotor sends
 * zero velocity, stop and motor-off, clears the extending/retracting flags and closes the valve.
 * extendBellows and retractBellows open the valve first and set those shared flags, which states
 * read. init opens the port and hooks a receive handler that only drains replies.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.IO.Storage;
using SWModules;
using HWModules;

namespace CPF
{
    public static class Elmo
    {
        static OutputPort openCommand = new OutputPort((Cpu.Pin)101, true);    // true = valve closed
        /// <summary>
        /// isValveOpen inverts this pin: a low reading means the valve is open.
        /// </summary>
        static InputPort openedStatus = new InputPort((Cpu.Pin)99, true, Port.ResistorMode.Disabled);
        static SerialPort ElmoPort = new SerialPort("COM4", 19200, Parity.None, 8, StopBits.One);
        static byte[] ElmoStop = Encoding.UTF8.GetBytes("ST;");
        static byte[] ElmoMotorOn = Encoding.UTF8.GetBytes("MO=1;");
        static byte[] ElmoMotorOff = Encoding.UTF8.GetBytes("MO=0;");
        static byte[] ElmoJV = Encoding.UTF8.GetBytes("JV=");          // jog velocity
        static byte[] ElmoJV0 = Encoding.UTF8.GetBytes("JV=0;");    // jog velocity = 0
        static byte[] ElmoBegin = Encoding.UTF8.GetBytes("BG;");        // begin motion
        static byte[] ElmoVelocityMode = Encoding.UTF8.GetBytes("UM=2;");   // velocity controlled mode
        static byte[] ElmoAccDeacc1e9 = Encoding.UTF8.GetBytes("AC=1000000000;DC=1000000000;");   // acceleration, deceleration
        /// <summary>
        /// Signed: positive after an extend, negative after a retract, 0 after stopMotor.
        /// </summary>
        public static int jogVelocity = 0;  // last JV sent
        static byte[] semicolon = Encoding.UTF8.GetBytes(";");
        static OutputPort ELMO_PWR = new OutputPort((Cpu.Pin)83, false);
        public static bool extending = false;
        public static bool retracting = false;
        static byte[] TXBytes = new byte[16];
        public static bool motorStopped = false;
        static byte LF = 0x0a;
        static byte STX = LF;
        /// <summary>
        /// Overwritten by portDataReceivedHandler on every read; replies are drained, never parsed.
        /// </summary>
        static byte[] portReadBytes = new Byte[128];
        static int portBytesToRead = 0;
        static StringBuilder sbEventHandler = new StringBuilder(128);
        static double[] CN0254Volts = new Double[8]; 
        static StringBuilder sbTemp = new StringBuilder(128);
        static DateTime timeNow;
        public static bool valveOpen = false;
                
        public static void ELMO_ON()
        {
            ELMO_PWR.Write(true);
            Program.ELMO_PWR_STAT = true;
            sbTemp.Clear();
            sbTemp.Append("Turned on ELMO");
            EngrLogger.writeToColumns(false, sbTemp);
            // Pause after power-up, then drop whatever the port collected while the controller was
            // off or starting.
            Thread.Sleep(100);
            ElmoPort.DiscardInBuffer();
            ElmoPort.DiscardOutBuffer();
        }
        public static void ELMO_OFF()
        {
            ELMO_PWR.Write(false);
            Program.ELMO_PWR_STAT = false;
            sbTemp.Clear();
            sbTemp.Append("Turned OFF ELMO");
            EngrLogger.writeToColumns(false, sbTemp);
        }
        public static int init()
        {
            ElmoPort.ReadTimeout = 1000;
            ElmoPort.Open();
            Elmo.ELMO_ON();
            ElmoPort.DiscardInBuffer();
            ElmoPort.DiscardOutBuffer();
            ElmoPort.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);
            ElmoPort.ErrorReceived += new SerialErrorReceivedEventHandler(ElmoPort_ErrorReceived);
            stopMotor();
            closeValve();
            return 0;
        }
        // extending the (outer) bellows raises buoyancy: the inner bellows empties toward SV's lower limit
        public static bool extendBellows(int jogVelocityCPS)
        {
            // When SV reports the lower limit, nothing is sent and the method returns false.
            // Otherwise it opens the valve if the pin shows it closed and jogs at the magnitude of
            // the speed, so a negative argument still extends.
            if (!SV.BellowsAtLowerLimit)
            {
                if (!isValveOpen())
                {
                    openValve();
                    Thread.Sleep(1500); // wait until valve really opened
                }

                sendJV(Math.Abs(jogVelocityCPS));
                extending = true;
                retracting = false;
                return true;
            }
            else
            {
                EngrLogger.writeToColumns(false, "ERROR: Elmo.extendBellows: Bellows at upper limit, can't extend any more");
                return false;
            }
        }
        public static bool retractBellows(int jogVelocityCPS)
        {
            if (!SV.BellowsAtUpperLimit)
            {
                if (!isValveOpen())
                {
                    openValve();
                    Thread.Sleep(1500); // wait until valve really opened
                }

                // The magnitude is negated, so retracting always jogs at a negative velocity
                // whatever sign is passed in.
                sendJV(-1 * Math.Abs(jogVelocityCPS));
                retracting = true;
                extending = false;
                return true;
            }
            else
            {
                EngrLogger.writeToColumns(false, "ERROR: Elmo.retractBellows: Bellows at lower limit, can't retract any more");
                return false;
            }
        }
        /// <summary>
        /// Jogs for 5 s at a speed scaled from the filtered platform velocity, then stops the motor
        /// (which closes the valve) and cuts controller power. Magnitudes under 0.001 are raised to
        /// 0.001, which gives 500 counts per second; a velocity of 0.004 gives 2000. The sign makes
        /// no difference because extend and retract take the absolute value. A direction of 0
        /// extends; any other value retracts.
        /// </summary>
        public static void nudge(int direction)
        {
            double piVelocity = 0;
            piVelocity = Program.lpfResults.LPFVelocity;
            EngrLogger.writeToColumns(false, "Enter nudge, Velocity = " + piVelocity.ToString());
            if (Math.Abs(piVelocity) < 0.001)
                piVelocity = 0.001;
            piVelocity = 500000.0 * piVelocity;
            if (direction == 0)
            {
                extendBellows((int)piVelocity);
                EngrLogger.writeToColumns(false, "Nudge extend bellows");
            }
            else
            {
                retractBellows((int)piVelocity);
                EngrLogger.writeToColumns(false, "Nudge retract bellows");
            }
            Thread.Sleep(5000);
            stopMotor();
            ELMO_OFF();
            EngrLogger.writeToColumns(false, "Nudge exit");
        }
        public static bool isValveOpen()
        {
            return !openedStatus.Read();
        }
        public static void openValve()
        {
            // Polls at most 10 times at 200 ms (about 2 s) for the pin to show open, then returns
            // either way. valveOpen follows the command, not the pin.
            int valveOpenWait = 0;
            EngrLogger.writeToColumns(false, "Starting valve open");
            openCommand.Write(false);
            valveOpen = true;
            while(valveOpenWait < 10 && !isValveOpen())
            {
                Thread.Sleep(200);
                valveOpenWait++;
            }
        }
        public static void closeValve()
        {
            int valveCloseWait = 0;
            EngrLogger.writeToColumns(false, "Starting valve close");
            openCommand.Write(true);
            valveOpen = false;
            while (valveCloseWait < 10 && isValveOpen())
            {
                Thread.Sleep(200);
                valveCloseWait++;
            }
        }
        static Boolean sendJV(int jogVelocityCPS)
        {
            // Clamped to ±15000, so a request of 20000 is sent and recorded as 15000; this also
            // caps the 60000 that moveBellowsToPosition allows.
            if (jogVelocityCPS > 15000)
                jogVelocityCPS = 15000;
            if (jogVelocityCPS < -15000)
                jogVelocityCPS = -15000;
            if (!Program.ELMO_PWR_STAT)
                ELMO_ON();
            EngrLogger.writeToColumns( false, "Changin Elmo JV to = " + jogVelocityCPS.ToString());
            // The bytes go out as MO=1; JV= then the digits, then ; then BG;. A velocity of -1200
            // therefore produces JV=-1200; before begin.
            ElmoPort.DiscardOutBuffer();
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            ElmoPort.Write(ElmoJV, 0, ElmoJV.Length);

            Array.Clear(TXBytes, 0, TXBytes.Length);
            // Replaces the buffer with the ASCII digits of the clamped velocity, including any
            // minus sign.
            TXBytes = Encoding.UTF8.GetBytes(jogVelocityCPS.ToString());
            ElmoPort.Write( TXBytes, 0, TXBytes.Length);

            ElmoPort.Write(semicolon, 0, semicolon.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            motorStopped = false;
            jogVelocity = jogVelocityCPS;

            return true;
        }
        public static int stopMotor()
        {
            // Jogs at zero first, then sends stop and motor-off. After that it clears the flags
            // and jogVelocity, closes the valve and waits 500 ms.
            ElmoPort.DiscardOutBuffer();
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            ElmoPort.Write(ElmoJV0, 0, ElmoJV0.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            ElmoPort.Write(ElmoStop, 0, ElmoStop.Length);
            ElmoPort.Write(ElmoMotorOff, 0, ElmoMotorOff.Length);
            motorStopped = true;
            extending = false;
            retracting = false;
            jogVelocity = 0;
            closeValve();
            Thread.Sleep(500); // wait for everything to fully stop
            return 0;
        }
        public static int stopMotorAndCloseValve()
        {
            // stopMotor already closes the valve, so this adds a second close after a further 500
            // ms.
            stopMotor();
            Thread.Sleep(500);
            closeValve();
            return 0;
        }
        public static void initPumpMotor()
        {
            if (!Program.ELMO_PWR_STAT)
                ELMO_ON();
            ElmoPort.Write(ElmoVelocityMode, 0, ElmoVelocityMode.Length);
        }
        public static void setPumpMotorAccDeacc1e9()
        {
            ElmoPort.Write(ElmoAccDeacc1e9, 0, ElmoAccDeacc1e9.Length);
        }
        /// <summary>
        /// Reads chunks of at most 128 bytes until BytesToRead reaches zero, overwriting the same
        /// buffer each time; read exceptions are only printed.
        /// </summary>
        static void portDataReceivedHandler(Object sender, SerialDataReceivedEventArgs e)
        {
            portBytesToRead = ElmoPort.BytesToRead;
            try
            {
                for (; portBytesToRead > 0; portBytesToRead = ElmoPort.BytesToRead)
                    ElmoPort.Read(portReadBytes, 0, Math.Min(portBytesToRead, portReadBytes.Length));
            }
            catch
            { Debug.Print("Elmo Port Read Exception"); }
        }
        static void ElmoPort_ErrorReceived(Object sender, SerialErrorReceivedEventArgs e)
        {
            Debug.Print("Elmo Port Error Received");
        }
        /// <summary>
        /// Jogs out for about 10 s, then back for about 10 s, at ABRetractJV. Once a second it logs
        /// the time, state, a direction note and the bellows position. It stops the motor, which
        /// also closes the valve, between the two moves and after them.
        /// </summary>
        public static int exerciseBellows(){
            double bellowsPosition = double.NaN;
            sbTemp.Clear();
            sbTemp.Append("Extending Bellows");
            Elmo.extendBellows(MissionConfig.ABRetractJV);
            for (int i = 0; i < 10; i++)
            {
                timeNow = DateTime.Now;
                bellowsPosition = ADC2485.readBellowsPosition();
                EngrLogger.writeToColumns(false, EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, Program.CurrentState, EngrLogger.ColumnNums.comment, sbTemp, EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
                Thread.Sleep(1000);
            }
            Elmo.stopMotor();
            sbTemp.Clear();
            sbTemp.Append("Retracting Bellows");
            Elmo.retractBellows(MissionConfig.ABRetractJV);
            for (int i = 0; i < 10; i++)
            {
                timeNow = DateTime.Now;
                bellowsPosition = ADC2485.readBellowsPosition();
                EngrLogger.writeToColumns(false, EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, Program.CurrentState, EngrLogger.ColumnNums.comment, sbTemp, EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
                Thread.Sleep(1000);
            }
            Elmo.stopMotor();
            return 1;
        }
        /// <summary>
        /// Clamps the target to 85–157 and the speed to 0–60000. It then either stops the motor and
        /// returns 1 when within allowableError, or starts one jog toward the target and returns 0.
        /// For example, at position 120 with target 100 and error 0.5 it is 20 off, so it retracts
        /// and returns 0; once at 100.2 it stops and returns 1. Nothing here waits for arrival, so
        /// callers call it again on each pass.
        /// </summary>
        public static int moveBellowsToPosition(double targetPosition, int speedCPS, double allowableError)
        {
            // to avoid limit slower problems
            if (targetPosition > 157)
                targetPosition = 157;
            if (targetPosition < 85)
                targetPosition = 85;

            if (speedCPS > 60000)
                speedCPS = 60000;
            if (speedCPS<0)
                speedCPS = 0;

            // The test is strict, so with an allowableError of 0 an exact match neither stops nor
            // moves and returns 0.
            if (Math.Abs(Program.bellowsPosition - targetPosition) < allowableError)
            {
                Elmo.stopMotor();
                return 1;
            }
            else
            {
                // okay to set bellows
                if (Program.bellowsPosition < targetPosition)
                {
                    // bellows is below target position
                    Elmo.extendBellows(speedCPS);
                }
                if (Program.bellowsPosition > targetPosition)
                {
                    // bellows is above target position
                    Elmo.retractBellows(speedCPS);
                }
                return 0;
            }
        }
    }
}
