/*
 * Controls a sensor wired to COM5 at 19200 baud and switched by output pin 77, and turns its
 * serial output into queue records. init powers the sensor, opens the port and attaches
 * FLBBDataReceived, then sends a stop string, a pkt command and an ave command one second apart.
 * FLBBDataReceived runs on the port's event thread. It gathers bytes into messageBytes until a
 * line feed and enqueues each line on Program.sQueue as an FLBB record. All state is static, so
 * every instance, including the FLBB1 singleton, shares one port, one buffer and one record.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Text;
using System.Runtime.CompilerServices;
using CPF;

namespace HWModules
{
    public class WetlabsFLBB2K
    {
        private static SerialPort FLBBPort = new SerialPort("COM5", 19200, Parity.None, 8, StopBits.One);
        private static OutputPort FLBB_PWR = new OutputPort((Cpu.Pin)77, false);
        private static StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// Reused for every record this class enqueues. init must give it its 2048-byte array
        /// before any data arrives, because both handler paths clear and fill byteArray.
        /// </summary>
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static byte[] txBytes = new byte[64];
        private static int bytesToRead;
        /// <summary>
        /// pktCmd and aveCmd hold only the command prefix; sendPktCmd and sendAveCmd append the
        /// count and a line ending when sending.
        /// </summary>
        private static StringBuilder pktCmd = new StringBuilder("$pkt ");
        private static StringBuilder aveCmd = new StringBuilder("$ave ");
        private const int flbbPkt = 1;
        private const int flbbAve = 20;
        private readonly static byte[] stopCmd = Encoding.UTF8.GetBytes("!!!!!!!!!!!!!!!");
        private readonly static byte[] runCmd = Encoding.UTF8.GetBytes("$run\r\n");
        private const string pktCmdHeader = "Sending FLBB pkt command";
        private const string aveCmdHeader = "Sending FLBB ave command";
        private const string stopCmdHeader = "Sending FLBB stop command";
        private const string runCmdHeader = "Sending FLBB run command";
        /// <summary>
        /// bytesRead receives each raw port read. messageBytes collects one line across reads, with
        /// messageIndex as its fill level, so a line split over several DataReceived events is
        /// rebuilt whole.
        /// </summary>
        private static byte[] bytesRead = new byte[2048];
        private static byte[] messageBytes = new byte[2048];
        private const int ehBufferSize = 2048;
        /// <summary>
        /// In ASCII, STX is the '/' byte that checkResponse also looks for, and ETX is the line
        /// feed that ends a line.
        /// </summary>
        private static byte STX = 47;
        private static byte ETX = 10;
        private static int messageIndex = 0, messageNum = 0;
        private readonly static byte[] errorHeader = Encoding.UTF8.GetBytes("Error: FLBB EH Message Overrun");
        /// <summary>
        /// Emptying both port buffers after power-up means bytes left from before are not parsed.
        /// Program.FLBB_PWR_STAT mirrors the pin state for other code.
        /// </summary>
        public static void FLBB_ON()
        {
             FLBB_PWR.Write(true);
             Program.FLBB_PWR_STAT = true;
             sbTemp.Clear();
             sbTemp.Append("Turned on FLBB");
             EngrLogger.writeToColumns(false, sbTemp);
             FLBBPort.DiscardInBuffer();
             FLBBPort.DiscardOutBuffer();
        }

        public static void FLBB_OFF()
        {
             FLBB_PWR.Write(false);
             Program.FLBB_PWR_STAT = false;
             sbTemp.Clear();
             sbTemp.Append("Turned OFF FLBB");
             EngrLogger.writeToColumns(false, sbTemp);
        }

        /// <summary>
        /// Instance entry points over the static FLBB_ON and FLBB_OFF, so the singleton can switch
        /// power.
        /// </summary>
        public void powerUp()
        {
             FLBB_ON();
        }

        public void powerDown()
        {
             FLBB_OFF();
        }

        // a line without the '/' of a sample's date answers a command: it goes to the engineering log
        public static void checkResponse(byte[] response)
        {
             if (Array.IndexOf(response, (byte)'/') < 0)
             {
                  sbTemp.Clear();
                  sbTemp.Append("FLBB reply: ");
                  // The text ends at the first zero byte. The handlers zero-clear their record
                  // arrays before copying a line in, so that byte marks the end of the line.
                  sbTemp.Append(SafeEncoding.UTF8.GetChars(response, 0, Array.IndexOf(response, (byte)0)));
                  EngrLogger.writeToColumns(false, sbTemp);
             }
        }

        /// <summary>
        /// Order matters here. qS.byteArray is allocated and the handler attached before any
        /// command is written, so replies are captured into a ready buffer. The one-second sleeps
        /// space out the three commands.
        /// </summary>
        public void init()
        {
             
            qS.byteArray = new byte[ehBufferSize];
             FLBB_ON();
             FLBBPort.ReadTimeout = 5000;
             FLBBPort.Open();
             FLBBPort.DiscardInBuffer();
             FLBBPort.DiscardOutBuffer();
             FLBBPort.DataReceived += new SerialDataReceivedEventHandler(FLBBDataReceived);
             sendStopCmd();
             Thread.Sleep(1000);
             sendPktCmd(flbbPkt);
             Thread.Sleep(1000);
             sendAveCmd(flbbAve);
        }

        private static void sendPktCmd(int numPkt)
        {
             // The text is built twice: first with a header for the engineering log, then as the
             // bare command for the port.
             sbTemp.Clear();
             sbTemp.Append(pktCmdHeader);
             sbTemp.Append(": ");
             sbTemp.Append(pktCmd);
             sbTemp.AppendLine(numPkt.ToString());
             EngrLogger.writeToColumns(false, sbTemp);
             sbTemp.Clear();
             sbTemp.Append(pktCmd);
             sbTemp.AppendLine(numPkt.ToString());
             Array.Clear(txBytes, 0, txBytes.Length);
             // Copies sbTemp.Length bytes, which matches the UTF-8 byte count for this ASCII text.
             // With flbbPkt = 1 the bytes sent are "$pkt 1" plus the line ending AppendLine adds.
             Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
             FLBBPort.Write(txBytes, 0, sbTemp.Length);
        }

        private static void sendAveCmd(int numAve)
        {
             sbTemp.Clear();
             sbTemp.Append(aveCmdHeader);
             sbTemp.Append(": ");
             sbTemp.Append(aveCmd);
             sbTemp.AppendLine(numAve.ToString());
             EngrLogger.writeToColumns(false, sbTemp);
             sbTemp.Clear();
             sbTemp.Append(aveCmd);
             sbTemp.AppendLine(numAve.ToString());
             Array.Clear(txBytes, 0, txBytes.Length);
             Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
             FLBBPort.Write(txBytes, 0, sbTemp.Length);
        }
        
        public static void sendStopCmd()
        {
             // The stop string is written exactly as stored, with no line ending.
             EngrLogger.writeToColumns(false, stopCmdHeader);
             FLBBPort.Write(stopCmd, 0, stopCmd.Length);
        }

        public static int sendRunCmd()
        {
             EngrLogger.writeToColumns(false, runCmdHeader);
             FLBBPort.Write(runCmd, 0, runCmd.Length);
             // Returns 1 unconditionally.
             return (1);
        }

        private static void FLBBDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            bytesToRead = FLBBPort.BytesToRead;
            // The 50-byte margin keeps the read and the partial line within the 2048-byte buffers.
            // For example, messageIndex 1900 plus 100 new bytes plus 50 is 2050, so that event
            // takes the overrun path.
            if(bytesToRead + messageIndex + 50 < ehBufferSize)
            {
                try
                {
                    FLBBPort.Read(bytesRead, 0, bytesToRead);
                }
                catch
                {
                    Debug.Print("FLBB Read Exception");
                    // Zeroing the count makes the loop copy nothing, and any partial line is kept
                    // for the next event.
                    bytesToRead = 0;
                }
                for (int b = 0; b < bytesToRead; b++)
                {
                    messageBytes[messageIndex] = bytesRead[b];
                    // The first byte is stored whether or not it is STX. An STX there only skips
                    // the terminator test.
                    if (messageIndex == 0)
                    {
                        if (messageBytes[0] == STX) { messageIndex++; continue; }
                    }
                    if (messageBytes[messageIndex] == ETX)
                    {
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CurrentState;
                        qS.errorCode = 1;  // no error
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // Copies messageIndex-1 bytes. This leaves out the line feed and also the
                        // byte just before it, such as a carriage return. An empty line gives a
                        // count of 0.
                        Array.Copy(messageBytes, qS.byteArray, Math.Max(messageIndex-1, 0));
                        qS.qRecordType = StructQueue.QRecordType.FLBB;
                        Program.sQueue.Enqueue(qS);
                        messageNum++;
                        // Resetting the index and clearing messageBytes starts the next line from
                        // a zeroed buffer.
                        messageIndex = 0;
                        Array.Clear(messageBytes, 0, messageBytes.Length);
                    }
                    else
                    {
                        messageIndex++;
                    }
                    
                }//end for
            }
            else
            {
                // The overrun record is the 30-byte errorHeader followed by the partial line. The
                // margin test keeps messageIndex at most 1997, so 30 + 1997 fits in 2048.
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(errorHeader, qS.byteArray, errorHeader.Length);
                Array.Copy(messageBytes, 0, qS.byteArray, errorHeader.Length, messageIndex);
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CurrentState;
                qS.errorCode = -1;  // error
                qS.qRecordType = StructQueue.QRecordType.FLBB;
                Program.sQueue.Enqueue(qS);
                // Discarding pending input drops the bytes that would not fit. The reset index
                // then starts a fresh line on the next event.
                FLBBPort.DiscardInBuffer();
                messageIndex = 0;
            }
        }
    }
}

namespace SensorModules
{
    public class FLBB1 : HWModules.WetlabsFLBB2K
    {
        static FLBB1 instance;
        /// <summary>
        /// Created lazily on the first Instance access. Because the base class keeps all its state
        /// static, this object only serves as the target for powerUp, powerDown and init.
        /// </summary>
        public static FLBB1 Instance
        {
            get
            {
                if (instance == null)
                    instance = new FLBB1();
                return instance;
            }
        }
    }
}
