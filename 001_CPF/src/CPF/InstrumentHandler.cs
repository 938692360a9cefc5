using System;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.Processor;
using GHI.IO.Storage;


namespace CPF
{
    public static class InstrumentHandler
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
        static bool firstSample = true;
        static bool gotDAH = false;
        static readonly byte[] dahByteArray = Encoding.UTF8.GetBytes("dah");
        static readonly byte[] uploadCompleteByteArray = Encoding.UTF8.GetBytes("upload complete");
        static StringBuilder sbdwtCPData = new StringBuilder(4200);
        static StringBuilder sbSBDWTMsg = new StringBuilder(1800);
        static byte[] tempByteArray = new byte[2048];
        public static Timer instrumentTimer = new Timer(new TimerCallback(instrumentTimerCallback), null, Timeout.Infinite, Timeout.Infinite);

        public static void init()
        {

            qS.byteArray = new byte[2048];
        }
        public static void openSciFile(StringBuilder fileName)
        {
            sciFile = new FileStream(fileName.ToString() + ".sci", FileMode.OpenOrCreate, FileAccess.Write);
        }
        public static void closeSciFile()
        {
            sciFile.Close();
        }
        public static void sampleInstruments(int stationNum)
        {
            EngrLogger.writeToColumns(false, startMsg);
            samplingInstruments = true;
            gotCTD = false;
            gotFLBB = false;
            gotOptode = false;
            firstSample = true;
            if (Program.OPT_PWR_STAT)
                Optode.doSample();
            if (Program.FLBB_PWR_STAT)
                FLBB.sendRunCmd();
            if (Program.CurrentState != CPFStates.ascend)
            {
                SBE41.sbe41SamplePTS = true;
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
                    if (numberOfCharsInByteArray(2, ',', instrumentBytes) || instrumentBytes.Length == 14)
                    {
                        sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, 0) + 1); // writes out all the chars including the <cr>
                        sbTemp.Clear();
                        sbTemp.Append(SafeEncoding.UTF8.GetChars(instrumentBytes));
                        gotCTD = true;
                    }
                    break;
                case StructQueue.QRecordType.FLBB:
                    if (Array.IndexOf(instrumentBytes, (byte)47) >= 0) // look for '/' as first seps in flbb ID:  '99/99/99'
                    {
                        sciFile.Write(instrumentBytes, 18, Array.IndexOf(instrumentBytes, 0) - 18);  // flbb strings start with 18 bytes of other stuff
                        sciFile.Write(CRLF, 0, CRLF.Length);
                        sbTemp.Clear();
                        sbTemp.Append(SafeEncoding.UTF8.GetChars(instrumentBytes));
                        gotFLBB = true;
                    }
                    break;
                case StructQueue.QRecordType.Optode:
                    if (Array.IndexOf( instrumentBytes, (byte)',') > 0) // look for the first ',' char in the message
                    {
                        sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, 0));
                        sciFile.Write(CRLF, 0, CRLF.Length);
                        sbTemp.Clear();
                        sbTemp.Append(SafeEncoding.UTF8.GetChars(instrumentBytes));
                        gotOptode = true;
                    }
                    break;
            }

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
                    sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, 0) + 1); // writes out all the chars including the <cr>
                    sbdwtCPData.Append(SafeEncoding.UTF8.GetChars(instrumentBytes, 0, Array.IndexOf(instrumentBytes, 0)-2)); // terminating chars of /r/n
                    sbdwtCPData.Append(','); // instead of <cr> or <lf>
                }
            }
        }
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
            sciFile.Write(Encoding.UTF8.GetBytes(timeStamp.ToString()), 0, timeStamp.Length);
        }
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
            InstrumentHandler.sampleInstruments(SV.PressureTableNum);
        }
    }
}
