/*
 * Runs instrument sample cycles and writes their output to a science file; it also keeps a message
 * file and a queue of closed file names to upload. A cycle starts from startNewSampleCycle or the
 * timer: it marks sampling and triggers each selected instrument, with the optode and FLBB also
 * requiring power. Each instrument record then goes through logSciSample, which writes valid
 * records and sets a got flag. When CTD, FLBB and Optode are all in, it writes a closing timestamp
 * and a blank line. Separately, logSciCPData captures lines between a 'dah' marker and 'upload
 * complete' into the file and into a comma-joined buffer that trimSBDWTCPData keeps bounded.
 * Closing a file queues its name for DequeueFileName.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.Processor;
using GHI.IO.Storage;
using SWModules;
using HWModules;


namespace CPF
{
    public static class SciLogger
    {
        const string startMsg = "Start Sampling Instruments";
        const char token = '\t'; // tab character
        static FileStream sciFile;
        static DateTime timeNow;
        static StructQueue.qStruct qS = new StructQueue.qStruct();
        public static bool samplingInstruments = false;
        static StringBuilder timeStamp = new StringBuilder(256);
        static StringBuilder sbTemp = new StringBuilder(2000);
        static readonly byte[] CRLF = new byte[] { 13, 10 };
        static readonly byte[] flbbID = Encoding.UTF8.GetBytes("99/99/99");
        static bool gotCTD = false;
        static bool gotFLBB = false;
        static bool gotOptode = false;
        /// <summary>
        /// Lets logSciSample write the opening timestamp once, before the first record of a cycle.
        /// </summary>
        static bool firstSample = true;
        static bool gotDAH = false;
        static readonly byte[] dahByteArray = Encoding.UTF8.GetBytes("dah");
        static readonly byte[] uploadCompleteByteArray = Encoding.UTF8.GetBytes("upload complete");
        static StringBuilder sbdwtCPData = new StringBuilder(4200);
        static StringBuilder sbSBDWTMsg = new StringBuilder(1800);
        static byte[] tempByteArray = new byte[2048];
        /// <summary>
        /// Created with Infinite due time and period, so it does not fire until its timing is
        /// changed.
        /// </summary>
        public static Timer instrumentTimer = new Timer(new TimerCallback(instrumentTimerCallback), null, Timeout.Infinite, Timeout.Infinite);

        public static void init()
        {

            qS.byteArray = new byte[StructQueue.byteArrayWidth];
        }
        public static void openSciFile(StringBuilder fileName)
        {
            // sciFileName keeps the full name so closeLogFile can queue it for upload.
            sciFile = new FileStream(fileName.ToString() + ".sci", FileMode.OpenOrCreate, FileAccess.Write);
            sciFileName = fileName.ToString() + ".sci";
        }
        public static void closeSciFile()
        {
            sciFile.Close();
        }
        /// <summary>
        /// Clears the got flags and firstSample. It triggers the optode and FLBB only when each is
        /// both powered and selected; the CTD is requested by flag only outside Ascend and is not
        /// gated on power.
        /// </summary>
        public static void sampleInstruments(int stationNum)
        {
            EngrLogger.writeToColumns(false, startMsg);
            samplingInstruments = true;
            gotCTD = false;
            gotFLBB = false;
            gotOptode = false;
            firstSample = true;
            if (Program.OPT_PWR_STAT && isSelected(Instruments.Optode))
                Aandera4330Optode.doSample();
            if (Program.FLBB_PWR_STAT && isSelected(Instruments.FLBB))
                WetlabsFLBB2K.sendRunCmd();
            if (Program.CurrentState != CPFStates.Ascend && isSelected(Instruments.CTD))
            {
                SBE41CTD.sbe41SamplePTS = true;
            }
        }
        public static void logSciSample(StructQueue.QRecordType recordType, byte[] instrumentBytes)
        {
            if (firstSample)
            {
                logSciTimestamp();
                firstSample = false;
            }
            switch (recordType)
            {
                case StructQueue.QRecordType.SBE41:
                    // An SBE41 record is accepted when it holds at least two commas or is exactly
                    // 14 bytes long. It is written up to its first zero byte, so the array has to
                    // contain one.
                    if (numberOfCharsInByteArray(2, ',', instrumentBytes) || instrumentBytes.Length == 14)
                    {
                        sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, (byte)0)); // writes out all the chars including the <cr>
                        sbTemp.Clear();
                        sbTemp.Append(SafeEncoding.UTF8.GetChars(instrumentBytes));
                        gotCTD = true;
                    }
                    break;
                case StructQueue.QRecordType.FLBB:
                    if (Array.IndexOf(instrumentBytes, (byte)47) >= 0) // look for '/' as first seps in flbb ID:  '99/99/99'
                    {
                        // The first 18 bytes are skipped. With the zero at index 60, bytes 18–59
                        // (42 bytes) are written, then CRLF.
                        sciFile.Write(instrumentBytes, 18, Array.IndexOf(instrumentBytes, (byte)0) - 18);  // flbb strings start with 18 bytes of other stuff
                        sciFile.Write(CRLF, 0, CRLF.Length);
                        sbTemp.Clear();
                        sbTemp.Append(SafeEncoding.UTF8.GetChars(instrumentBytes));
                        gotFLBB = true;
                    }
                    break;
                case StructQueue.QRecordType.Optode:
                    // The test is > 0, not >= 0, so a record whose only comma is at index 0 is
                    // rejected.
                    if (Array.IndexOf( instrumentBytes, (byte)',') > 0) // look for the first ',' char in the message
                    {
                        sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, (byte)0));
                        sciFile.Write(CRLF, 0, CRLF.Length);
                        sbTemp.Clear();
                        sbTemp.Append(SafeEncoding.UTF8.GetChars(instrumentBytes));
                        gotOptode = true;
                    }
                    break;
            }

            // firstSample ends false here, so records arriving after completion but before the
            // next sampleInstruments call get no opening timestamp. Records from an instrument
            // that is already in still write a line each.
            if (gotCTD && gotFLBB && gotOptode)
            {
                samplingInstruments = false;
                gotCTD = false;
                gotFLBB = false;
                gotOptode = false;
                firstSample = false;
                logSciTimestamp();
                sciFile.Write(CRLF, 0, CRLF.Length);
            }
        }
        public static void logSciCPData(byte[] instrumentBytes)
        {
            // Capture runs in three steps. A line containing 'dah' starts it and is not written.
            // Following lines go to the file and to sbdwtCPData until a line containing 'upload
            // complete' ends capture, also unwritten. Lines seen outside capture are dropped.
            if (GHI.Utilities.Arrays.Contains(instrumentBytes, dahByteArray) >= 0)
            {
                gotDAH = true;
            }
            else if (gotDAH)
            {
                if (GHI.Utilities.Arrays.Contains(instrumentBytes, uploadCompleteByteArray) >= 0)
                {
                    gotDAH = false;
                }
                else
                {
                    sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, (byte)0)); // writes out all the chars including the <cr>
                    // Drops the two bytes before the zero (the CR LF). For 'abc\r\n' with the zero
                    // at index 5, 'abc' is appended, then ','.
                    sbdwtCPData.Append(SafeEncoding.UTF8.GetChars(instrumentBytes, 0, Array.IndexOf(instrumentBytes, (byte)0)-2)); // terminating chars of /r/n
                    sbdwtCPData.Append(','); // instead of <cr> or <lf>
                }
            }
        }
        /// <summary>
        /// Keeps only the newest 1600 chars; at 2000 chars the first 400 are removed. The result is
        /// sbTemp, which logSciSample also clears and refills, so the returned builder changes on
        /// the next valid record.
        /// </summary>
        public static StringBuilder trimSBDWTCPData()
        {
            // trims all data older than 1,600 chars
            if (sbdwtCPData.Length > 1600)
                sbdwtCPData.Remove(0, sbdwtCPData.Length - 1600);
            sbTemp.Clear();
            sbTemp.Append( ",..,");
            sbTemp.Append(sbdwtCPData);
            return sbTemp;
        }
        public static void clearSBDWTCPData()
        {
            sbdwtCPData.Clear();
        }
        static void logSciTimestamp()
        {
            timeNow = RealTimeClock.GetDateTime();
            timeStamp.Clear();
            timeStamp.Append(timeNow.ToString("dd-MMM-yyyy"));            
            timeStamp.Append(token);            
            timeStamp.Append(timeNow.ToString("HH:mm:ss"));
            timeStamp.Append("\r\n");
            // The character count is used as the byte count, which matches only while the text is
            // single-byte characters.
            sciFile.Write(Encoding.UTF8.GetBytes(timeStamp.ToString()), 0, timeStamp.Length);
        }
        /// <summary>
        /// Each search starts just past the previous hit. With n = 2 and '1,2,3' it finds commas at
        /// 1 and 3 and returns true; '1,2' stops at one and returns false.
        /// </summary>
        static bool numberOfCharsInByteArray(int n, char testChar, Byte[] byteArray)
        {
            int count = 0;
            int index = -1;
            for (int i = 0; i < n; i++)
            {
                index = Array.IndexOf(byteArray, (byte)testChar, index + 1);
                if (index < 0)
                {
                    break;
                }
                count++;
            }
            if (count >= n)
                return true;
            else
                return false;
        }
        static void instrumentTimerCallback(Object o)
        {
            SciLogger.sampleInstruments(SV.PressureTableNum);
        }

        #region Program interface
        // instruments a sample cycle asks for
        [Flags]
        public enum Instruments
        {
            CTD = 1,
            FLBB = 2,
            Optode = 4,
            OCR = 8,
            MSC = 16,
            ParkSample = CTD | FLBB | Optode,
            ALL = CTD | FLBB | Optode | OCR | MSC
        }

        // name of the current state
        public static StringBuilder CurrentState { get; set; }

        /// <summary>
        /// Starts as ALL, so before any startNewSampleCycle every instrument counts as selected.
        /// </summary>
        public static Instruments sampleCycleInstruments = Instruments.ALL;

        // set by the MSC when its pH and NO3 samples are in, or when they timed out
        public static bool pHSampleIn = false;
        public static bool NO3SampleIn = false;
        public static bool pHandNO3TimedOut = false;

        // the time stamp the MSC names its data file with
        public static DateTime mscDataFileTimeStamp;
        public static bool mscDataFileAtSurface = false;

        static FileStream msgFile;
        static string sciFileName;
        static string msgFileName;
        static StringBuilder msgHeader = new StringBuilder(2000);
        static StringBuilder msgFooter = new StringBuilder(2000);
        static StringBuilder sbLine = new StringBuilder(256);
        static Queue fileNameQueue = new Queue();

        public static bool isSelected(Instruments instrument)
        {
            // True if any bit is shared, so a combined value such as ParkSample passes when any
            // one of its instruments is selected.
            return (sampleCycleInstruments & instrument) != 0;
        }

        /// <summary>
        /// Starts a sample cycle of the instruments named
        /// </summary>
        public static void startNewSampleCycle(Instruments instruments)
        {
            sampleCycleInstruments = instruments;
            // sampleInstruments clears the got flags; they are then set for instruments not
            // selected, so only the selected ones complete the cycle. With Instruments.CTD alone,
            // gotFLBB and gotOptode start true, and one valid SBE41 record ends the cycle. OCR and
            // MSC have no got flags and do not hold the cycle open.
            sampleInstruments(SV.PressureTableNum);
            // instruments not asked for count as done
            gotCTD = !isSelected(Instruments.CTD);
            gotFLBB = !isSelected(Instruments.FLBB);
            gotOptode = !isSelected(Instruments.Optode);
            if (isSelected(Instruments.OCR))
                SatlanticOCR504.sample();
            if (isSelected(Instruments.MSC))
                MSC.StartT1T2Samples();
        }

        public static void endSampleCycle()
        {
            samplingInstruments = false;
            gotCTD = false;
            gotFLBB = false;
            gotOptode = false;
            pHSampleIn = false;
            NO3SampleIn = false;
            pHandNO3TimedOut = false;
        }

        /// <summary>
        /// 0 while the MSC's pH and NO3 samples are awaited, above 0 when both are in, below 0 when they timed out
        /// </summary>
        public static int isPHandNO3Done()
        {
            // Checked before the timeout flag, so both samples in returns 1 even if the timeout
            // flag is also set.
            if (pHSampleIn && NO3SampleIn)
                return 1;
            if (pHandNO3TimedOut)
                return -1;
            return 0;
        }

        /// <summary>
        /// Opens the message file next to the engineering and science files EngrLogger opened
        /// </summary>
        public static void openNewFiles()
        {
            // Any previous message file is closed and queued first. With no engineering file open,
            // msgFile stays null, and header, footer and close calls skip it.
            closeMsgFile();
            if (!EngrLogger.engFileOpen)
                return;
            msgFileName = EngrLogger.fileName.ToString() + ".msg";
            msgFile = new FileStream(msgFileName, FileMode.OpenOrCreate, FileAccess.Write);
        }

        public static void closeFiles()
        {
            closeMsgFile();
            closeLogFile();
        }

        // closes the science file and queues it for upload
        public static void closeLogFile()
        {
            if (sciFile == null)
                return;
            closeSciFile();
            // Nulling makes repeat calls do nothing and stops writeToLog from writing.
            sciFile = null;
            enqueueFileName(sciFileName);
        }

        // writes the message header and footer, closes the message file and queues it for upload
        public static void closeMsgFile()
        {
            if (msgFile == null)
                return;
            // Any header still pending is written before the footer, so the footer always comes
            // last in the file.
            writeMsgHeader();
            writeToFile(msgFile, msgFooter);
            msgFooter.Clear();
            msgFile.Close();
            msgFile = null;
            enqueueFileName(msgFileName);
        }

        public static void writeToLog(StringBuilder line)
        {
            if (sciFile == null)
                return;
            string text = line.ToString();      // line may be sbLine itself (updateLatLon)
            sbLine.Clear();
            sbLine.Append(text);
            sbLine.Append("\r\n");
            writeToFile(sciFile, sbLine);
        }

        public static void appendToMsgHeader(StringBuilder line)
        {
            msgHeader.Append(line);
            msgHeader.Append("\r\n");
        }

        public static void appendToMsgFooter(StringBuilder line)
        {
            msgFooter.Append(line);
            msgFooter.Append("\r\n");
        }

        // writes the header gathered so far to the message file
        public static void writeMsgHeader()
        {
            if (msgFile == null)
                return;
            writeToFile(msgFile, msgHeader);
            msgHeader.Clear();
        }

        public static void appendMscDataFileTimeStamp(DateTime timeStamp, bool atSurface)
        {
            mscDataFileTimeStamp = timeStamp;
            mscDataFileAtSurface = atSurface;
            // Records whether the stamp is for the surface or the profile, and adds one
            // tab-separated line to the footer.
            sbLine.Clear();
            sbLine.Append(atSurface ? "MSC surface data file time stamp" : "MSC profile data file time stamp");
            sbLine.Append(token);
            sbLine.Append(timeStamp.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
            appendToMsgFooter(sbLine);
        }

        public static void updateLatLon(gpsUBlox.Position position)
        {
            sbLine.Clear();
            sbLine.Append("Lat,");
            sbLine.Append(position.latSB);
            sbLine.Append(",Lon,");
            sbLine.Append(position.lonSB);
            sbLine.Append(",GPS TOF,");
            sbLine.Append(position.gpsTimeOfFix);
            appendToMsgFooter(sbLine);
            // The footer already holds its own copy of the line; writeToLog copies it again before
            // reusing sbLine.
            writeToLog(sbLine);
        }

        // next closed science or message file to upload; InvalidOperationException when there is none
        public static StructQueue.qStruct DequeueFileName
        {
            get { return (StructQueue.qStruct)fileNameQueue.Dequeue(); }
        }

        static void enqueueFileName(string name)
        {
            // Stamped with local time and SV's state; the file name is stored as UTF-8 bytes for
            // whoever dequeues it.
            StructQueue.qStruct fileNameRecord = new StructQueue.qStruct();
            fileNameRecord.qRecordType = StructQueue.QRecordType.InstrumentHandler;
            fileNameRecord.timeStamp = DateTime.Now;
            fileNameRecord.state = SV.CurrentState;
            fileNameRecord.byteArray = Encoding.UTF8.GetBytes(name);
            fileNameQueue.Enqueue(fileNameRecord);
        }

        static void writeToFile(FileStream file, StringBuilder text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            file.Write(bytes, 0, bytes.Length);
            // Flushed after every write, so written text reaches storage even if the file is never
            // closed.
            file.Flush();
        }
        #endregion
    }
}
