/*
 * Drives the SedTrap device through I2CUartBridge at address 0x31 on the shared Program.g400I2C
 * bus, switching its supply with the PB10 output. nextpos, advance and home each power the device
 * on, wait, and send a one-letter command ending in a carriage return. They then poll the bridge
 * and collect the reply in instr until an end marker arrives or the given number of seconds
 * passes. The reply is echoed to Program.btConsole, copied into the reused qS record and enqueued
 * on Program.sQueue, and the device is powered off again. Every bridge call sets g400I2C.Config
 * first, because other code points the same bus at other devices.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;

namespace CPF
{
    class SedTrap
    {
        /// <summary>
        /// This size sets both instr's initial capacity and qS.byteArray. A reply longer than this
        /// cannot be copied into the record, because Array.Copy throws.
        /// </summary>
        public static int SEDMAXBYTES = 2048;
        public static StringBuilder instr = new StringBuilder(SEDMAXBYTES);
        /// <summary>
        /// Any command, including its carriage return, must encode to 16 bytes or fewer to fit this
        /// buffer.
        /// </summary>
        private static byte[] txBytes = new byte[16];
        private static StringBuilder SampleCmd = new StringBuilder("S\r");
        private static StringBuilder AdvanceCmd = new StringBuilder("A\r");
        private static StringBuilder HomeCmd = new StringBuilder("H\r");
        private static StringBuilder sbTemp = new StringBuilder(256);
        private static DateTime wfrStartTime = new DateTime();

        private static ushort SedTrapBridgeAddress = 0x31;
        public static I2CDevice.Configuration configSedTrap = new I2CDevice.Configuration(SedTrapBridgeAddress, 400);
        /// <summary>
        /// Created low, so the device is unpowered when the class is first used.
        /// </summary>
        private static OutputPort SedTrapPwr = new OutputPort(GHI.Pins.G400.PB10, false);

        //   object for locking parts of the Sed Trap code
        private static object SedTrapLock = new Object();
        private static StructQueue.qStruct qS = new StructQueue.qStruct();

        static SedTrap()
        {
            // Allocates the record buffer before any method can fill it.
            init();
        }

        public static void init()
        {
            qS.byteArray = new byte[SEDMAXBYTES];
        }

        /// <summary>
        /// Waits 5 s after switching the supply on, then initializes the bridge and calls
        /// clear_i2c_buffer on it before setting Program.SED_PWR_STAT.
        /// </summary>
        public static void pwrOn()
        {
            SedTrapPwr.Write(true);
            Thread.Sleep(5000);
            bridgeInit();
            Program.g400I2C.Config = configSedTrap;
            I2CUartBridge.clear_i2c_buffer(Program.g400I2C, 1);
            Program.SED_PWR_STAT = true;
            sbTemp.Clear();
            sbTemp.Append("SedTrap power on");
            EngrLogger.writeToColumns(false, new Object[] { sbTemp });
        }

        public static void pwrOff()
        {
            SedTrapPwr.Write(false);
            Program.SED_PWR_STAT = false;
            sbTemp.Clear();
            sbTemp.Append("SedTrap power off");
            EngrLogger.writeToColumns(false, new Object[] { sbTemp });
        }

        public static void bridgeInit()
        {
            //       select sed trap i2c bus
            Program.g400I2C.Config = configSedTrap;
            I2CUartBridge.init(Program.g400I2C);
            Debug.Print("Init Sed Trap I2C Bridge1 ... Done");
        }

        public static void sendSampleCmd()
        {
            Debug.Print("Sending Set Trap Sample command");
            sbTemp.Clear();
            sbTemp.Append(SampleCmd);
            Array.Clear(txBytes, 0, txBytes.Length);
            // The character count is passed as the length, which matches the byte count because
            // the commands are ASCII.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            Program.g400I2C.Config = configSedTrap;
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }

        public static void sendAdvanceCmd()
        {
            Debug.Print("Sending Sed Trap advance command");
            sbTemp.Clear();
            sbTemp.Append(AdvanceCmd);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            Program.g400I2C.Config = configSedTrap;
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }
        public static void sendHomeCmd()
        {
            Debug.Print("Sending Set Trap HOME command");
            sbTemp.Clear();
            sbTemp.Append(HomeCmd);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            Program.g400I2C.Config = configSedTrap;
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }

        /// <summary>
        /// Sends a lone carriage return and does not read any reply.
        /// </summary>
        public static void getPrompt()
        {
            Debug.Print("Asking for Sed Trap prompt..");
            sbTemp.Clear();
            // asking for prompt works better with /r instead of /n/r
            sbTemp.Append("\r");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            Program.g400I2C.Config = configSedTrap;
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }


        /// <summary>
        /// Returns true once a ')' appears in the reply within secs seconds, or false after the
        /// timeout. Two 5 s waits, one in pwrOn and one here, come before the command, so a call
        /// lasts at least 10 s plus the polling time.
        /// </summary>
        public static bool nextpos(int secs)
        {
            bool found = false;
            int posstart = 0;
            int posend = 0;
            int i = 0;
            int found_I = -1;
            pwrOn();
            Thread.Sleep(5000);
            wfrStartTime = DateTime.Now;
            Debug.Print("Going to next position");
            instr.Clear();
            SedTrap.sendSampleCmd();
            // The timeout is computed in ticks; secs = 30 gives 30 × 10,000,000 = 300,000,000. The
            // product is a long, so it does not overflow int.
            while (((DateTime.Now.Ticks - wfrStartTime.Ticks) < secs * TimeSpan.TicksPerSecond) && (found == false))
            {
                Program.g400I2C.Config = configSedTrap;
                sbTemp.Clear();
                // sbTemp is rebound to the builder the bridge returns, so later sbTemp calls in
                // this class, pwrOff's log line included, act on that object.
                sbTemp = I2CUartBridge.get_i2c_buffer(Program.g400I2C);
                instr.Append(sbTemp);
                i = 0;
                if (instr.Length > 0)
                {
                    // The whole accumulated reply is rescanned from the start on each pass, and
                    // the loop ends after the pass in which ')' is first seen.
                    for (i = 0; i < instr.Length; i++)
                    {
                        if (instr[i] == '(')
                        {
                            posstart = i;
                        }
                        if (instr[i] == ')')
                        {
                            found = true;
                            posend = i;
                        }
                    }
                }
            }
            Debug.Print("instr=" + instr);
            Debug.Print("found=" + found.ToString());
            Program.btConsole.SendLine(instr);

            // The record is stamped with the current time and Program.CurrentState before the
            // reply bytes are copied in.
            qS.timeStamp = DateTime.Now;
            qS.state = Program.CurrentState;
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(instr.ToString()), qS.byteArray, instr.Length);
            qS.qRecordType = StructQueue.QRecordType.SedTrap;
            // Only the enqueue is under SedTrapLock; instr and qS are filled outside it.
            lock (SedTrapLock)
            {
                Program.sQueue.Enqueue(qS);
            }

            pwrOff();
            return found;
        }

        /// <summary>
        /// Same sequence as nextpos, but it sends the advance command; it also waits for ')' and
        /// returns whether it arrived.
        /// </summary>
        public static bool advance(int secs)
        {
            bool found = false;
            int posstart = 0;
            int posend = 0;
            int i = 0;
            int found_I = -1;
            pwrOn();
            Thread.Sleep(5000);
            wfrStartTime = DateTime.Now;
            Debug.Print("Advancing");
            instr.Clear();
            SedTrap.sendAdvanceCmd();
            while (((DateTime.Now.Ticks - wfrStartTime.Ticks) < secs * TimeSpan.TicksPerSecond) && (found == false))
            {
                Program.g400I2C.Config = configSedTrap;
                sbTemp.Clear();
                sbTemp = I2CUartBridge.get_i2c_buffer(Program.g400I2C);
                instr.Append(sbTemp);
                i = 0;
                if (instr.Length > 0)
                {
                    for (i = 0; i < instr.Length; i++)
                    {
                        if (instr[i] == '(')
                        {
                            posstart = i;
                        }
                        if (instr[i] == ')')
                        {
                            found = true;
                            posend = i;
                        }
                    }
                }
            }
            Debug.Print("instr=" + instr);
            Debug.Print("found=" + found.ToString());
            Program.btConsole.SendLine(instr);

            qS.timeStamp = DateTime.Now;
            qS.state = Program.CurrentState;
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(instr.ToString()), qS.byteArray, instr.Length);
            qS.qRecordType = StructQueue.QRecordType.SedTrap;
            lock (SedTrapLock)
            {
                Program.sQueue.Enqueue(qS);
            }

            pwrOff();
            return found;
        }

        /// <summary>
        /// Same sequence as nextpos with the home command, except that the end marker is '!'
        /// instead of ')'.
        /// </summary>
        public static bool home(int secs)
        {
            bool found = false;
            int i = 0;
            int found_I = -1;
            pwrOn();
            Thread.Sleep(5000);
            wfrStartTime = DateTime.Now;
            Debug.Print("Going to next position");
            instr.Clear();
            SedTrap.sendHomeCmd();
            while (((DateTime.Now.Ticks - wfrStartTime.Ticks) < secs * TimeSpan.TicksPerSecond) && (found == false))
            {
                Program.g400I2C.Config = configSedTrap;
                sbTemp.Clear();
                sbTemp = I2CUartBridge.get_i2c_buffer(Program.g400I2C);
                instr.Append(sbTemp);
                i = 0;
                if (instr.Length > 0)
                {
                    for (i = 0; i < instr.Length; i++)
                    {
                        // A '!' anywhere in the accumulated reply ends the wait after the current
                        // pass.
                        if (instr[i] == '!')
                        {
                            found = true;
                        }
                    }
                }
            }
            Debug.Print("instr=" + instr);
            Debug.Print("found=" + found.ToString());
            Program.btConsole.SendLine(instr);

            qS.timeStamp = DateTime.Now;
            qS.state = Program.CurrentState;
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(instr.ToString()), qS.byteArray, instr.Length);
            qS.qRecordType = StructQueue.QRecordType.SedTrap;
            lock (SedTrapLock)
            {
                Program.sQueue.Enqueue(qS);
            }

            pwrOff();
            return found;
        }
    } // end class SedTrap
}  // end namespace CPF
