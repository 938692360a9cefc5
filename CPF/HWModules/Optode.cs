/*
 * Controls a sensor on COM6 at 9600 baud, switched by output pin 67, and splits its serial output
 * into line records for Program.sQueue. init powers the sensor, opens the port, attaches
 * optodeDataReceived and sends three setup commands one second apart. doSample and getAll each
 * send a wake-up carriage return before their command. waitForResponse is a state machine the
 * caller polls: its first call sends a command and later calls watch gotResponse. checkResponse
 * sets gotResponse when a received line contains the expected bytes.
 */
using System;
using System.Threading;
using System.IO.Ports;
using GHI.Pins;
using Microsoft.SPOT;
using System.Text;
using System.Runtime.CompilerServices;
using Microsoft.SPOT.Hardware;
using CPF;

namespace HWModules
{
    public class Aandera4330Optode
    {
        /// <summary>
        /// messageIndex is the fill level of messageBytes across events. numPortBytes is the count
        /// taken from BytesToRead for the current event.
        /// </summary>
        public static SerialPort optodePort = new SerialPort("COM6", 9600, Parity.None, 8, StopBits.One);
        private static OutputPort OPT_PWR = new OutputPort((Cpu.Pin)67, false);
        private static byte[] txBytes = new byte[64];
        private static int messageIndex = 0, numPortBytes = 0;
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static StructQueue.qStruct ehQS = new StructQueue.qStruct();  // the serial event thread's own record
        private const string doSampleCmd = "Do Sample\r\n";
        private const string doSampleHeader = "Sending Optode Do Sample";
        private const string getAllCmd = "get all\r\n";
        private const int ehBufferSize = 2048;
        
        /// <summary>
        /// waitingForResponse and gotResponse are the state that waitForResponse and checkResponse
        /// share.
        /// </summary>
        public static bool waitingForResponse = false, gotResponse = false;
        public enum commands
        {
            none,
            getAll,
            doSample,
        }
        /// <summary>
        /// getAllResponse is copied into expectedResponse when a get all is sent. Only the first
        /// expectedResponseLength bytes are compared, so older bytes after them in the 64-byte
        /// array do not matter.
        /// </summary>
        private readonly static StringBuilder getAllResponse = new StringBuilder("#\r");
        public static byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;
        /// <summary>
        /// numRetries counts commands sent during the current wait. wfrTimeout gives each attempt
        /// 30 seconds.
        /// </summary>
        private static int numRetries = 0;
        private readonly static int maxNumRetries = 3;
        private static TimeSpan wfrStartTime = new TimeSpan();
        private readonly static TimeSpan wfrTimeout = new TimeSpan(0, 0, 30);
        private readonly static string wfrFail = "Optode waitingForResponse expended all retries";

        public enum OptodeSampleFields
        {
            /// <summary>
            /// Oxygen concentration
            /// </summary>
            O2Conc,
            /// <summary>
            /// Percent air saturation
            /// </summary>
            AirSat,
            /// <summary>
            /// Optode temperature
            /// </summary>
            TOpt,
            /// <summary>
            /// Calibrated phase
            /// </summary>
            CalPhase,
            /// <summary>
            /// Temperature-compensated phase
            /// </summary>
            TCPhase,
            /// <summary>
            /// Channel 1 - Red angle phase
            /// </summary>
            C1RPh,
            /// <summary>
            /// Channel 2 - Red angle phase
            /// </summary>
            C2RPh,
            /// <summary>
            /// Channel 1 - Red amplitude
            /// </summary>
            C1Amp,
            /// <summary>
            /// Channel 2 - Red amplitude
            /// </summary>
            C2Amp,
            /// <summary>
            /// Raw temperature A/D counts
            /// </summary>
            RawTemp
        }

        private static StringBuilder sbTemp = new StringBuilder(128);
        private readonly static StringBuilder wakeUpCmd = new StringBuilder("\r");
        private static byte[] portBytes = new byte[ehBufferSize];
        private static byte[] messageBytes = new byte[ehBufferSize];
        /// <summary>
        /// Five bytes written ahead of the partial line when the handler overflows.
        /// </summary>
        private readonly static byte[] errorHeader = { (byte)'E', (byte)'r', (byte)'r', (byte)'o', (byte)'r' };
        private static byte LF = 10;
        
        #region Public Methods
        /// <summary>
        /// Powering on also empties both port buffers, so output from before power-up is not
        /// parsed.
        /// </summary>
        public static void OPT_ON()
        {
            OPT_PWR.Write(true);
            Program.OPT_PWR_STAT = true;
            sbTemp.Clear();
            sbTemp.Append("Turned on OPT");
            EngrLogger.writeToColumns(false, sbTemp);
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
        }

        public static void OPT_OFF()
        {
            OPT_PWR.Write(false);
            Program.OPT_PWR_STAT = false;
            sbTemp.Clear();
            sbTemp.Append("Turned OFF OPT");
            EngrLogger.writeToColumns(false, sbTemp);
        }

        /// <summary>
        /// An open port shows that init has already run, so only power is switched on. Otherwise
        /// init does the full open and setup, and it powers the sensor itself.
        /// </summary>
        public void powerUp()
        {
            if (optodePort.IsOpen)
                OPT_ON();
            else
                init();
        }

        public void powerDown()
        {
            OPT_OFF();
        }

        public static void checkResponse(byte[] response)
        {
            // Matches are ignored unless a wait is in progress. The expected sequence may sit
            // anywhere in the response, so the 2-byte "#\r" inside a longer line also counts.
            if (waitingForResponse)
            {
                if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                    gotResponse = true;
            }
        }

        public static void init()
        {
            // Both records get their arrays before the handler is attached, since the handler
            // writes into ehQS.byteArray on its first line.
            qS.byteArray = new byte[ehBufferSize];
            ehQS.byteArray = new byte[ehBufferSize];
            OPT_ON();
            optodePort.ReadTimeout = 5000;
            optodePort.Open();
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
            optodePort.DataReceived += new SerialDataReceivedEventHandler(optodeDataReceived);
            wakeUp();
            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            // The literal's character count is used as the byte count, which matches for these
            // ASCII commands. A wake-up comes first so the sensor accepts them.
            Array.Copy(Encoding.UTF8.GetBytes("Set Passkey(1)\r\n"), txBytes, "Set Passkey(1)\r\n".Length);
            optodePort.Write(txBytes, 0, "Set Passkey(1)\r\n".Length);
            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes("Set Enable Text(no)\r\n"), txBytes, "Set Enable Text(no)\r\n".Length);
            optodePort.Write(txBytes, 0, "Set Enable Text(no)\r\n".Length);
            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes("Set Enable AirSaturation(no)\r\n"), txBytes, "Set Enable AirSaturation(no)\r\n".Length);
            optodePort.Write(txBytes, 0, "Set Enable AirSaturation(no)\r\n".Length);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// This is a state machine with the states:
        /// start; sensor is in command mode
        /// wait for response
        /// valid response; leave with a 1
        /// no response; if WFR timeout try again until max retries expired
        ///              if WFR retries expended return -1
        /// Returns:
        /// -1 Error, used all retries and the expected response was not received
        ///  0 Still trying to get the correct response
        ///  1 got the correct response
        /// </summary>
        /// <param name="commandNum">indicates which command was sent</param>
        /// <returns></returns>
        public static int waitForResponse(commands commandNum)
        {
            if(waitingForResponse) //state two; waiting to see if we get the expected response from DO sensor.
            {
                // Once checkResponse has set gotResponse, the wait ends with 1 and numRetries is
                // reset for the next wait.
                if(gotResponse) //state three; 
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    return (1);
                }
                else //state four; waiting for response
                {
                    if (Utility.GetMachineTime() - wfrStartTime > wfrTimeout) //tried hard to get a response, gave up
                    {
                        // numRetries counts sends. The first send sets it to 1, and a timeout with
                        // numRetries at 1, 2 or 3 leads to a resend. The fourth timeout is
                        // therefore the first with 4 > 3: it comes after four sends and over 120
                        // seconds, and ends with -1.
                        if (numRetries > maxNumRetries)
                        {
                            waitingForResponse = false;
                            numRetries = 0;
                            Debug.Print(wfrFail);
                            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                            // Copies wfrFail.Length bytes, which equals its UTF-8 length for this
                            // ASCII text.
                            Array.Copy(Encoding.UTF8.GetBytes(wfrFail), qS.byteArray, wfrFail.Length);
                            qS.timeStamp = DateTime.Now;
                            qS.state = Program.CurrentState;
                            qS.qRecordType = StructQueue.QRecordType.Optode;
                            Program.sQueue.Enqueue(qS);
                            return (-1);
                        }
                        else
                        {
                            // Clearing waitingForResponse without resetting numRetries sends the
                            // next call through state one, which resends the command and counts
                            // another try.
                            waitingForResponse = false;
                            sbTemp.Clear();
                            sbTemp.Append("Optode waitingForResponse try number ");
                            sbTemp.Append(numRetries);
                            Debug.Print(sbTemp.ToString());
                            return (0);
                        }
                        
                    }
                    else
                    {
                        return (0);
                    }
                }

            }
            else //state one; send a 'get all' command if requested & move immediately to waitingForResponse
            {
                // Only getAll sends a command. For doSample or none the wait still starts,
                // matching whatever expectedResponse last held.
                switch (commandNum)
                {
                    case commands.getAll: //get all
                        Array.Copy(Encoding.UTF8.GetBytes(getAllResponse.ToString()), expectedResponse, getAllResponse.Length);
                        expectedResponseLength = getAllResponse.Length;
                        getAll();
                        break;
                    default:
                        break;
                }
                // The start time is taken after getAll returns, including its 500 ms pause, so
                // each attempt's 30 seconds count from its send.
                wfrStartTime = Utility.GetMachineTime();  //works in timers
                numRetries++;
                // gotResponse is reset here so a match left from an earlier wait cannot end this
                // one.
                gotResponse = false;
                waitingForResponse = true;
                return (0);
            }//end wfr state 1
        }//end waitForResponse()

        /// <summary>
        /// Wakes up the Optode and puts it into command mode.
        /// </summary>
        public static void wakeUp()
        {
            // A lone carriage return is sent; the existing summary says it wakes the sensor into
            // command mode.
            EngrLogger.writeToColumns(false, "Sending Optode Wakeup");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(wakeUpCmd.ToString()), txBytes, wakeUpCmd.Length);
            optodePort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        public static void doSample()
        {
            EngrLogger.writeToColumns(false, doSampleHeader);
            wakeUp();
            // The 500 ms pause separates the wake-up from the command that follows.
            Thread.Sleep(500);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(doSampleCmd), txBytes, doSampleCmd.Length);
            optodePort.Write(txBytes, 0, doSampleCmd.Length);
        }//end sendDoSample

        public static void getAll()
        {
            EngrLogger.writeToColumns(false, "Sending Optode GetAll");
            wakeUp();
            Thread.Sleep(500);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
            optodePort.Write(txBytes, 0, getAllCmd.Length);
        }//end getAll

        #endregion

        #region Private Methods

        private static void optodeDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            StructQueue.qStruct qS = ehQS;  // not the static qS that waitForResponse fills on the main thread
            // Runs on the port's event thread. It reads everything pending and appends it to
            // messageBytes, which may already hold part of a line from an earlier event.
            numPortBytes = optodePort.BytesToRead;
            // Same 50-byte margin as the overrun test elsewhere. For example, messageIndex 1950
            // plus 60 pending bytes plus 50 is 2060, which takes the error path.
            if (numPortBytes + messageIndex + 50 < ehBufferSize)
            {
                try
                {
                    optodePort.Read(portBytes, 0, numPortBytes);
                }
                catch
                {
                    Debug.Print("Optode Port Read Exception");
                    numPortBytes = 0;
                }
                for (int b = 0; b < numPortBytes; b++)
                {
                    // Every byte except line feed is stored, so the carriage return before a line
                    // feed lands in messageBytes.
                    if (portBytes[b] != LF)
                    {
                        messageBytes[messageIndex] = portBytes[b];
                        messageIndex++;
                    }
                    else
                    {
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // Copying messageIndex-1 bytes leaves out that last stored byte, such as
                        // the carriage return of a CR LF ending. An empty line gives a count of 0.
                        Array.Copy(messageBytes, qS.byteArray, Math.Max(messageIndex - 1, 0));
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CurrentState;
                        qS.errorCode = 1;  // no error
                        qS.qRecordType = StructQueue.QRecordType.Optode;
                        Program.sQueue.Enqueue(qS);
                        messageIndex = 0;
                    }
                }//end for
            }
            else
            {
                // The margin test keeps messageIndex at most 1997, so the 5-byte header plus the
                // partial line fits in 2048.
                ErrorHandler.incrOptodeEHErrors();
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(errorHeader, qS.byteArray, errorHeader.Length);
                Array.Copy(messageBytes, 0, qS.byteArray, errorHeader.Length, messageIndex);
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CurrentState;
                qS.errorCode = -1;  // error
                qS.qRecordType = StructQueue.QRecordType.Optode;
                Program.sQueue.Enqueue(qS);
                // Dropping pending input and resetting the index discard the line that overflowed;
                // parsing restarts with the next event.
                optodePort.DiscardInBuffer();
                messageIndex = 0;
            }
        }//end optodeDataReceived

        #endregion
    }
}

namespace SensorModules
{
    public class Optode1 : HWModules.Aandera4330Optode
    {
        static Optode1 instance;
        /// <summary>
        /// Created lazily on first access. Because the base class keeps its state static, this
        /// instance is the target for powerUp and powerDown.
        /// </summary>
        public static Optode1 Instance
        {
            get
            {
                if (instance == null)
                    instance = new Optode1();
                return instance;
            }
        }
    }
}
