using System;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT;
using CPF;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// Satlantic OCR-504 radiometer on its own port and motherboard power channel, polled:
    /// "$sample,n" is answered by "$sample,n,ch1,ch2,ch3,ch4".
    /// </summary>
    public class SatlanticOCR504
    {
        private static SerialPort ocrPort = new SerialPort("COM8", 9600, Parity.None, 8, StopBits.One);
        private const int ocrPowerChannel = 8;
        public static bool OCR_PWR_STAT = false;
        private static StringBuilder sbTemp = new StringBuilder(256);
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private const int ehBufferSize = 2048;
        private static byte[] portBytes = new byte[ehBufferSize];
        private static byte[] messageBytes = new byte[ehBufferSize];
        private static byte[] txBytes = new byte[64];
        private static int messageIndex = 0, numPortBytes = 0;
        private static byte LF = 10, CR = 13;
        private static int sampleNum = 0;
        private const string pollCmd = "$poll";
        private const string sampleCmd = "$sample,";
        private readonly static byte[] errorHeader = Encoding.UTF8.GetBytes("Error: OCR504 EH Message Overrun");

        // record type of OCR-504 lines in the message queue
        public const StructQueue.QRecordType ocrRecordType = StructQueue.QRecordType.OCR504;

        /// <summary>
        /// Protected so that instances come only through a subclass such as Radiometer1.
        /// </summary>
        protected SatlanticOCR504()
        {
        }

        #region Public Methods
        public void init()
        {
            // The queue record buffer must exist before the data handler is attached.
            qS.byteArray = new byte[ehBufferSize];
            powerUp();
            ocrPort.ReadTimeout = 5000;
            ocrPort.Open();
            ocrPort.DiscardInBuffer();
            ocrPort.DiscardOutBuffer();
            ocrPort.DataReceived += new SerialDataReceivedEventHandler(ocrDataReceived);
            sendCmd(pollCmd);
        }

        public void powerUp()
        {
            MotherBoard.Instance.EnableChannelPower(ocrPowerChannel);
            OCR_PWR_STAT = true;
            sbTemp.Clear();
            sbTemp.Append("Turned on OCR504");
            EngrLogger.writeToColumns(sbTemp);
        }

        public void powerDown()
        {
            MotherBoard.Instance.DisableChannelPower(ocrPowerChannel);
            OCR_PWR_STAT = false;
            sbTemp.Clear();
            sbTemp.Append("Turned OFF OCR504");
            EngrLogger.writeToColumns(sbTemp);
        }

        /// <summary>
        /// Called by the science logger when a sample cycle names the OCR: asks for one sample
        /// </summary>
        public static void sample()
        {
            // While powered off no request is sent and sampleNum does not advance.
            if (!OCR_PWR_STAT)
                return;
            sampleNum++;
            sendCmd(sampleCmd + sampleNum.ToString());
        }

        /// <summary>
        /// Message queue handler for OCR-504 lines (records of ocrRecordType): the sample asked for goes to the science log
        /// </summary>
        public static void logSample(byte[] lineBytes)
        {
            // The line ends at the first zero byte, or fills the whole array when none is present.
            int length = Array.IndexOf(lineBytes, (byte)0);
            if (length < 0)
                length = lineBytes.Length;
            string line = new string(Encoding.UTF8.GetChars(lineBytes, 0, length));
            sbTemp.Clear();
            // Only the reply to the latest request is logged: with sampleNum 7 the line must start
            // with "$sample,7,", and older or unrequested lines go to the engineering log.
            if (line.IndexOf(sampleCmd + sampleNum.ToString() + ",") == 0)
            {
                sbTemp.Append("OCR504\t");
                // Strips "$sample," so the science log gets "7,ch1,ch2,ch3,ch4".
                sbTemp.Append(line.Substring(sampleCmd.Length));
                SciLogger.writeToLog(sbTemp);
            }
            else
            {
                sbTemp.Append("OCR504: ");
                sbTemp.Append(line);
                EngrLogger.writeToColumns(sbTemp);
            }
        }
        #endregion

        #region Private Methods
        private static void sendCmd(string cmd)
        {
            sbTemp.Clear();
            sbTemp.Append("Sending OCR504 command: ");
            sbTemp.Append(cmd);
            EngrLogger.writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append(cmd);
            sbTemp.Append("\r\n");
            Array.Clear(txBytes, 0, txBytes.Length);
            // The copy length is the character count, which equals the UTF-8 byte count only for
            // single-byte characters.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            ocrPort.Write(txBytes, 0, sbTemp.Length);
        }

        private static void ocrDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            numPortBytes = ocrPort.BytesToRead;
            // Keeps 50 bytes of headroom: with messageIndex 1990 and 10 bytes waiting, 2050 is not
            // below 2048, so the partial line and waiting bytes are dropped instead.
            if (numPortBytes + messageIndex + 50 < ehBufferSize)
            {
                try
                {
                    ocrPort.Read(portBytes, 0, numPortBytes);
                }
                catch
                {
                    Debug.Print("OCR504 Port Read Exception");
                }
                for (int b = 0; b < numPortBytes; b++)
                {
                    // CR is discarded and LF ends a line, so "\r\n" and a bare "\n" both end a
                    // line.
                    if (portBytes[b] == CR)
                        continue;
                    if (portBytes[b] != LF)
                    {
                        messageBytes[messageIndex] = portBytes[b];
                        messageIndex++;
                    }
                    else if (messageIndex > 0)
                    {
                        // Zero-filling leaves a zero byte right after the line, which logSample
                        // uses to find its length.
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        Array.Copy(messageBytes, qS.byteArray, messageIndex);
                        qS.timeStamp = DateTime.Now;
                        qS.state = SV.CurrentState;
                        qS.qRecordType = ocrRecordType;
                        Program.sQueue.Enqueue(qS);
                        messageIndex = 0;
                    }
                }
            }
            else
            {
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(errorHeader, qS.byteArray, errorHeader.Length);
                qS.timeStamp = DateTime.Now;
                qS.state = SV.CurrentState;
                qS.qRecordType = StructQueue.QRecordType.Error;
                Program.sQueue.Enqueue(qS);
                messageIndex = 0;
                ocrPort.DiscardInBuffer();
            }
        }
        #endregion
    }
}

namespace SensorModules
{
    /// <summary>
    /// The program's radiometer slot
    /// </summary>
    public class Radiometer1 : HWModules.SatlanticOCR504
    {
        private static Radiometer1 instance;

        public static Radiometer1 Instance
        {
            get
            {
                // Created on first use; every caller then shares the one instance.
                if (instance == null)
                    instance = new Radiometer1();
                return instance;
            }
        }

        private Radiometer1() { }
    }
}
