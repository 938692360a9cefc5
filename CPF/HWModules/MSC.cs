/*
 * Talks to the MSC over a serial port: commands go out as CR LF lines, and the port's receive
 * handler splits incoming bytes into LF-ended lines and queues each on Program.sQueue, from which
 * the message queue hands them to checkResponse. checkResponse matches each line against the one
 * pending command and sets the shared flags gotResponse, responseLine and dataLinesReceived. Three
 * callers poll those flags: the blocking SequenceSimple, and the step-per-call sequencers
 * SequenceT1T2Samples and SequenceGetConfigs. Only one command is tracked at a time, so each
 * sendCmd replaces whatever command was pending before. StartT1T2Samples and
 * StartGetConfigsSequencer arm the sequencers, and ResetSequencers returns them to idle.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using CPF;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// What an MSC command sequence gave: every command answered, or one not answered
    /// </summary>
    public enum SendReturn { OK, Fail };

    /// <summary>
    /// MSC: the controller of the ISUS (NO3) and DURA (pH) sensors, on its own port and motherboard power channel.
    /// Commands are "$name[,arg]" lines; the MSC ends each answer with "$name[,arg],result".
    /// </summary>
    public class MSC
    {
        /// <summary>
        /// Opened in the constructor, so the first MSC1.Instance access opens it.
        /// </summary>
        private static SerialPort mscPort = new SerialPort("COM7", 115200, Parity.None, 8, StopBits.One);
        private const int mscPowerChannel = 5;
        /// <summary>
        /// Changed only by powerUp and powerDown, not read back from hardware; StartT1T2Samples
        /// ignores requests while it is false.
        /// </summary>
        public static bool MSC_PWR_STAT = false;
        private static StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// One queue record reused for every line and error that is enqueued; its buffer is cleared
        /// before each fill, so the zero tail marks where the line ends for checkResponse.
        /// </summary>
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private const int ehBufferSize = 2048;
        private static byte[] portBytes = new byte[ehBufferSize];
        /// <summary>
        /// Holds the line being built across receive events until its LF arrives.
        /// </summary>
        private static byte[] messageBytes = new byte[ehBufferSize];
        /// <summary>
        /// A command plus its CR LF must fit in these 64 bytes.
        /// </summary>
        private static byte[] txBytes = new byte[64];
        /// <summary>
        /// messageIndex survives between receive events, so a line split across two reads is
        /// joined.
        /// </summary>
        private static int messageIndex = 0, numPortBytes = 0;
        private static byte LF = 10, CR = 13;
        private readonly static byte[] errorHeader = Encoding.UTF8.GetBytes("Error: MSC EH Message Overrun");

        // record type of MSC lines in the message queue
        public const StructQueue.QRecordType mscRecordType = StructQueue.QRecordType.MSC;

        // command waiting for its answer, and the answer
        private static string pendingCmd = null;
        /// <summary>
        /// Set by checkResponse when a line starts with the pending command followed by a comma.
        /// </summary>
        private static bool gotResponse = false;
        private static string responseLine = null;
        /// <summary>
        /// Counts the non-answer lines received while a $cfg command is pending; the final answer
        /// must quote this count.
        /// </summary>
        private static int dataLinesReceived = 0;

        /// <summary>
        /// A command list for SequenceSimple.
        /// </summary>
        public readonly string[] InitMsc = { "$stop", "$baud,115200" };
        /// <summary>
        /// Applies to each attempt in SequenceSimple; with maxNumTries at 2, a command that gets no
        /// answer costs about 10 s before Fail.
        /// </summary>
        private readonly static TimeSpan replyTimeout = new TimeSpan(0, 0, 5);
        private const int maxNumTries = 2;

        #region sequencer states
        /// <summary>
        /// send: the next call sends the command; wait: calls poll gotResponse and the timeout;
        /// done: the next call clears pendingCmd (T1T2 only); idle: nothing to do.
        /// </summary>
        private enum Seq { idle, send, wait, done };

        private static readonly string[] configCmds = { "$cfg,isus", "$cfg,dura" };
        private static Seq cfgStep = Seq.idle;
        private static int cfgIndex = 0;
        /// <summary>
        /// Starts at 1 and is set to -1 on any failure, which stays for the rest of the run, so one
        /// bad configuration makes the final result -1.
        /// </summary>
        private static int cfgResult = 1;
        /// <summary>
        /// Used by checkResponse to label each configuration line as profile start or end.
        /// </summary>
        private static bool cfgProfileStart = false;
        private static TimeSpan cfgStartTime;
        private readonly static TimeSpan cfgTimeout = new TimeSpan(0, 0, 30);

        private static readonly string[] t1t2Cmds = { "$ph", "$no3" };
        private static Seq t1t2Step = Seq.idle;
        private static int t1t2Index = 0;
        private static bool t1t2Start = false;
        /// <summary>
        /// Incremented for each started pair and sent as the argument: the third pair sends "$ph,3"
        /// and then "$no3,3", and each answer must begin "$ph,3," or "$no3,3," to match.
        /// </summary>
        private static int t1t2SampleNum = 0;
        private static TimeSpan t1t2StartTime;
        /// <summary>
        /// Measured from the start of the whole pair, not from each command.
        /// </summary>
        public static TimeSpan t1t2Timeout = new TimeSpan(0, 2, 0);
        #endregion

        /// <summary>
        /// Discards stale port bytes before attaching the receive handler, so bytes already
        /// buffered are not parsed as lines.
        /// </summary>
        protected MSC()
        {
            qS.byteArray = new byte[ehBufferSize];
            mscPort.ReadTimeout = 5000;
            mscPort.Open();
            mscPort.DiscardInBuffer();
            mscPort.DiscardOutBuffer();
            mscPort.DataReceived += new SerialDataReceivedEventHandler(mscDataReceived);
        }

        #region Public Methods
        /// <summary>
        /// Switches on the channel and the flag only; it sends no commands.
        /// </summary>
        public void powerUp()
        {
            MotherBoard.Instance.EnableChannelPower(mscPowerChannel);
            MSC_PWR_STAT = true;
            sbTemp.Clear();
            sbTemp.Append("Turned on MSC");
            EngrLogger.writeToColumns(sbTemp);
        }

        public void powerDown()
        {
            MotherBoard.Instance.DisableChannelPower(mscPowerChannel);
            MSC_PWR_STAT = false;
            sbTemp.Clear();
            sbTemp.Append("Turned OFF MSC");
            EngrLogger.writeToColumns(sbTemp);
        }

        /// <summary>
        /// Sends each command of the sequence and waits for its answer (one retry).
        /// Returns Fail when the MSC does not answer a command.
        /// </summary>
        public SendReturn SequenceSimple(string[] sequence)
        {
            for (int c = 0; c < sequence.Length; c++)
            {
                // The try count restarts for each command, so every command gets up to two sends.
                int tryNum = 0;
                while (true)
                {
                    sendCmd(sequence[c]);
                    TimeSpan startTime = Utility.GetMachineTime();
                    // gotResponse is set only by checkResponse, which runs from the message queue,
                    // so this loop drains the queue itself every 100 ms while it waits.
                    while (!gotResponse && Utility.GetMachineTime() - startTime < replyTimeout)
                    {
                        Thread.Sleep(100);
                        MessageQueue.Instance.processQ();
                    }
                    if (gotResponse)
                        break;
                    tryNum++;
                    if (tryNum >= maxNumTries)
                    {
                        sbTemp.Clear();
                        sbTemp.Append("[ERROR] MSC did not answer ");
                        sbTemp.Append(sequence[c]);
                        EngrLogger.writeToColumns(sbTemp);
                        // With pendingCmd cleared, a late answer no longer matches and goes only
                        // to the engineering log.
                        pendingCmd = null;
                        return SendReturn.Fail;
                    }
                }
            }
            pendingCmd = null;
            return SendReturn.OK;
        }

        /// <summary>
        /// Takes the pH (T1) and NO3 (T2) samples started by the science logger's sample cycle;
        /// called every state machine cycle while parked, anchored or ascending.
        /// </summary>
        public void SequenceT1T2Samples()
        {
            // Consumes the request made by StartT1T2Samples; a request arriving while a pair is
            // still waiting abandons that pair and starts again at $ph.
            if (t1t2Start)
            {
                t1t2Start = false;
                t1t2Index = 0;
                t1t2SampleNum++;
                t1t2StartTime = Utility.GetMachineTime();
                t1t2Step = Seq.send;
            }
            switch (t1t2Step)
            {
                // The command goes out on the call after arming; its answer is checked from the
                // following call on.
                case Seq.send:
                    sendCmd(t1t2Cmds[t1t2Index] + "," + t1t2SampleNum.ToString());
                    t1t2Step = Seq.wait;
                    break;

                case Seq.wait:
                    if (gotResponse)
                    {
                        // Index 0 is $ph, so its answer marks the pH sample in; index 1 marks NO3.
                        if (t1t2Index == 0)
                            SciLogger.pHSampleIn = true;
                        else
                            SciLogger.NO3SampleIn = true;
                        t1t2Index++;
                        // After $no3 the step goes to done, and pendingCmd is cleared one call
                        // later.
                        t1t2Step = (t1t2Index < t1t2Cmds.Length) ? Seq.send : Seq.done;
                    }
                    else if (Utility.GetMachineTime() - t1t2StartTime > t1t2Timeout)
                    {
                        sbTemp.Clear();
                        sbTemp.Append("[ERROR] MSC pH and NO3 samples timed out waiting for ");
                        sbTemp.Append(pendingCmd);
                        EngrLogger.writeToColumns(sbTemp);
                        pendingCmd = null;
                        SciLogger.pHandNO3TimedOut = true;
                        t1t2Step = Seq.idle;
                    }
                    break;

                case Seq.done:
                    pendingCmd = null;
                    t1t2Step = Seq.idle;
                    break;
            }
        }

        /// <summary>
        /// SequenceGetConfigs does nothing until this has run; before that it just returns
        /// cfgResult.
        /// </summary>
        public void StartGetConfigsSequencer()
        {
            cfgIndex = 0;
            cfgResult = 1;
            cfgStep = Seq.send;
        }

        /// <summary>
        /// Collects the ISUS and DURA configurations into the science file, one step per call.
        /// Returns 0 while collecting, 1 once both are in, -1 when one timed out.
        /// </summary>
        /// <param name="profileStart">true at the start of a profile, false at its end (surface)</param>
        public int SequenceGetConfigs(bool profileStart)
        {
            // Trace: call 1 sends "$cfg,isus" and returns 0; calls in wait return 0 until the
            // answer or 30 s; the index then moves to 1 and 0 is returned; the next call sends
            // "$cfg,dura"; on its outcome the step goes idle and cfgResult is returned, and later
            // calls keep returning it.
            switch (cfgStep)
            {
                case Seq.send:
                    // profileStart is read only when a command is sent, so each configuration's
                    // label is fixed at that moment.
                    cfgProfileStart = profileStart;
                    sendCmd(configCmds[cfgIndex]);
                    cfgStartTime = Utility.GetMachineTime();
                    cfgStep = Seq.wait;
                    return 0;

                case Seq.wait:
                    if (!gotResponse)
                    {
                        if (Utility.GetMachineTime() - cfgStartTime < cfgTimeout)
                            return 0;
                        sbTemp.Clear();
                        sbTemp.Append("[ERROR] MSC configuration timed out: ");
                        sbTemp.Append(pendingCmd);
                        EngrLogger.writeToColumns(sbTemp);
                        cfgResult = -1;
                    }
                    else if (responseLine != (pendingCmd + "," + dataLinesReceived.ToString()))
                    {
                        sbTemp.Clear();
                        sbTemp.Append("[ERROR] MSC configuration incomplete: ");
                        sbTemp.Append(responseLine);
                        sbTemp.Append(" lines received ");
                        sbTemp.Append(dataLinesReceived);
                        EngrLogger.writeToColumns(sbTemp);
                        cfgResult = -1;
                    }
                    // A timeout or a mismatch still moves on to the next configuration instead of
                    // stopping.
                    pendingCmd = null;
                    cfgIndex++;
                    cfgStep = (cfgIndex < configCmds.Length) ? Seq.send : Seq.idle;
                    return (cfgStep == Seq.idle) ? cfgResult : 0;

                default:
                    return cfgResult;
            }
        }

        /// <summary>
        /// Does not reset gotResponse or either index; StartT1T2Samples and
        /// StartGetConfigsSequencer reset those when they arm.
        /// </summary>
        public void ResetSequencers()
        {
            t1t2Start = false;
            t1t2Step = Seq.idle;
            cfgStep = Seq.idle;
            cfgResult = 1;
            pendingCmd = null;
        }

        /// <summary>
        /// Called by the science logger when a sample cycle includes the MSC: SequenceT1T2Samples takes them
        /// and sets SciLogger.pHSampleIn, NO3SampleIn or pHandNO3TimedOut (read by SciLogger.isPHandNO3Done)
        /// </summary>
        public static void StartT1T2Samples()
        {
            // While the power flag is off the request is dropped and the SciLogger flags keep
            // their earlier values.
            if (!MSC_PWR_STAT)
                return;
            SciLogger.pHSampleIn = false;
            SciLogger.NO3SampleIn = false;
            SciLogger.pHandNO3TimedOut = false;
            t1t2Start = true;
        }

        /// <summary>
        /// Message queue handler for MSC lines (records of mscRecordType)
        /// </summary>
        public static void checkResponse(byte[] lineBytes)
        {
            // Queue records are zero-padded, so the line ends at the first zero byte; a buffer
            // with no zero is taken whole.
            int length = Array.IndexOf(lineBytes, (byte)0);
            if (length < 0)
                length = lineBytes.Length;
            string line = new string(Encoding.UTF8.GetChars(lineBytes, 0, length));
            string cmd = pendingCmd;
            sbTemp.Clear();
            // Three cases: an answer to the pending command; any other line while a $cfg command
            // is pending, counted as configuration data and sent to the science log; anything else
            // goes to the engineering log only.
            if (cmd != null && line.IndexOf(cmd + ",") == 0)
            {
                responseLine = line;
                gotResponse = true;
                // Only sample answers go to the science log; a configuration's final answer goes
                // to the engineering log alone.
                if (cmd.IndexOf("$ph") == 0 || cmd.IndexOf("$no3") == 0)
                {
                    sbTemp.Append(line);
                    SciLogger.writeToLog(sbTemp);
                }
                sbTemp.Clear();
                sbTemp.Append("MSC: ");
                sbTemp.Append(line);
                EngrLogger.writeToColumns(sbTemp);
            }
            else if (cmd != null && cmd.IndexOf("$cfg") == 0)
            {
                dataLinesReceived++;
                if (cfgProfileStart)
                    sbTemp.Append("Profile start ");
                else
                    sbTemp.Append("Profile end ");
                sbTemp.Append(line);
                SciLogger.writeToLog(sbTemp);
            }
            else
            {
                sbTemp.Append("MSC: ");
                sbTemp.Append(line);
                EngrLogger.writeToColumns(sbTemp);
            }
        }
        #endregion

        #region Private Methods
        private static void sendCmd(string cmd)
        {
            // Resets the answer state before writing, so an earlier command's answer arriving
            // later matches only if it begins with this command's text.
            pendingCmd = cmd;
            gotResponse = false;
            responseLine = null;
            dataLinesReceived = 0;
            sbTemp.Clear();
            sbTemp.Append("Sending MSC command: ");
            sbTemp.Append(cmd);
            EngrLogger.writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append(cmd);
            sbTemp.Append("\r\n");
            Array.Clear(txBytes, 0, txBytes.Length);
            // sbTemp.Length is used as the byte count, which equals the encoded length for ASCII
            // text such as these commands.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            mscPort.Write(txBytes, 0, sbTemp.Length);
        }

        /// <summary>
        /// Reads all waiting bytes per event. Example of the overflow test: with 1900 bytes of a
        /// line held and 120 waiting, 120 + 1900 + 50 = 2070 is not below 2048, so the bytes are
        /// discarded.
        /// </summary>
        private static void mscDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            numPortBytes = mscPort.BytesToRead;
            if (numPortBytes + messageIndex + 50 < ehBufferSize)
            {
                try
                {
                    mscPort.Read(portBytes, 0, numPortBytes);
                }
                catch
                {
                    Debug.Print("MSC Port Read Exception");
                }
                for (int b = 0; b < numPortBytes; b++)
                {
                    // CR is dropped so CR LF and LF endings give the same line; a lone LF with
                    // nothing held queues no empty line.
                    if (portBytes[b] == CR)
                        continue;
                    if (portBytes[b] != LF)
                    {
                        messageBytes[messageIndex] = portBytes[b];
                        messageIndex++;
                    }
                    else if (messageIndex > 0)
                    {
                        // Cleared first so the zero tail marks the line's end for checkResponse.
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        Array.Copy(messageBytes, qS.byteArray, messageIndex);
                        // Time and state are those at receipt, not when the queue is processed.
                        qS.timeStamp = DateTime.Now;
                        qS.state = SV.CurrentState;
                        qS.qRecordType = mscRecordType;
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
                // The partial line is dropped along with everything waiting in the port.
                messageIndex = 0;
                mscPort.DiscardInBuffer();
            }
        }
        #endregion
    }
}

namespace SensorModules
{
    /// <summary>
    /// The program's MSC slot
    /// </summary>
    public class MSC1 : HWModules.MSC
    {
        private static MSC1 instance;

        /// <summary>
        /// Creates the single MSC1 on first access, which opens the port and attaches the receive
        /// handler.
        /// </summary>
        public static MSC1 Instance
        {
            get
            {
                if (instance == null)
                    instance = new MSC1();
                return instance;
            }
        }

        private MSC1() { }
    }
}
