using System;
using System.Collections;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using System.IO;
using System.Text;
using GHI.IO.Storage;
using static CPF.StructQueue;
using HWModules;
using SWModules;
using MissionClasses;

namespace CPF
{
    /// <summary>
    /// Bluetooth console on COM2. Received bytes framed as '$' or '@' up to '\n' go to the queue.
    /// The menus and file upload read the port directly, with the framing handler detached.
    /// </summary>
    public class BTConsole
    {
        private qStruct qS = new qStruct();

        public event QueueItem EnqueueItem;

        public static SerialPort consolePort = new SerialPort("COM2", 115200, Parity.None, 8, StopBits.One);
        /// <summary>
        /// Pin 68 switches the Bluetooth module's power and starts off.
        /// </summary>
        public static OutputPort BT_PWR = new OutputPort((Cpu.Pin)68, false);
        private static XModem Modem = new XModem(consolePort, XModem.Variants.XModem1K, 26, 4);

        private static StringBuilder uploadStartComment = new StringBuilder(128);
        public static bool BTSend = true;

        private static FileStream uploadFile;
        public static byte[] DataArray = new byte[0];

        private static int uploadFileLength = 0;
        /// <summary>
        /// Files shorter than this (512 KiB) are loaded into memory and sent whole. Larger files
        /// are sent in pieces of this size.
        /// </summary>
        private static int maxFileSize = 524288;             // maximum file size to transfer in one piece
        private static CPFStates CurrentState = CPFStates.SM_Not_Running;

        private static readonly byte[] baWaiting = Encoding.UTF8.GetBytes("Waiting 30 seconds. Setup your PC to receive a file using XModem-1K protocol");
        private static readonly byte[] baDoneWaitingWhole = Encoding.UTF8.GetBytes("Starting XMODEM whole file upload");
        private static readonly byte[] baDoneWaitingPieces = Encoding.UTF8.GetBytes("Starting XMODEM file upload in pieces");
        private static readonly byte[] baFUS = Encoding.UTF8.GetBytes("File Upload Successful");
        private static readonly byte[] baFUF = Encoding.UTF8.GetBytes("File Upload Failed");

        // Buffers used to form and send sbTemp outgoing messages
        protected static StringBuilder sbTemp = new StringBuilder(2048);  // Where communication strings are built
        private static StringBuilder sbReceived = new StringBuilder(128);  // Where the data handler builds received messages
        private static byte[] byteTemp = new byte[2048];

        // Buffers formg and sendting Ping response packets
        private static byte[] consolePortReadBytes = new byte[64];
        private static byte[] consolePortInBytes = new byte[128];      // Holds incoming bytes from consolePort, pass to queue
        private static byte[] header = Encoding.UTF8.GetBytes("CON");    // Header off message body sent to Queue
        private static byte[] message = new byte[256];                 // Message body sent to Queue

        // Delimiters are used for messages passed to/from BT console.  These are used
        // by the Sediment Trap Console to parse incoming message and identify objects to forward
        // to queue.  The STX value mae be used to identify forwarding messages, while ETX is used
        // to identify console messages.
        private static byte STX = (byte)'$';          // STX message framing byte
        private static byte ETX = (byte)'\n';         // ETX message framing byte

        private static int messageNum = 0;  // For debugging console passthru

        // Variables
        private static int consolePortBytesToRead = 0;      // bytes readable from COM2
        private static int consolePortInBytesIndex = 0;     // Counts to end of message for sending to queue

        static StringBuilder sbTestConsoleMenu = new StringBuilder("\nMain Menu-----------------------------------\n" +
                                                    "s.ample:            r.etract bladder:  e.xtend bladder\n" +
                                                    "t. sediment trap:   c.ont sampling  :  q.uit\n");

        static StringBuilder sbSedTrapConsoleMenu = new StringBuilder("\nSediment Trap------------------------------\n" +
                                                    "s.ample:  p.assthru: w.akeup: o.off \n" +
                                                    "h.ome  :  a.dvance : q.uit\n");

        private static StringBuilder sbUnknownInput = new StringBuilder("Unknown Input\n");

        private static BTConsole instance;
        private ConsoleIOPort ioPort;

        /// <summary>
        /// The one console (COM2)
        /// </summary>
        public static BTConsole Instance
        {
            get
            {
                // Created on first access. The constructor is public, so other instances can still
                // exist.
                if (instance == null)
                    instance = new BTConsole();
                return instance;
            }
        }

        public BTConsole()
        {
            // Only the handler is stored here. It is attached to the port by OpenConsolePort.
            ioPort = new ConsoleIOPort(consolePort, this.consolePortDataReceived);
            // Program.sQueue must exist before the first console is constructed.
            EnqueueItem += Program.sQueue.Enqueue;       // console messages go to the queue
        }

        /// <summary>
        /// The console port with its default data handler
        /// </summary>
        public ConsoleIOPort IOPort
        {
            get { return ioPort; }
        }

        /// <summary>
        /// The mission's descend table, set once the mission exists
        /// </summary>
        public PressureTable DescendTable { get; set; }

        /// <summary>
        /// Turns on the BT module and opens the console port unless it is open already
        /// </summary>
        public void powerUp()
        {
            // An open port returns at once, so ON's 2 s delay and buffer purge are skipped.
            if (consolePort.IsOpen)
                return;
            ON();
            OpenConsolePort();
        }

        /// <summary>
        /// Acts on a console message taken from the queue: $GO lets the waiting states go on,
        /// @@ leads to the Exit state.
        /// </summary>
        public void processConsoleMessage(byte[] message)
        {
            // The queued buffer is zero-filled past the message, so the NULs and line endings are
            // trimmed before prefix matching.
            string command = new string(SafeEncoding.UTF8.GetChars(message)).Trim('\0', '\r', '\n', ' ');
            // The start byte stays in the queued message, so "$GO" arrives with its '$'.
            if (command.StartsWith("$GO"))
            {
                SV.SurfaceOpsGo = true;
                EngrLogger.writeToColumns(false, "Console $GO received");
            }
            else if (command.StartsWith("@@"))
            {
                SV.NextState = CPFStates.Exit;
                EngrLogger.writeToColumns(false, "Console @@ received, going to Exit");
            }
        }

        public static void ON()
        {
            BT_PWR.Write(true);
            Program.BT_PWR_STAT = true;
            sbTemp.Clear();
            sbTemp.Append("Turned on BT");
            EngrLogger.writeToColumns(false, sbTemp);
            
            Thread.Sleep(2000);                          // Waits for BT to complete powerup
            consolePort.DiscardInBuffer();              // Just in case, purge the ports
            consolePort.DiscardOutBuffer();
        }

        public static void OFF()
        {
            BT_PWR.Write(false);
            Program.BT_PWR_STAT = false;
            sbTemp.Clear();
            sbTemp.Append("Turned OFF BT");
            EngrLogger.writeToColumns(false, sbTemp);
        }

        public bool IsOpen      
        {
            get { return consolePort.IsOpen; }
        }

        /// <summary>
        /// Opens and configures the BT Console port
        /// </summary>
        public virtual void OpenConsolePort()
        {
            // Power is switched on here without ON's 2 s delay.
            if (!consolePort.IsOpen)
            {
                BT_PWR.Write(true);
                consolePort.Open();
            }

            consolePort.DiscardInBuffer();          // Clean out the Serialport buffers
            consolePort.DiscardOutBuffer();
            // Each call adds the handler again. Without a matching detach, a second call makes
            // every received byte framed twice.
            consolePort.DataReceived += this.consolePortDataReceived;   // Sets up ISR for COM2 - BT

            // Enqueue copies into this 2048-byte buffer, so the port must be opened before any
            // message is framed.
            qS.byteArray = new byte[2048];
        }

        //---------------------------------------------------------------------------
        // We need to keep track of the state of the state machine as part of each
        // message sent to the queue
        //---------------------------------------------------------------------------
        private static void Init(ref CPFStates states)
        {
             CurrentState = states;
        }

        /// <summary>
        /// Detaches the event handler
        /// </summary>
        public virtual void detachEventHandler()
        {
            consolePort.DataReceived -= this.consolePortDataReceived;
        }

        /// <summary>
        /// Sends the named SD file to a user PC using XModem-1K, whole or in pieces
        /// depending on its size.
        /// </summary>
        public virtual void uploadDataFile(StringBuilder uploadFileName)
        {
            EngrLogger.writeToColumns(false, "Starting uploadDataFile");

            // Open the XModem File, count the bytes
            uploadFile = new FileStream(uploadFileName.ToString(), FileMode.Open, FileAccess.Read);
            uploadFileLength = (int)uploadFile.Length;

            // Detach the event while we process the protocol exchange with REmote user to
            // keep the protocol's ACK messages from getting blocked.
            consolePort.DataReceived -= this.consolePortDataReceived;

            SendLine(baWaiting, baWaiting.Length);
            Enqueue(baWaiting, baWaiting.Length);
            Thread.Sleep(30000);

            // A file of exactly maxFileSize bytes goes in pieces.
            if (uploadFileLength < maxFileSize)
            {
                // looks like we can send the whole file in one piece
                DataArray = new byte[uploadFileLength];
                uploadFile.Read(DataArray, 0, uploadFileLength);

                SendLine(baDoneWaitingWhole, baDoneWaitingWhole.Length);
                Enqueue(baDoneWaitingWhole, baDoneWaitingWhole.Length);
                SendFileWhole();

            }
            else

            {
                // looks like we'll have to send in pieces
                SendLine(baDoneWaitingPieces, baDoneWaitingPieces.Length);
                Enqueue(baDoneWaitingPieces, baDoneWaitingPieces.Length);
                SendFilePieces();
            }

            uploadFile.Close();
            // Only the contents are cleared; the array stays allocated until the next upload
            // replaces it.
            Array.Clear(DataArray, 0, DataArray.Length);
            consolePort.DataReceived += this.consolePortDataReceived;   // Sets up ISR for COM2 - BT
        }

        /// <summary>
        /// Sends a string to the BT console.  Supports sending string numbers
        /// floating point numbers.  Strings must be constructed with StringBuilder
        /// using append to add floats and ints.  The BT port must be open.
        /// </summary>
        public virtual void SendLine(StringBuilder sbLineToSend)
        {
            // When BTSend is false, all console output is dropped.
            if (BTSend)
            {
                // Lines of 2048 characters or more are dropped without notice.
                if (sbLineToSend.Length < 2048)     // The string can't be too long
                {
                    sbTemp.Clear();
                    sbTemp.Append(sbLineToSend);
                    sbTemp.AppendLine();
                    Array.Clear(byteTemp, 0, byteTemp.Length);
                    // The count used is the character count, which equals the UTF-8 byte count
                    // only for ASCII text.
                    Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()),byteTemp,sbTemp.Length);
                    consolePort.Write(byteTemp, 0, sbTemp.Length);
                }
            }
        }

        /// <summary>
        /// Sends a byte[] to the BT console. Used by sending message from the queue, uploads
        /// to the user PC, and maybe other stuff.  No check for length is made, so if you
        /// try to send a message that is too long, you'll be in trouble.
        /// </summary>
        public virtual void SendLine(byte[] baLineToSend, int nbytes)
        {
            if (BTSend)
            {
                consolePort.Write(baLineToSend, 0, nbytes);
            }
        }

        public static void CloseConsolePort()
        {
            consolePort.Close();
        }

        /// <summary>
        /// ISR called when COM2 data is received.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void consolePortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // At most 64 bytes are taken per event; anything more stays unread in the port.
            consolePortBytesToRead = ClampToReadBuffer(consolePort.BytesToRead);

            try
            {
                consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
            }
            catch
            {
                Debug.Print("Console Read Exception");
            }

            // A message begins with the STX character and ends with
            // the ETX character. Each complete message is sent off
            // to the queue; bytes outside a message are ignored.
            for (int i = 0; i < consolePortBytesToRead; i++)
            {
                // A byte that is not a start byte at index 0 is overwritten by the next one, so
                // bytes outside a frame are ignored.
                consolePortInBytes[consolePortInBytesIndex] = consolePortReadBytes[i];

                if (consolePortInBytesIndex == 0)
                {
                    // '@' also opens a frame, so "@@" commands are queued like '$' messages.
                    if (consolePortInBytes[0] == STX || consolePortInBytes[0] == (byte)'@')    //  Looking for BT message START ('@@' too)
                    {
                        consolePortInBytesIndex++;
                    }
                }

                else  // we are receiving a message
                {
                    if (consolePortInBytes[consolePortInBytesIndex] == ETX)
                    {
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // The length is the index of '\n', so the start byte is kept and the '\n'
                        // dropped. For example, "$GO\n" queues "$GO", length 3.
                        Enqueue(consolePortInBytes, consolePortInBytesIndex);

                        sbReceived.Clear();
                        // The whole 128-byte buffer is decoded, including the trailing zeros, for
                        // the debug print only.
                        sbReceived.Append(SafeEncoding.UTF8.GetChars(consolePortInBytes));
                        Debug.Print(sbReceived.ToString());

                        consolePortInBytesIndex = 0;
                        messageNum++;
                        Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                        Array.Clear(consolePortReadBytes, 0, consolePortReadBytes.Length);
                    }
                    else
                    {
                        consolePortInBytesIndex++;
                        // 128 bytes with no '\n' drop the partial frame, and framing restarts.
                        if (consolePortInBytesIndex >= consolePortInBytes.Length)
                        {
                            // No ETX within the buffer; drop the partial message
                            consolePortInBytesIndex = 0;
                            Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Caps a byte count at the 64-byte read buffer.
        /// </summary>
        private static int ClampToReadBuffer(int count)
        {
            return count > consolePortReadBytes.Length ? consolePortReadBytes.Length : count;
        }

        private void PrepQS()
        {
            qS.timeStamp = DateTime.Now;
            // Each record is stamped with Program.CurrentState at the moment it is queued.
            qS.state = Program.CurrentState;
            qS.qRecordType = StructQueue.QRecordType.BTConsole;
        }

        private void Enqueue(byte[] msg, int msglen)
        {
            // Add message to queue
            PrepQS();
            // msglen must not exceed the 2048-byte queue buffer. Framed messages stay under 128.
            Array.Copy(msg, qS.byteArray, msglen);
            EnqueueItem(qS);
        }

        /// <summary>
        /// This function runs a menu on the BT tty which allows us to manually set and view
        /// items needed for hardware test.
        /// </summary>
        public virtual void run_test_console()
        {
            consolePort.DataReceived -= this.consolePortDataReceived;   // Turn off reader ISR
            consolePort.DiscardInBuffer();                             // Clear buffer
            consolePort.DiscardOutBuffer();

            consolePortReadBytes[0] = 0;
            while (consolePortReadBytes[0] != '`')
            {
                SendLine(sbTestConsoleMenu);
                consolePort.Flush();
                Array.Clear(consolePortReadBytes, 0, consolePortReadBytes.Length);

                while ((consolePortBytesToRead = consolePort.BytesToRead) == 0)
                {
                    Thread.Sleep(50);
                }
                consolePortBytesToRead = ClampToReadBuffer(consolePortBytesToRead);

                try
                {
                    consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
                }
                catch
                {
                    Debug.Print("Console Read Exception");
                }
                Debug.Print(consolePortReadBytes[0].ToString());

                switch (consolePortReadBytes[0])
                {
                    case (byte)'s':  // Run PTH hardware test
                        PTH.PTH_TEST();
                        break;
                        
                    case (byte)'c':  // Run PTH hardware test continuously
                        // This loop never exits; the console is left only by reset.
                        while (true)
                        {
                        PTH.PTH_TEST();
                        }
                        
                    case (byte)'r':  // Retract syringes
                        break;

                    case (byte)'e':  // extend syringes
                        break;

                    case (byte)'t': // Run sediment trap menu
                        run_sediment_trap_console();
                        // Cleared so that a '`' which closed the inner menu does not also end this
                        // one.
                        consolePortReadBytes[0] = 0;
                        break;

                    default:
                        SendLine(sbUnknownInput);
                        break;
                }
            }

           // The handler comes back only when this menu exits.
           consolePort.DataReceived += this.consolePortDataReceived;   // Turn ISR back on  
        }

        /// <summary>
        /// Provides direct control of the sediment trap via its console. An operator
        /// view the prompt of other prompts etc.
        /// </summary>
        public virtual void run_sediment_trap_console()
        {
            consolePort.DataReceived -= this.consolePortDataReceived;   // Turn off reader ISR
            consolePort.DiscardInBuffer();                                // Clear buffer
            consolePort.DiscardOutBuffer();

            consolePortReadBytes[0] = 0;
            while (consolePortReadBytes[0] != '`')
            {
                SendLine(sbSedTrapConsoleMenu);
                consolePort.Flush();
                Array.Clear(consolePortReadBytes, 0, consolePortReadBytes.Length);

                while ((consolePortBytesToRead = consolePort.BytesToRead) == 0)
                {
                    Thread.Sleep(50);
                }
                consolePortBytesToRead = ClampToReadBuffer(consolePortBytesToRead);

                try
                {
                    consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
                }
                catch
                {
                    Debug.Print("Console Read Exception");
                }

                Debug.Print(consolePortReadBytes[0].ToString());

                switch (consolePortReadBytes[0])
                {
                    case (byte)'s':  // Run sediment trap sample
                        SedTrap.getPrompt();
                        Thread.Sleep(1000);
                        SedTrap.nextpos(60);
                        break;

                    case (byte)'p':  // Run passthru
                        Program.btConsole.passthru(1);
                        // Cleared so that the '`' ending passthru does not also end this menu.
                        consolePortReadBytes[0] = 0;
                        break;

                    case (byte)'w':  // Wakeup power to sediment trap
                        SedTrap.pwrOn();
                        break;

                    case (byte)'o':  // Turn off power to sediment trap
                        SedTrap.pwrOff();
                        break;

                    case (byte)'h':  // Home the sediment trap
                        SedTrap.home(60);
                        break;

                    case (byte)'a':  // Advance the sediment trap
                        SedTrap.advance(20);
                        break;

                    default:
                        SendLine(sbUnknownInput);
                        break;
                }
            }
        }

        /// <summary>
        /// Only device 1 does anything. Console bytes are forwarded to the trap over the I2C UART
        /// bridge, and the bridge is polled while the console is idle. The '`' that ends the loop
        /// is forwarded too. The handler is not reattached.
        /// </summary>
        public virtual void passthru(int device)
        {
            consolePort.DataReceived -= this.consolePortDataReceived;   // Turn off reader ISR
            consolePort.DiscardInBuffer();                              // Clear buffer
            consolePort.DiscardOutBuffer();
            consolePortReadBytes[0] = 0;

            if (device == 1)
            {
                while (consolePortReadBytes[0] != '`')
                {
                    consolePort.Flush();
                    Array.Clear(consolePortReadBytes, 0, consolePortReadBytes.Length);

                    while ((consolePortBytesToRead = consolePort.BytesToRead) == 0)
                    {
                        Thread.Sleep(50);
                        // The bus Config is set before every bridge call because other devices
                        // change it.
                        Program.g400I2C.Config = SedTrap.configSedTrap;
                        I2CUartBridge.get_i2c_buffer(Program.g400I2C);
                    }
                    consolePortBytesToRead = ClampToReadBuffer(consolePortBytesToRead);

                    try
                    {
                        consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
                        Program.g400I2C.Config = SedTrap.configSedTrap;
                        I2CUartBridge.i2cprint(Program.g400I2C, consolePortReadBytes, consolePortBytesToRead);
                    }
                    catch
                    {
                        Debug.Print("Console Read Exception");
                    }
                    Debug.Print(consolePortReadBytes[0].ToString());
                }
            }
        }

        /// <summary>
        /// Don't do anything. This method will later become the device driver for receiving files
        /// using Modem.
        /// </summary>
        public static void ReceiveFileWhole()
        {
        }

        /// <summary>
        /// Sends the file contents held in DataArray to a user PC using XModem-1K protocol.
        /// </summary>
        public virtual bool SendFileWhole()
        {
            int returnByteIndex = 0;
            bool retval = false;

            // Success requires the full array to be accepted and the transfer to end at EndOfFile.
            returnByteIndex = Modem.Send(DataArray);
            if (returnByteIndex == DataArray.Length && Modem.TerminationReason == XModem.TerminationReasonEnum.EndOfFile)
            {
                SendLine(baFUS, baFUS.Length);
                Enqueue(baFUS, baFUS.Length);
                retval = true;
            }
            else
            {
                SendLine(baFUF, baFUF.Length);
                Enqueue(baFUF, baFUF.Length);
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Sends a file to user PC using XModem-1K protocol, but because the whole file is too large for 
        /// the buffer we have available, we break the send operation up into pieces.
        /// </summary>
        public virtual void SendFilePieces()
        {
            int byteCounter = 0;                 // Keeps track of where we are in the send operation

            Modem.Send(null);        // Lets Modem executable know it will be another file send. No file transfer
                                     // takes place here, Modem knows.

            while (byteCounter < uploadFileLength)
            {
                int bytesLeft = uploadFileLength - byteCounter;     // Number of bytes left to send
                int bytesToSend = 0;              // Number to send this operation

                if (bytesLeft < maxFileSize)             // Send all remaining bytes if they fit in one piece
                {
                    bytesToSend = bytesLeft;             // how many remain to be sent
                }
                else
                    bytesToSend = maxFileSize;        // otherwise send a full piece
                
                // A new buffer of up to 512 KiB is allocated for each piece.
                byte[] byteArray = new byte[bytesToSend];

                // Seeking from the start each time keeps the offset independent of how far earlier
                // reads got.
                uploadFile.Seek(byteCounter, SeekOrigin.Begin);
                uploadFile.Read(byteArray, 0, bytesToSend);

                Modem.AddToOutboundPacket(byteArray);

                if (Modem.TerminationReason == XModem.TerminationReasonEnum.TransferStillActiveNotTerminated)
                {
                    // Piece accepted, move on to the next one
                    byteCounter += bytesToSend;
                }
                else
                {
                    // Something is wrong, send failed so quit!
                    Debug.Print("PIECEMEAL FILE SEND FAILED!");
                    // A failed piece returns without EndFile, and no result line is sent to the
                    // console.
                    return;
                }
            }

            Modem.EndFile();

            if (Modem.TerminationReason == XModem.TerminationReasonEnum.EndOfFile)
                Debug.Print("PIECEMEAL FILE SEND SUCCESSFUL!");
            else
                Debug.Print("PIECEMEAL FILE SEND FAILED!");

        }
    }

    /// <summary>
    /// The console's serial port and its default data handler, which can be released
    /// while the port is read directly (factory mode) and attached again.
    /// </summary>
    public class ConsoleIOPort
    {
        private readonly SerialPort port;
        private readonly SerialDataReceivedEventHandler defaultDataHandler;

        public ConsoleIOPort(SerialPort port, SerialDataReceivedEventHandler defaultDataHandler)
        {
            this.port = port;
            this.defaultDataHandler = defaultDataHandler;
        }

        public SerialPort Port
        {
            get { return port; }
        }

        /// <summary>
        /// Pair each release with one attach. Attaching twice makes the handler run twice per
        /// event.
        /// </summary>
        public void ReleaseDefaultDataHandler()
        {
            port.DataReceived -= defaultDataHandler;
        }

        public void AttachDefaultDataHandler()
        {
            port.DataReceived += defaultDataHandler;
        }
    }
}
