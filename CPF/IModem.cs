/*
 * Drives an Iridium modem over the COM3 serial port at 19200 baud. It switches the modem's power
 * through an output pin, writes fixed AT command strings, and turns incoming bytes into line
 * records on Program.sQueue. iModemDataReceived runs on each DataReceived event and gathers bytes
 * across events until a line feed arrives. It then enqueues the line, tagged with the current
 * program state. waitForResponse is polled repeatedly: its first call sends a command and starts a
 * 40 second timer, and later calls report success, waiting, a needed resend or final failure.
 * checkResponse sets the gotResponse flag that the next poll reads, and it parses SBDIX status
 * fields and CSQ signal quality along the way.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;


namespace CPF
{ 
    /// <summary>
    /// Most state here is static and shared by every instance. The waiting flag and the SBDIX
    /// result fields belong to each instance, so waitForResponse and checkResponse must be called
    /// on the same object.
    /// </summary>
    public class IModem
    {
        #region IModem Variables

        private const byte commaByte = 44;
        private const byte colonByte = 58;

        /// <summary>
        /// Sets the IModem port to be used
        /// </summary>
        public static SerialPort iModemPort = new SerialPort("COM3", 19200, Parity.None, 8, StopBits.One);
        /// <summary>
        /// Drives the modem's power line on CPU pin 90; it starts low, so the modem stays off until
        /// ON is called.
        /// </summary>
        public static OutputPort ISU_PWR = new OutputPort((Cpu.Pin)90, false);
        /// <summary>
        /// One delegate object is kept so that the removals in reinit and ReleaseDataHandler take
        /// off the same handler that init and AttachDataHandler add.
        /// </summary>
        static SerialDataReceivedEventHandler hdlrDataReceived = iModemDataReceived;

        /// <summary>
        /// The numeric value is sent as the first AT+CBST parameter by SelectBearerServiceType.
        /// BPS9600 follows BPS4800 and is 7, BPS1200V110 is 66, and DbsTData shares 71 with
        /// BPS9600V110.
        /// </summary>
        public enum CallSpeed { AUTO, BPS300, BPS1200, BPS2400, BPS4800 = 6, BPS9600, BPS300V110 = 65, BPS1200V110, BPS2400V110 = 68, BPS4800V110 = 70, BPS9600V110 = 71, DbsTData = 71 }
        /// <summary>
        /// The only member written in the shown code is none: the data handler resets returnCode to
        /// it after each complete line.
        /// </summary>
        public enum ReturnCodes { none, CSQ, SBDWT, SBDIX }

        private static byte[] txBytes = new byte[bufferLength];
        /// <summary>
        /// Command strings are encoded once. Each ends with a carriage return, except the escape
        /// character and the ATD prefix, which their callers complete.
        /// </summary>
        private static readonly byte[] a3laSBDC = System.Text.Encoding.UTF8.GetBytes("AT+SBDC\r");
        private static readonly byte[] a3laGSN = System.Text.Encoding.UTF8.GetBytes("AT+GSN\r");
        private static readonly byte[] a3laCSQ = System.Text.Encoding.UTF8.GetBytes("AT+CSQ\r");
        private static readonly byte[] a3laD0 = System.Text.Encoding.UTF8.GetBytes("AT&D0\r");
        private static readonly byte[] a3laW0 = System.Text.Encoding.UTF8.GetBytes("AT&W0\r");
        private static readonly byte[] a3laY0 = System.Text.Encoding.UTF8.GetBytes("AT&Y0\r");
        private static readonly byte[] baEscapeSeq = System.Text.Encoding.UTF8.GetBytes("+");
        private static readonly byte[] noEcho = System.Text.Encoding.UTF8.GetBytes("En=0\r");
        private static readonly byte[] a3laK0 = System.Text.Encoding.UTF8.GetBytes("AT&K0\r");
        /// <summary>
        /// Scratch builder for log text. It is cleared before each use and shared by several
        /// methods, so text built in one method is not kept.
        /// </summary>
        private static readonly System.Text.StringBuilder sbTemp = new System.Text.StringBuilder(2000);
        private static readonly System.Text.StringBuilder sbReceived = new System.Text.StringBuilder(2000);   // built in the data handler only
        /// <summary>
        /// Text that loadSBDWT sends; the SBDWTMsg property can replace the builder object itself,
        /// not only its contents.
        /// </summary>
        private static System.Text.StringBuilder sbdwtMsg = new System.Text.StringBuilder(2000);
        private static readonly byte[] baSBDWT = System.Text.Encoding.UTF8.GetBytes("AT+SBDWT\r");
        private static readonly byte[] baSBDRT = System.Text.Encoding.UTF8.GetBytes("AT+SBDRT\r");
        private static readonly byte[] baSBDD2 = System.Text.Encoding.UTF8.GetBytes("AT+SBDD2\r");
        private static readonly byte[] baSBDI = System.Text.Encoding.UTF8.GetBytes("AT+SBDI\r");
        private static readonly byte[] baSBDIX = System.Text.Encoding.UTF8.GetBytes("AT+SBDIX\r");
        private static readonly byte[] baCREG = System.Text.Encoding.UTF8.GetBytes("AT+CREG?\r");
        private static readonly byte[] baPAPUBX00 = System.Text.Encoding.UTF8.GetBytes("AT+PA=A\r");
        private static readonly byte[] baPAPUBX04 = System.Text.Encoding.UTF8.GetBytes("AT+PA=C\r");
        private static readonly byte[] baATH0 = System.Text.Encoding.UTF8.GetBytes("ATH0\r");
        private static readonly byte[] baCSQF = System.Text.Encoding.UTF8.GetBytes("AT+CSQF\r");
        /// <summary>
        /// Line feed that ends each reply line in the data handler.
        /// </summary>
        private static byte LF = (byte)'\n';

        /// <summary>
        /// bytesRead and messageBytes below are sized from this value. It also bounds a single read
        /// and a single unterminated line in the data handler.
        /// </summary>
        private static int bufferLength = 2048;    // Literal value based on the following buffers for the IModem buffer
        /// <summary>
        /// Receives each serial read, at most bufferLength minus one bytes, before the bytes are
        /// moved into messageBytes.
        /// </summary>
        private static byte[] bytesRead = new byte[bufferLength];
        /// <summary>
        /// Holds the line being built. Its contents survive between DataReceived events, so a reply
        /// split across two reads is joined here.
        /// </summary>
        public static byte[] messageBytes = new byte[bufferLength];
        /// <summary>
        /// Next write position in messageBytes, and so the length of the partial line; reset to 0
        /// after every enqueue.
        /// </summary>
        private static int messageIndex = 0;
        private static int bytesToRead = 0;
        /// <summary>
        /// One record reused for every enqueued line. init gives it a byteArray of
        /// StructQueue.byteArrayWidth bytes, which the handler clears and refills for each line.
        /// </summary>
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        public static int returnCode;
        /// <summary>
        /// Stays -1 until parseSQ reads a CSQ reply.
        /// </summary>
        private static int signalQuality = -1;
        /// <summary>
        /// Dial prefix; dialNumber follows it with the number and a carriage return.
        /// </summary>
        private static readonly byte[] baATD = System.Text.Encoding.UTF8.GetBytes("ATD");

        private static byte[] fakeMTSBDMessage=System.Text.Encoding.UTF8.GetBytes("$PARKTIME,5;$PARKPRESSURE,30;\r\n");
        #endregion


        #region Ports,Pins and Interfaces

        #endregion
        #region Responses To IModem Config Commands

        /// <summary>
        /// Per-instance flag. It makes waitForResponse poll instead of send, and it lets
        /// checkResponse examine replies. It is true from a send until success, timeout or final
        /// failure.
        /// </summary>
        public bool waitingForResponse = false;
        /// <summary>
        /// Set by checkResponse when a reply matches, then read and cleared by waitForResponse. It
        /// is static, so all instances share it.
        /// </summary>
        public static bool gotResponse = false;

        /// <summary>
        /// Text patterns searched for inside a reply; for these configuration commands the pattern
        /// is the echoed command itself.
        /// </summary>
        private static readonly System.Text.StringBuilder d0Response = new System.Text.StringBuilder("AT&D0");
        private static readonly System.Text.StringBuilder k0Response = new System.Text.StringBuilder("AT&K0");
        private static readonly System.Text.StringBuilder sbdd2Response = new System.Text.StringBuilder("AT+SBDD2");

        /// <summary>
        /// Matched as a whole, so a CREG reply counts only when it contains this exact text, digits
        /// and comma included.
        /// </summary>
        private static readonly System.Text.StringBuilder cregResponse = new System.Text.StringBuilder("+CREG:000,001");

        /// <summary>
        /// Prefix only; parseSQ reads the value that follows the colon.
        /// </summary>
        private static readonly System.Text.StringBuilder csqResponse = new System.Text.StringBuilder("+CSQ:");
        private static readonly System.Text.StringBuilder sendSBDWTResponse = new System.Text.StringBuilder("READY");
        private static readonly System.Text.StringBuilder loadSBDWTResponse = new System.Text.StringBuilder("OK");
        private static readonly System.Text.StringBuilder sbdiResponse = new System.Text.StringBuilder("+SBDI:");
        /// <summary>
        /// One pattern per SBDIX MO status from 0 to 4. The trailing comma keeps a status of 10
        /// from matching the pattern for 1. All five are ten characters long, so each one fully
        /// overwrites the previous one in expectedResponse.
        /// </summary>
        private static readonly System.Text.StringBuilder sbdixResponse0 = new System.Text.StringBuilder("+SBDIX: 0,");
        private static readonly System.Text.StringBuilder sbdixResponse1 = new System.Text.StringBuilder("+SBDIX: 1,");
        private static readonly System.Text.StringBuilder sbdixResponse2 = new System.Text.StringBuilder("+SBDIX: 2,");
        private static readonly System.Text.StringBuilder sbdixResponse3 = new System.Text.StringBuilder("+SBDIX: 3,");
        private static readonly System.Text.StringBuilder sbdixResponse4 = new System.Text.StringBuilder("+SBDIX: 4,");
        private static readonly System.Text.StringBuilder[] sbdixResponses = { sbdixResponse0, sbdixResponse1, sbdixResponse2, sbdixResponse3, sbdixResponse4 };

        private static readonly System.Text.StringBuilder papubx00Response = new System.Text.StringBuilder("$PUBX,00");
        private static readonly System.Text.StringBuilder papubx04Response = new System.Text.StringBuilder("$PUBX,04");
        private static readonly System.Text.StringBuilder noCarrierResponse = new System.Text.StringBuilder("NO CARRIER");
        private static readonly System.Text.StringBuilder connectedResponse = new System.Text.StringBuilder("CONNECT");
        private static readonly System.Text.StringBuilder okResponse = new System.Text.StringBuilder("OK");
        private static readonly System.Text.StringBuilder sbdrtResponse = new System.Text.StringBuilder("+SBDRT:");
        private static readonly System.Text.StringBuilder csqfResponse = new System.Text.StringBuilder("+CSQF:");
        public enum commands { none, d0, k0, sbdd2, creg, csq, sendSBDWT, loadSBDWT, sbdi, sbdix, papubx00, papubx04, nocarrier, connected, escapeSeq, ath0, sbdrt, csqf,
            // the names the states send
            SBDD2 = sbdd2, CREG = creg, CSQ = csq, SBDWT = sendSBDWT, SBDWTBuffer = loadSBDWT, SBDIX = sbdix, SBDRT = sbdrt, CSQF = csqf };
        // SBDIX MT status field
        public enum MT_STATUS { NONE_PENDING = 0, RECEIVED = 1, ERROR = 2 }
        /// <summary>
        /// SBDIX result fields, -1 until a matching reply is parsed. waitForResponse resets all
        /// three each time it sends SBDIX, and checkResponse fills them from the reply's comma
        /// fields.
        /// </summary>
        public int sbdixMTQueued = -1;
        public int sbdixMTStatus = -1;
        public int sbdixMOStatus = -1;
        private static readonly System.Text.StringBuilder expectedResponseSB = new System.Text.StringBuilder(64);
        /// <summary>
        /// Byte copy of the current pattern, cleared before each send. Its 64 bytes bound the
        /// pattern length, and checkResponse compares only the first expectedResponseLength bytes.
        /// </summary>
        private static byte[] expectedResponse = new byte[64];
        /// <summary>
        /// A reply must be longer than this to be checked. For SBDIX it keeps whatever the previous
        /// pattern left until checkResponse sets it to 10.
        /// </summary>
        private static int expectedResponseLength = 0;
        /// <summary>
        /// Counts sends of the current command, including the first; it is cleared on success or
        /// final failure.
        /// </summary>
        private static int numRetries = 0;
        /// <summary>
        /// With the test numRetries greater than maxNumRetries, a command is sent up to four times
        /// before waitForResponse returns -1.
        /// </summary>
        private static readonly int maxNumRetries = 3;
        private static DateTime wfrStartTime=DateTime.MinValue;
        /// <summary>
        /// Time allowed for each send of a command before waitForResponse reports a timeout.
        /// </summary>
        private static readonly System.TimeSpan wfrTimeout = new System.TimeSpan(0,0,40);
        private static readonly string wfrFail = "IModem waitingForResponse expended all retries";
        /// <summary>
        /// Command being waited on; checkResponse uses it to choose the SBDIX parser or the CSQ
        /// parse.
        /// </summary>
        private static commands currentCommand = commands.none;

        #endregion

        #region Public Methods
        /// <summary>
        /// Turn on IModem
        /// </summary>
        public static void ON()
        {
            ISU_PWR.Write(true);     // Turn on IModem,    wait for port to initialize
            // Program.ISU_PWR_STAT mirrors the pin so other code can read the power state; OFF
            // clears it.
            Program.ISU_PWR_STAT = true;
            sbTemp.Clear();
            sbTemp.Append("Turned on ISU");
            EngrLogger.writeToColumns(false, sbTemp);
            // The pause gives the modem time to start. The buffers are discarded afterward, so
            // bytes from power-up are not read as a reply.
            System.Threading.Thread.Sleep(2000);
            iModemPort.DiscardInBuffer();
            iModemPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Turn off Imodem
        /// </summary>
        public static void OFF()
        {
            // Only the pin and the flag change here; the port stays open and the handler stays
            // attached.
            ISU_PWR.Write(false);     // Turn off IModem
            Program.ISU_PWR_STAT = false;
            sbTemp.Clear();
            sbTemp.Append("Turned OFF ISU");
            EngrLogger.writeToColumns(false, sbTemp);
        }

        /// <summary>
        /// Turn on and configure the IModem unless its port is open already
        /// </summary>
        public void powerUp()
        {
            // An open port is taken to mean init has already run, so repeat calls neither power
            // cycle the modem nor attach the handler twice.
            if (!iModemPort.IsOpen) init();
        }

        /// <summary>
        /// SBDIX MO status 0 to 4: the MO message went out
        /// </summary>
        public bool MobileOriginationSuccess()
        {
            // Checks the value checkResponse parsed from the SBDIX reply; -1, the value before any
            // parse, gives false.
            return sbdixMOStatus >= 0 && sbdixMOStatus <= 4;
        }


        /// <summary>
        /// Turn on IModem, set timeout values, open port and configure the modem
        /// </summary>
        public void init()
        {
            // Power comes first, so the modem is running when the port opens.
            ON();
            Array.Clear(messageBytes, 0, messageBytes.Length);
            Array.Clear(bytesRead, 0, bytesRead.Length);
            // Gives the reused queue record its byte buffer before the handler can enqueue
            // anything.
            qS.byteArray = new byte[StructQueue.byteArrayWidth];
            iModemPort.ReadTimeout = 5000;
            iModemPort.Open();
            iModemPort.DiscardInBuffer();
            iModemPort.DiscardOutBuffer();
            // The handler is attached before the first command, so the modem's replies to the
            // setup below are collected and queued.
            iModemPort.DataReceived += hdlrDataReceived;
            // The setup commands are sent blind, each followed by a one second pause.
            // waitingForResponse is not set, so their replies are queued but not matched. W0 and
            // Y0 come last, after the settings they store.
            sendD0();
            System.Threading.Thread.Sleep(1000);
            sendK0();
            System.Threading.Thread.Sleep(1000);
            sendSBDD2();
            System.Threading.Thread.Sleep(1000);
            sendGSN();
            System.Threading.Thread.Sleep(1000);
            sendSBDC();
            System.Threading.Thread.Sleep(1000);
            sendNoEcho();
            System.Threading.Thread.Sleep(1000);
            sendW0();
            System.Threading.Thread.Sleep(1000);
            sendY0();
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Re-initialize modem Port
        /// </summary>
        public static void reinit()
        {
            // Called from the data handler after an oversized backlog or a read exception; closing
            // and reopening the port drops whatever was buffered.
            EngrLogger.writeToColumns(false, "REINIT IMODEM BUFFERS");
            iModemPort.Close();
            System.Threading.Thread.Sleep(100);
            iModemPort.ReadTimeout = 5000;
            iModemPort.Open();
            iModemPort.DiscardInBuffer();
            iModemPort.DiscardOutBuffer();
            iModemPort.DataReceived -= hdlrDataReceived;    // the handler stays attached once
            iModemPort.DataReceived += hdlrDataReceived;
        }


        /// <summary>
        /// Send SBDC command
        /// </summary>
        /// <returns></returns>
        public static int sendSBDC()
        {
            // The return value is always 1.
            WriteArray(a3laSBDC);
            return 1;
        }

        /// <summary>
        /// Initialize modem to send IMEI
        /// </summary>
        /// <returns></returns>
        public static int sendGSN()
        {
            WriteArray(a3laGSN);
            // Writes a second carriage return after the one that already ends the command string.
            iModemPort.WriteByte((byte)'\r');
            return 1;
        }

        /// <summary>
        /// Initialize modem to send Signal Quality
        /// </summary>
        /// <returns></returns>
        public static int sendCSQ()
        {
            WriteArray(a3laCSQ);
            return 1;
        }

        /// <summary>
        /// reset D0 to factory default
        /// </summary>
        public static void sendD0()
        {
            WriteArray(a3laD0);
        }

        /// <summary>
        /// Write current settings to NVM
        /// </summary>
        public static void sendW0()
        {
            WriteArray(a3laW0);
        }

        /// <summary>
        /// Enable AT settings set by the &W0 command to be loaded
        /// during power up.
        /// </summary>
        public static void sendY0()
        {
            WriteArray(a3laY0);
        }

        /// <summary>
        /// Sends three single '+' characters with pauses of 150 and 250 milliseconds between them.
        /// waitForResponse pairs this sequence with an OK reply.
        /// </summary>
        public static void sendEscapeSequence()
        {
            Debug.Print(DateTime.Now + " Sending Escape Sequence");
            WriteArray(baEscapeSeq);
            System.Threading.Thread.Sleep(150);
            WriteArray(baEscapeSeq);
            System.Threading.Thread.Sleep(250);
            WriteArray(baEscapeSeq);
        }

        public static void sendNoEcho()
        {
            WriteArray(noEcho);
        }
        
        /// <summary>
        /// Disable RTS/CTS flow control
        /// </summary>
        public static void sendK0()
        {
            WriteArray(a3laK0);
        }


        /// <summary>
        /// The SBDWT buffer-Should be only ASCII characters AND NO COMMAS!!!!!
        /// </summary>
        public System.Text.StringBuilder SBDWTMsg
        {
            get { return sbdwtMsg; }
            set { sbdwtMsg = value; }
        }

        /// <summary>
        /// Load SBDWT buffer
        /// </summary>
        /// <returns></returns>
        public static int loadSBDWT()
        {
            // Caps the text length at 1910. For example, a 2000 character message sends only its
            // first 1910 bytes, then the carriage return.
            int maxSBDWTBufferLength = 1910;
            int transmitLength = 0;
            if (sbdwtMsg.Length > maxSBDWTBufferLength) transmitLength = maxSBDWTBufferLength;   // Deal with long messages
            else transmitLength = sbdwtMsg.Length;
            // The whole string is encoded, but only the first transmitLength bytes are written.
            // That count comes from the character length, which equals the byte length for ASCII
            // text.
            byte[] dataToIridiumIsu = System.Text.Encoding.UTF8.GetBytes(sbdwtMsg.ToString());
            iModemPort.Write(dataToIridiumIsu, 0, transmitLength);
            iModemPort.WriteByte((byte)'\r');    // the text ends at a carriage return
            sbTemp.Clear();
            sbTemp.Append("Loaded SBDWT Buffer");
            EngrLogger.writeToColumns(false, sbTemp);
            return 1;
        }

        /// <summary>
        /// Send SBDWT command
        /// </summary>
        public static void sendSBDWT()
        {
            WriteArray(baSBDWT);
            sbTemp.Clear();
            sbTemp.Append("Sent SBDWT Command");
            EngrLogger.writeToColumns(false, sbTemp);
        }

        /// <summary>
        /// Write methods to serial port are less than intuitively named. Write writes 
        /// everything in a buffer that offset+count bytes long. It's all the same if the 
        /// offset is 0.
        /// </summary>
        /// <param name="ba"></param>
        private static void WriteArray(byte[] ba)
        {
            // Writes every byte of the array and adds no terminator; the command arrays carry
            // their own carriage return.
            iModemPort.Write(ba, 0, ba.Length);
        }

        /// <summary>
        /// Send SBDRT command
        /// </summary>
        public static void sendSBDRT()
        {
            WriteArray(baSBDRT);
            sbTemp.Clear();
            sbTemp.Append("Sent SBDRT Command");
            EngrLogger.writeToColumns(false, sbTemp);
        }

        /// <summary>
        /// Initialize SBD2 mode. This tells the modem to log any incoming 
        /// MT messages. This will be used to receive park time and 
        /// park pressure.
        /// </summary>
        /// <returns></returns>
        public int sendSBDD2()
        {
            WriteArray(baSBDD2);
            return 1;
        }

        /// <summary>
        /// Send SBDI command. This send the MO and MT messages.
        /// </summary>
        /// <returns></returns>
        public static int sendSBDI()
        {
            WriteArray(baSBDI);
            return 1;
        }

        /// <summary>
        /// Initialize iMod
        /// Send SBDIX command
        /// </summary>
        public static void sendSBDIX()
        {
            WriteArray(baSBDIX);
        }

        /// <summary>
        /// Initialize iMod
        /// Send CREG? command
        /// </summary>
        public static void sendCREG()
        {
            WriteArray(baCREG);
        }

        /// <summary>
        /// Initialize iMod
        /// Send PUBX,00 command
        /// </summary>
        public static void sendPAPUBX00()
        {
            WriteArray(baPAPUBX00);
        }

        /// <summary>
        /// Initialize iMod
        /// Send PUBX,04 command
        /// </summary>
        public static void sendPAPUBX04()
        {
            WriteArray(baPAPUBX04);
        }

        /// <summary>
        /// Send ath0 command
        /// </summary>
        public static void sendATH0()
        {
            WriteArray(baATH0);
        }

        /// <summary>
        /// Parses CSQ response and updates signalQuality
        /// </summary>
        /// <param name="inBytes"></param>
        public static void parseSQ(byte[] inBytes)
        {
            // Reads only a one digit value. The reply must start with +CSQ, and the digit is taken
            // from index 5. For +CSQ:4, index 5 holds '4', and 52 minus 48 gives 4. A reply that
            // does not start with +CSQ leaves SignalQuality unchanged.
            if (inBytes[0] == (byte)'+' && inBytes[1] == (byte)'C' && inBytes[2] == (byte)'S' && inBytes[3] == (byte)'Q')
            {
                SignalQuality = inBytes[5] - 48;
            }
        }

        public static int SignalQuality { 
            get{ return signalQuality;}
            set { signalQuality = value; } }
        #endregion


        #region Private Methods
        /// <summary>
        /// Dial the given phone number
        /// </summary>
        /// <param name="baNumber"></param>
        /// <returns></returns>
        public static int dialNumber(byte[] baNumber)
        {
            // An empty number writes nothing and returns -1. Otherwise the command is ATD followed
            // by the number, and 0 is returned.
            if (baNumber.Length > 0)
            {
                WriteArray(baATD);
                WriteArray(baNumber);
                // Appends the carriage return only when the number does not already end with one,
                // so exactly one is sent.
                if (baNumber[baNumber.Length - 1] != '\r') iModemPort.WriteByte((byte)'\r');
                return 0;
            }
            else
                return -1;
        }

        /// <summary>
        /// Stops line collection until AttachDataHandler attaches the handler again. reinit also
        /// attaches it, but only after discarding the port's input.
        /// </summary>
        public static void ReleaseDataHandler()
        {
            iModemPort.DataReceived -= hdlrDataReceived;
        }

        public static void AttachDataHandler()
        {
            iModemPort.DataReceived += hdlrDataReceived;
        }


        /// <summary>
        /// Scratch buffers for the SBDIX field parse in checkResponse; each is cleared before use.
        /// </summary>
        static byte[] returnField = new byte[16];
        static byte[] returnField2 = new byte[16];
        /// <summary>
        /// Runs on the port's DataReceived event and reads all pending bytes into messageBytes.
        /// Each line feed enqueues the line so far, line feed included, as an IModem record, and a
        /// new line starts. Bytes after the last line feed stay in messageBytes for the next event.
        /// </summary>
        static void iModemDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            bytesToRead = iModemPort.BytesToRead;

            // A backlog as large as the buffer is thrown away rather than read. reinit reopens the
            // port, and bytesToRead is zeroed so the loop below copies nothing.
            if (bytesToRead >= bufferLength)
            {
                EngrLogger.writeToColumns(false, "bytesToRead=" + bytesToRead.ToString() + " CLEARING IMODEM BUFFERS");
                bytesToRead = 0;

                reinit();
            }
            else
            {
                try
                {    // To avoid exception "Unable to read data from transport connection: A blocking operation was interrupted by a call to WSACancelBlockingCall."
                    // bytesToRead is below bufferLength on this path, so the read fits in
                    // bytesRead; each read starts at index 0.
                    iModemPort.Read(bytesRead, 0, bytesToRead);
                }
                catch
                {
                    Debug.Print("Iridium Modem Read Exception");
                    EngrLogger.writeToColumns(false, "Iridium Modem Read Exception CLEARING IMODEM BUFFERS");
                    // Zeroing the count makes the loop below copy nothing from the failed read.
                    bytesToRead = 0;

                    reinit();
                }
            }

            for (int i = 0; i < bytesToRead; i++) // build a new messageBytes
            {
                messageBytes[messageIndex] = bytesRead[i];
                // Worked case: the bytes O, K, carriage return and line feed arrive, and at the
                // line feed messageIndex is 3.
                if (messageBytes[messageIndex] == LF)
                {

                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CurrentState;
                    sbReceived.Clear();
                    // Takes messageIndex minus 1 characters, which drops the line feed and the
                    // byte before it; in the OK case that leaves the two characters OK.
                    sbReceived.Append(SafeEncoding.UTF8.GetChars(messageBytes, 0, messageIndex - 1));

                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // Copies messageIndex plus 1 bytes, line feed included, which is four bytes in
                    // the OK case; the line has to fit in qS.byteArray.
                    Array.Copy(messageBytes, qS.byteArray, messageIndex + 1);
                    qS.qRecordType = StructQueue.QRecordType.IModem;
                    // The same qS object is handed over for every line, then cleared and refilled
                    // for the next one.
                    Program.sQueue.Enqueue(qS);     // pass this up to Queue
                    messageIndex = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);    // set all messageBytes to 0
                    returnCode = (int)ReturnCodes.none;

                }
                else
                {
                    messageIndex++;
                    // A line with no line feed is cut at 2046 bytes and enqueued with errorCode
                    // -1, and collection restarts. This keeps messageIndex from running past the
                    // end of messageBytes.
                    if (messageIndex >= bufferLength - 2)    // in case LF never comes
                    {
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CurrentState;
                        qS.errorCode = -1;
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        Array.Copy(messageBytes, qS.byteArray, messageIndex);
                        qS.qRecordType = StructQueue.QRecordType.IModem;
                        Program.sQueue.Enqueue(qS);     // pass this up to Queue
                        messageIndex = 0;
                        Array.Clear(messageBytes, 0, messageBytes.Length);    // set all messageBytes to 0
                    }
                }
            }
        }

        /// <summary>
        /// Used to test code when modem is off, like before deployment
        /// </summary>
        public static void fakeMTSBD()
        {
        }

        /// <summary>
        /// Builds the command from the enum's number: BPS9600, which is 7, sends AT+CBST=7,0,1
        /// followed by a carriage return.
        /// </summary>
        public void SelectBearerServiceType(CallSpeed speed)
        {
            WriteArray(System.Text.Encoding.UTF8.GetBytes("AT+CBST=" + ((int)speed).ToString() + ",0,1\r"));
        }

        /// <summary>
        /// Sends a command and expects a response, waits for it till MCU times out and retries
        /// </summary>
        /// <param name="commandNum"></param>
        /// <returns></returns>
        public int waitForResponse(commands commandNum)
        {
            // The caller calls this repeatedly with the same command. It returns 0 after a send
            // and while waiting, and 1 once checkResponse has set gotResponse. It returns -2 when
            // the 40 second wait ends with sends left, and -1 when the last send times out.
            if (waitingForResponse)
            {
                if (gotResponse)
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    currentCommand = commands.none;
                    return 1;
                }
                else if (System.DateTime.Now - wfrStartTime > wfrTimeout)
                {

                    // Trace: the first send sets numRetries to 1. A timeout with numRetries at 1,
                    // 2 or 3 returns -2, and the next call sends again and counts up. The timeout
                    // of the fourth send finds 4 greater than 3 and returns -1.
                    if (numRetries > maxNumRetries)
                    {
                        waitingForResponse = false;
                        numRetries = 0;
                        gotResponse = false;
                        currentCommand = commands.none;
                        EngrLogger.writeToColumns(false, wfrFail);
                        return -1;
                    }
                    else   // Don't update wfrStartTime, resending command immediately
                    {
                        // Clearing the flag sends the next call down the sending branch, which
                        // restarts the timer and counts the try. The resend happens only when the
                        // caller calls again.
                        waitingForResponse = false;
                        sbTemp.Clear();
                        sbTemp.Append("IModem waitingForResponse try number ");
                        sbTemp.Append(numRetries);
                        return -2;
                    }

                }
                else return 0;
            }

            else     // Start waiting for response
            {
                // Sending branch: records the command, loads its pattern and length, sends the
                // command, then starts the wait.
                currentCommand = commandNum;
                // Clearing first ensures a shorter pattern leaves no bytes of an older, longer one
                // behind.
                Array.Clear(expectedResponse, 0, expectedResponse.Length);
                switch (commandNum)
                {
                    case commands.d0:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(d0Response.ToString()), expectedResponse, d0Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(d0Response);
                        expectedResponseLength = d0Response.Length;
                        sendD0();
                        break;

                    case commands.k0:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(k0Response.ToString()), expectedResponse, k0Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(k0Response);
                        expectedResponseLength = k0Response.Length;
                        sendK0();
                        break;

                    case commands.sbdd2:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbdd2Response.ToString()), expectedResponse, sbdd2Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sbdd2Response);
                        expectedResponseLength = sbdd2Response.Length;
                        sendSBDD2();
                        break;

                    case commands.creg:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(cregResponse.ToString()), expectedResponse, cregResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(cregResponse);
                        expectedResponseLength = cregResponse.Length;
                        sendCREG();
                        break;

                    case commands.csq:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(csqResponse.ToString()), expectedResponse, csqResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(csqResponse);
                        expectedResponseLength = csqResponse.Length;
                        sendCSQ();
                        break;

                    case commands.sendSBDWT:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(sendSBDWTResponse.ToString()), expectedResponse, sendSBDWTResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sendSBDWTResponse);
                        expectedResponseLength = sendSBDWTResponse.Length;
                        sendSBDWT();
                        break;

                    case commands.loadSBDWT:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(loadSBDWTResponse.ToString()), expectedResponse, loadSBDWTResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(loadSBDWTResponse);
                        expectedResponseLength = loadSBDWTResponse.Length;
                        loadSBDWT();
                        break;

                    case commands.sbdi:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbdiResponse.ToString()), expectedResponse, sbdiResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sbdiResponse);
                        expectedResponseLength = sbdiResponse.Length;
                        sendSBDI();
                        break;

                    // SBDIX loads no pattern here, because checkResponse tries the five SBDIX
                    // patterns itself. The result fields are reset so stale values cannot pass for
                    // this session's result.
                    case commands.sbdix:
                        sbdixMTQueued = -1;
                        sbdixMOStatus = -1;
                        sbdixMTStatus = -1;
                        sendSBDIX();
                        break;

                    case commands.papubx00:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(papubx00Response.ToString()), expectedResponse, papubx00Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(papubx00Response);
                        expectedResponseLength = papubx00Response.Length;
                        sendPAPUBX00();
                        break;

                    case commands.papubx04:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(papubx04Response.ToString()), expectedResponse, papubx04Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(papubx04Response);
                        expectedResponseLength = papubx04Response.Length;
                        sendPAPUBX04();
                        break;

                    // Nothing is sent for nocarrier; the call only waits for a NO CARRIER line
                    // from the modem.
                    case commands.nocarrier:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(noCarrierResponse.ToString()), expectedResponse, noCarrierResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(noCarrierResponse);
                        expectedResponseLength = noCarrierResponse.Length;
                        break;

                    case commands.ath0:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(okResponse.ToString()), expectedResponse, okResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(okResponse);
                        expectedResponseLength = okResponse.Length;
                        sendATH0();
                        break;

                    // ATH0 and the escape sequence both wait for an OK reply.
                    case commands.escapeSeq:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(okResponse.ToString()), expectedResponse, okResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(okResponse);
                        expectedResponseLength = okResponse.Length;
                        sendEscapeSequence();
                        break;

                    case commands.sbdrt:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbdrtResponse.ToString()), expectedResponse, sbdrtResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sbdrtResponse);
                        expectedResponseLength = sbdrtResponse.Length;
                        sendSBDRT();
                        break;

                    // CSQF is written directly, since it has no send method of its own.
                    case commands.csqf:
                        Array.Copy(System.Text.Encoding.UTF8.GetBytes(csqfResponse.ToString()), expectedResponse, csqfResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(csqfResponse);
                        expectedResponseLength = csqfResponse.Length;
                        WriteArray(baCSQF);
                        break;

                }
                // These steps follow every case, so the timer and the retry count start even for a
                // command with no case above.
                wfrStartTime = DateTime.Now;
                // numRetries counts this send; waitForResponse compares it with maxNumRetries when
                // the wait times out.
                numRetries++;
                gotResponse = false;
                waitingForResponse = true;

                return 0;
            }
        }


        /// <summary>
        /// Debug text buffers for checkResponse, reused on each call.
        /// </summary>
        private static System.Text.StringBuilder sbResponse = new System.Text.StringBuilder(256);
        private static System.Text.StringBuilder sbExpectedResponse = new System.Text.StringBuilder(256);

        /// <summary>
        /// Matches one received reply against the pattern that waitForResponse set and, on a match,
        /// sets gotResponse for the next poll. It does nothing unless this instance is waiting.
        /// </summary>
        public void checkResponse(byte[] response)
        {
            int responseLength = response.Length;
            if (waitingForResponse)
            {
                // The test is strictly longer, so a reply of exactly two bytes is skipped even
                // against the two byte OK pattern.
                if (responseLength > expectedResponseLength)
                {
                    if (currentCommand != IModem.commands.sbdix)
                    {
                        sbExpectedResponse.Clear();
                        sbExpectedResponse.Append("Looking for IModem-->");
                        sbExpectedResponse.Append(SafeEncoding.UTF8.GetChars(expectedResponse));
                        sbExpectedResponse.AppendLine("<--");
                        Debug.Print(sbExpectedResponse.ToString());

                        sbResponse.Clear();
                        sbResponse.Append("Got-->");
                        sbResponse.Append(SafeEncoding.UTF8.GetChars(response));
                        sbResponse.AppendLine("<--");
                        Debug.Print(sbResponse.ToString());

                        // Searches the whole reply for the first expectedResponseLength bytes of
                        // the pattern; a non-negative result counts as a match wherever it lies.
                        if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                        {
                            gotResponse = true;
                            // parseSQ additionally needs the reply to start with +CSQ. The length
                            // test above ensures at least six bytes, so index 5 exists.
                            if (currentCommand == IModem.commands.csq)
                            {
                                Debug.Print("Correct CSQ response received, going to parseSQ");
                                parseSQ(response);
                            }
                        }
                    }
                    else     // For the SBDIX Command it is different
                    {
                        // Tries the MO status patterns 0 to 4 in order and stops at the first
                        // match. A reply with any other MO status matches none, so gotResponse
                        // stays false and the poll later times out and resends.
                        for (int i = 0; i < sbdixResponses.Length; i++)   // Parse all possible responses
                        {
                            // Each try overwrites the shared pattern and its length, so after this
                            // loop they hold the last pattern tried.
                            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbdixResponses[i].ToString()), expectedResponse, sbdixResponses[i].Length);
                            expectedResponseSB.Clear();
                            expectedResponseSB.Append(sbdixResponses[i]);
                            expectedResponseLength = sbdixResponses[i].Length;

                            sbExpectedResponse.Clear();
                            sbExpectedResponse.Append("Looking for IModem-->");
                            sbExpectedResponse.Append(SafeEncoding.UTF8.GetChars(expectedResponse));
                            sbExpectedResponse.AppendLine("<--");

                            sbResponse.Clear();
                            sbResponse.Append("Got-->");
                            sbResponse.Append(SafeEncoding.UTF8.GetChars(response));
                            sbResponse.AppendLine("<--");

                            if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                            {
                                gotResponse = true;
                                sbTemp.Clear();
                                Array.Clear(returnField, 0, returnField.Length);
                                Array.Clear(returnField2, 0, returnField2.Length);

                                // MO status is the text after the colon in comma field 0, MT
                                // status is comma field 2, and the MT queued count is comma field
                                // 5, with fields counted from 0.
                                Utils.getField(response, (byte)',', 0, ref returnField);
                                Utils.getField(returnField, (byte)':', 1, ref returnField2);
                                sbTemp.Append(SafeEncoding.UTF8.GetChars(returnField2));
                                sbdixMOStatus = Int32.Parse(sbTemp.ToString());

                                sbTemp.Clear();
                                Array.Clear(returnField, 0, returnField.Length);
                                Utils.getField(response, (byte)',', 2, ref returnField);
                                sbTemp.Append(SafeEncoding.UTF8.GetChars(returnField));
                                sbdixMTStatus = Int32.Parse(sbTemp.ToString());

                                sbTemp.Clear();
                                Array.Clear(returnField, 0, returnField.Length);
                                Utils.getField(response, (byte)',', 5, ref returnField);
                                sbTemp.Append(SafeEncoding.UTF8.GetChars(returnField));
                                sbdixMTQueued = Int32.Parse(sbTemp.ToString());

                                sbTemp.Clear();
                                sbTemp.Append("SBDIX Response: ");
                                sbTemp.Append(SafeEncoding.UTF8.GetChars(response));
                                sbTemp.Append("   sbdixMOStatus = ");
                                sbTemp.Append(sbdixMOStatus.ToString());
                                sbTemp.Append("   sbdixMTStatus = ");
                                sbTemp.Append(sbdixMTStatus.ToString());
                                sbTemp.Append("   sbdixMTQueued = ");
                                sbTemp.Append(sbdixMTQueued.ToString());
                                EngrLogger.writeToColumns(false, sbTemp);
                                // Ends the search at the first matching status, leaving the three
                                // fields for MobileOriginationSuccess and other readers.
                                break;
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}

namespace HWModules
{
    /// <summary>
    /// NAL Research A3LA-R Iridium modem on COM3: the IModem driver
    /// </summary>
    public class NAL_A3LAR : CPF.IModem
    {
    }
}

namespace SensorModules
{
    /// <summary>
    /// The float's Iridium modem slot
    /// </summary>
    public class IridiumModem1 : HWModules.NAL_A3LAR
    {
        /// <summary>
        /// Static instance of the modem driver; IModem's per-instance waiting flag and SBDIX result
        /// fields live on this object.
        /// </summary>
        public static readonly IridiumModem1 Instance = new IridiumModem1();
    }
}
