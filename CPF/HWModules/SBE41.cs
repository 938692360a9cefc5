////////////////////////////////////////////////////////////////////////////////
//                           SBE 41 CTD Class
////////////////////////////////////////////////////////////////////////////////
// Filename:    SBE41.cs
//
// Interface functions:
//
//  init() initializes SBE41 I/O ports, pressure cutoff, outputpts=y,
//      tswait=2 and the bin-averaging parameters.
//
////////////////////////////////////////////////////////////////////////////////
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using static CPF.StructQueue;
using CPF;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// Talks to the CTD over a serial port and filters its pressure. Nearly all state is static, so
    /// every instance, including the CTD1 singleton, shares one port, one timer, one receive buffer
    /// and one filter history. Instance methods are reached through Instance.
    /// </summary>
    public class SBE41CTD
    {
        /// <summary>
        /// One output record of LPFPressure. Pressure is the raw sample and LPFPressure is the
        /// 11-tap filter output. LPFVelocity comes from the 9-tap filter, diffVelocity and
        /// diff2Velocity are plain differences, and slope is the regression result. RawPressure and
        /// Diff2Velocity are read-only aliases of two of these fields.
        /// </summary>
        public struct LPFResults
        {
            public double Pressure;
            public double LPFPressure;
            public double LPFVelocity;
            public double diffVelocity;
            public double diff2Velocity;
            public double slope;
            public double RawPressure { get { return Pressure; } }
            public double Diff2Velocity { get { return diff2Velocity; } }
        }

        //*****************************************************
        // THESE NEED TO BE SET BEFORE START EXECUTION.
        //*****************************************************

        static SerialPort SBE41Port = new SerialPort("COM1", 9600, Parity.None, 8, StopBits.One);
        // These NEED to be properly configured for normal operation...

        //***************END*****************************************

        static Timer SBE41Timer = null;

        /// <summary>
        /// This is only a request. The command-mode timer callback reads it at the end of a cycle
        /// (state 2, or right after a pts send), so the timer can tick once or twice more before it
        /// stops.
        /// </summary>
        public static bool stopSBE41Timer = false;
        /// <summary>
        /// Starts true because no timer exists until startSBE41CommandModeTimer creates one. It
        /// turns false again whenever the timer is started or rescheduled.
        /// </summary>
        public static bool SBE41TimerStopped = true;

        //These are used for input/output waiting and enable and disable
        static OutputPort DR = new OutputPort((Cpu.Pin)28, false);
        /// <summary>
        /// Mode and DR are always driven as a pair. setCommandMode sets Mode low and then DR high.
        /// exitCommandMode sets DR low and then Mode high. Mode starts high.
        /// </summary>
        static OutputPort Mode = new OutputPort((Cpu.Pin)93, true); // set high on powerup 
        /// <summary>
        /// Only SBE41TimerCallback uses this. It is created in step 0, while the serial port is
        /// closed, and disposed in step 4 before the port reopens.
        /// </summary>
        static OutputPort serialTX;

        static byte[] pressureBytes = new byte[16];
        static byte[] header = Encoding.UTF8.GetBytes("CTD ");

        // put together outbound serial message
        static byte[] message = new byte[256];
        static byte space = (byte)' ';
        /// <summary>
        /// LF is the only byte portDataReceivedHandler splits incoming data on. Each record it
        /// enqueues ends at and includes this byte.
        /// </summary>
        static byte LF = 10;
        static byte STX = LF;
        static byte token = space;

        /// <summary>
        /// Counts complete LF-terminated lines enqueued by portDataReceivedHandler. Overflow
        /// records are not counted.
        /// </summary>
        static int messageNum = 0;
        /// <summary>
        /// Holds the step index for both timer callbacks. SBE41CommandModeTimerCallback cycles it
        /// through 0 to 2, and SBE41TimerCallback cycles it through 0 to 4.
        /// </summary>
        static int timerState = 0;

        /// <summary>
        /// A scratch builder shared by many methods to avoid allocation. Its contents are only
        /// valid until the next method clears it.
        /// </summary>
        static StringBuilder sbTemp = new StringBuilder(512);
        /// <summary>
        /// The main thread's reusable queue record, filled by parse, parsePOnly and waitForResponse
        /// when they report errors. Its byteArray is allocated in init, so those methods need init
        /// to have run first.
        /// </summary>
        static qStruct qS;
        static qStruct ehQS;  // the serial event thread's own record

        //*********** Start Profile Commands ****************************

        static readonly StringBuilder startProfileCommand = new StringBuilder("startprofile5\r");
        /// <summary>
        /// Sized from the command text's length and filled with its bytes in init. startProfile
        /// sends this array as it stands, so it holds the command only after init.
        /// </summary>
        static byte[] startProfileCommandBytes = new byte[startProfileCommand.Length];

        //auto avg is on by default... also need -- autobinavg ({y}/n) -- for auto start profile
        static byte[] dontAutoBinAvg = Encoding.UTF8.GetBytes("autobinavg=n\r");
        static byte[] doAutoBinAvg = Encoding.UTF8.GetBytes("autobinavg=y\r");

        // bin setup commands
        static byte[] topBinInterval = Encoding.UTF8.GetBytes("top_bin_interval=2\r"); // seconds
        static byte[] topBinSize = Encoding.UTF8.GetBytes("top_bin_size=2\r");  // meters
        static byte[] topBinMax = Encoding.UTF8.GetBytes("top_bin_max=10\r");   // dbar
        static byte[] middleBinInterval = Encoding.UTF8.GetBytes("middle_bin_interval=2\r");
        static byte[] middleBinSize = Encoding.UTF8.GetBytes("middle_bin_size=2\r");
        static byte[] middleBinMax = Encoding.UTF8.GetBytes("middle_bin_max=20\r");
        static byte[] bottomBinInterval = Encoding.UTF8.GetBytes("bottom_bin_interval=2\r");
        static byte[] bottomBinSize = Encoding.UTF8.GetBytes("bottom_bin_size=2\r");
        /// <summary>
        /// These and the bin arrays above are written by setBinParameters, one command every 500
        /// ms, in the order that method lists them.
        /// </summary>
        static byte[] dontIncludeTransitionBin = Encoding.UTF8.GetBytes("includetransitionbin=n\r");
        static byte[] doIncludeNumScansPerBin = Encoding.UTF8.GetBytes("includenbin=y\r");


        static byte[] fpCommand = { 102, 112, 13 }; // "fp\r";
        static byte[] dsCommand = { 100, 115, 13 }; // "ds\r";
        static byte[] dcCommand = { 100, 99, 13 }; // "dc\r";
        static byte[] qsCommand = { 113, 115, 13 }; // "qs\r";
        static byte[] qsrCommand = { 113, 115, 114, 13 }; // "qsr\r";

        /// <summary>
        /// setPressureCutoff appends the configured cutoff and a carriage return to this same
        /// builder in place, then sends the whole contents.
        /// </summary>
        static StringBuilder pcutoff = new StringBuilder("pcutoff=");
        static StringBuilder qs = new StringBuilder("qs");
        static byte[] outputptsYes = Encoding.UTF8.GetBytes("outputpts=y\r");
        static byte[] tsWait = Encoding.UTF8.GetBytes("tswait=2\r");
        static StringBuilder outputptsNo = new StringBuilder("outputpts=n\r");
        static byte[] stopProfileCommand = Encoding.UTF8.GetBytes("stopprofile\r");
        static byte[] ddCommand = { 100, 100, 13 }; // "dd\r";
        static byte[] daCommand = Encoding.UTF8.GetBytes("da\r");
        static byte[] dahCommand = Encoding.UTF8.GetBytes("dah\r");
        static byte[] binaverageCommand = Encoding.UTF8.GetBytes("binaverage\r");
        static byte[] ptsCommand = { 112, 116, 115, 13 }; // "pts\r";
        /// <summary>
        /// sendCRLF writes these two bytes. When called through waitForResponse with commands.crlf,
        /// the reply it waits for is the text in crlfResponse.
        /// </summary>
        static byte[] crlfCommand = { 10, 13 }; // "\n\r";

        /// <summary>
        /// Set by other code to ask for one pts sample. At the end of a timer cycle the callback
        /// moves the request into onePTSSample and clears this flag, so a request made mid-cycle is
        /// served on the following tick.
        /// </summary>
        public static bool sbe41SamplePTS = false;
        static bool onePTSSample = false;

        /// <summary>
        /// This caps both a single serial read and a single assembled line. A line that reaches
        /// bufferLength - 2 bytes without an LF is flushed as an error record.
        /// </summary>
        private static int bufferLength = 512;
        static byte ETX = LF;
        static byte[] bytesRead = new byte[bufferLength];
        static byte[] messageBytes = new byte[bufferLength];
        static int bytesToRead;
        /// <summary>
        /// Persists across DataReceived events. A line whose bytes arrive in two reads is joined in
        /// messageBytes before it is enqueued.
        /// </summary>
        static int messageIndex = 0;

        static StringBuilder sbInArray = new StringBuilder(64);
        /// <summary>
        /// Scratch text for parse and parsePOnly. It holds the whole received array decoded to
        /// characters, including the trailing zero bytes.
        /// </summary>
        static StringBuilder inSB = new StringBuilder(4096);

        /// <summary>
        /// This text is copied into qS.byteArray whenever parse or parsePOnly catches an exception.
        /// </summary>
        static StringBuilder sbParsePOnlyErrorMsg = new StringBuilder("Error in SBE41 message parse");
        static StringBuilder sbTemp2 = new StringBuilder(512);
        /// <summary>
        /// There are two rows of 11 symmetric taps. LPFPressure uses row 1 when ctdSamplePeriod is
        /// exactly 1.0 and row 0 otherwise. Each row sums to about 1, so a constant pressure comes
        /// out unchanged. For row 0, the taps 2·(0.0000088 + 0.00212 + 0.02401 + 0.10212 + 0.22597)
        /// + 0.29153 give about 1.0000.
        /// </summary>
        static double[][] PFilterCoef = new double[][]
        {
            new double[] { 8.81131298055604e-06, 0.00211708177469335, 0.0240149216743935, 0.102119533086314, 0.225973798612221,
                           0.291531707078795, 0.225973798612221, 0.102119533086314, 0.0240149216743935, 0.00211708177469335, 8.81131298055604e-06 },
            new double[] { 1.57246287686607e-05, 0.00294876425891433, 0.0281799141639923, 0.106973234459911, 0.221807456935806,
                           0.280149811105215, 0.221807456935806, 0.106973234459911, 0.0281799141639923, 0.00294876425891433, 1.57246287686607e-05 }
        };
        /// <summary>
        /// There are two rows of 9 antisymmetric taps: the centre tap is 0 and the taps mirror with
        /// opposite sign. Each row therefore sums to 0, and a constant LPF pressure gives a
        /// velocity of exactly 0.
        /// </summary>
        static double[][] VFilterCoef = new double[][]
        {
            new double[] { -0.035538709937166, 0.121018262495538, 0.110204653307495, 0.075228720456011, 0,
                           -0.075228720456011, -0.110204653307495, -0.121018262495538, 0.035538709937166 },
            new double[] { 0.123601865482124, 7.1541838701e-05, 5.171346866e-05, 2.7758225109e-05, 0,
                           -2.7758225109e-05, -5.171346866e-05, -7.1541838701e-05, -0.123601865482124 }
        };
        /// <summary>
        /// These cache the tap counts, 11 and 9. Only that many entries of the 64-entry delay lines
        /// enter the sums; the rest just carry history.
        /// </summary>
        static int[] numPCoef = { PFilterCoef[0].Length, PFilterCoef[1].Length };
        static int[] numVCoef = { VFilterCoef[0].Length, VFilterCoef[1].Length };

        static double accum = 0;
        /// <summary>
        /// The sample period in seconds. The instance overloads receive milliseconds and divide by
        /// 1000, and init sets 3. LPFPressure compares it with exactly 1.0 to choose the filter row
        /// and the time step.
        /// </summary>
        public static double ctdSamplePeriod = double.NaN;

        static int maxDelayLineLength = 64;
        static double[] PFilterDelayLine = new double[maxDelayLineLength];
        static double[] VFilterDelayLine = new double[maxDelayLineLength];

        /// <summary>
        /// Holds LPF pressure history with matching timestamps, newest at index 0. The regression
        /// reads only the newest ss entries; the rest are shifted along but not used.
        /// </summary>
        static double[] lpfPressureArray = new double[128];
        static double[] lpfPressureArrayTimeStamps = new double[128];
        static int filterIndex;

        static LPFResults SBE41LPFResults;

        /// <summary>
        /// Selects the row in PFilterCoef, VFilterCoef, numPCoef and numVCoef. It is set at the
        /// start of each LPFPressure call.
        /// </summary>
        static int filterType = 0;
        /// <summary>
        /// The regression window length: the slope is fitted over the newest 40 LPF pressures.
        /// </summary>
        static int ss = 40;
        static double sx = 0, sy = 0, sxoss = 0, st2 = 0, b = 0, t = 0;

        /// <summary>
        /// waitingForResponse is true between a command send in waitForResponse and the poll that
        /// ends that try. gotResponse is set by checkResponse when a received line contains the
        /// expected text.
        /// </summary>
        public static bool waitingForResponse = false;
        static bool gotResponse = false;

        /// <summary>
        /// Each text is searched for anywhere in a received line. The dd, da and dah commands share
        /// the same completion text.
        /// </summary>
        readonly static StringBuilder dsResponse = new StringBuilder("real-time output is P");
        readonly static StringBuilder dcResponse = new StringBuilder("POFFSET");
        readonly static StringBuilder crlfResponse = new StringBuilder("S>");
        readonly static StringBuilder startProfileResponse = new StringBuilder("profile started");
        readonly static StringBuilder stopProfileResponse = new StringBuilder("profile stopped");
        readonly static StringBuilder ddResponse = new StringBuilder("upload complete");
        readonly static StringBuilder daResponse = new StringBuilder("upload complete");
        readonly static StringBuilder dahResponse = new StringBuilder("upload complete");
        readonly static StringBuilder binaverageResponse = new StringBuilder("done");
        /// <summary>
        /// Holds the bytes of the current expected reply, with length expectedResponseLength. Every
        /// reply text must fit in 64 bytes.
        /// </summary>
        static byte[] expectedResponse = new byte[64];
        static int expectedResponseLength = 0;

        /// <summary>
        /// numRetries counts sends for the current command, including the first. maxNumRetries is
        /// overwritten by the three-argument waitForResponse.
        /// </summary>
        static int numRetries = 0;
        static int maxNumRetries = 3;
        /// <summary>
        /// The aliases are alternative names for the same values. For example, DS and ds are equal,
        /// so either selects the same case in waitForResponse.
        /// </summary>
        public enum commands { none, crlf, ds, dc, startProfile, stopProfile, binaverage, dd, da, dah,
            CR = crlf, CRLF = crlf, DS = ds, DC = dc, startprofile = startProfile, DD = dd, DA = da, DAH = dah };

        /// <summary>
        /// Machine time at the most recent send. waitForResponse measures each try's timeout from
        /// this moment.
        /// </summary>
        static TimeSpan wfrStartTime;
        /// <summary>
        /// The default per-try timeout is 40 s. Each three-argument waitForResponse call replaces
        /// it for every later poll, including polls through the one-argument form.
        /// </summary>
        static TimeSpan wfrTimeout = new TimeSpan(0, 0, 40);

        readonly static string wfrFail = "SBE41 waitingForResponse expended all retries";


        //****************************************************
        //               Public Functions
        //****************************************************

        #region Members the states call through ctd1
        public const int GOOD_RESPONSE = 1;
        /// <summary>
        /// NO_RESPONSE covers both "still waiting" and "this try timed out, call again to resend".
        /// A result of -1 means all tries are used up.
        /// </summary>
        public const int NO_RESPONSE = 0;
        public static bool runAscendPVPID = false;
        /// <summary>
        /// Incremented by powerCycleSBE41. It is reset to 0 by the instance LPFPressure whenever a
        /// non-priming sample arrives.
        /// </summary>
        public int powerCycleCount = 0;

        /// <summary>
        /// Returns the lazily created CTD1 singleton. Static methods such as resetSBE41 use it to
        /// reach instance methods like sendCRLF.
        /// </summary>
        public static SBE41CTD Instance { get { return SensorModules.CTD1.Instance; } }
        /// <summary>
        /// Both properties return a copy of the last LPFPressure result, because LPFResults is a
        /// struct. Changing the copy does not affect the stored result.
        /// </summary>
        public LPFResults SBE41LPF { get { return SBE41LPFResults; } }
        public LPFResults lpfResults { get { return SBE41LPFResults; } }

        /// <summary>
        /// Drives the two pins into command mode, which takes about 1 ms, and logs it. It sends
        /// nothing on the serial port.
        /// </summary>
        public void powerUp()
        {
            setCommandMode();
            sbTemp.Clear();
            sbTemp.Append("Turned on SBE41");
            EngrLogger.writeToColumns(false, sbTemp);
        }

        /// <summary>
        /// The sequence is exitCommandMode (qsr, then pins, about 2 s of sleeps), setCommandMode,
        /// then a CR/LF to bring the prompt back. The count is logged first, so the log shows each
        /// attempt.
        /// </summary>
        public void powerCycleSBE41()
        {
            powerCycleCount++;
            sbTemp.Clear();
            sbTemp.Append("Power cycling SBE41, count ");
            sbTemp.Append(powerCycleCount);
            EngrLogger.writeToColumns(false, sbTemp);
            exitCommandMode();
            powerUp();
            sendCRLF();
        }

        // samplePeriod in milliseconds, as MissionConfig gives it
        public void startCommandModeTimer(double samplePeriod)
        {
            ctdSamplePeriod = samplePeriod / 1000.0;
            if (SBE41Timer == null)
                startSBE41CommandModeTimer();
            else
                restartTimer(500, 3000);
        }

        public void stopCommandModeTimer()
        {
            stopTimer();
        }

        // timeout in seconds per try; retries after the first try
        public int waitForResponse(commands commandNum, int timeout, int retries)
        {
            wfrTimeout = new TimeSpan(0, 0, timeout);
            maxNumRetries = retries;
            return waitForResponse(commandNum);
        }

        // samplePeriod in milliseconds; a new sample (not a priming) shows the CTD answers, so power cycles start over
        public LPFResults LPFPressure(double pressureSample, double timeStamp, double samplePeriod, bool initialize)
        {
            ctdSamplePeriod = samplePeriod / 1000.0;
            if (!initialize) powerCycleCount = 0;
            return LPFPressure(pressureSample, timeStamp, initialize);
        }

        // the raw pressures in the LPF delay line start over from 0 (surface)
        public void clearRawPressureDL()
        {
            // Only the raw pressure line is cleared. VFilterDelayLine and the regression history
            // keep their values, so later LPF outputs ramp up from 0 as real samples shift in.
            Array.Clear(PFilterDelayLine, 0, PFilterDelayLine.Length);
        }

        #endregion

        /// <summary>
        /// Order matters here. The queue byte arrays and the startprofile bytes are prepared before
        /// anything can use them. The receive handler is attached before the port opens. A CR/LF
        /// wakes the instrument, 5 s pass, and any running profile is stopped. Configuration
        /// commands then follow about 1 s apart. Altogether the method blocks for roughly 15 s.
        /// Replies are not checked here; they only reach Program.sQueue as records.
        /// </summary>
        public void init()
        {
            var ds = new OutputPort((Cpu.Pin)91, false);
            ds.Write(true);

            Array.Clear(messageBytes, 0, messageBytes.Length);
            Array.Clear(bytesRead, 0, bytesRead.Length);
            Array.Clear(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
            // The command text is ASCII, so its byte count equals its character count and the copy
            // fills the array exactly.
            Array.Copy(Encoding.UTF8.GetBytes(startProfileCommand.ToString()), startProfileCommandBytes, startProfileCommand.Length);
            qS.byteArray = new byte[byteArrayWidth];
            ehQS.byteArray = new byte[byteArrayWidth];

            setCommandMode();
            // Attaching before Open means every reply to the commands below goes through
            // portDataReceivedHandler into Program.sQueue.
            SBE41Port.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);

            // Provides a default of 3 s until startCommandModeTimer or LPFPressure replaces it, so
            // the filter uses row 0 and a time step of 3.
            ctdSamplePeriod = 3;  // default value

            SBE41Port.ReadTimeout = 5000; 
            // Writes must finish within 20 ms; reads wait up to 5 s.
            SBE41Port.WriteTimeout = 20;
            SBE41Port.Open();
            SBE41Port.DiscardInBuffer();
            SBE41Port.DiscardOutBuffer();

            sendCRLF();

            Thread.Sleep(5000);

            // The profile is stopped before the settings are changed. Each command gets 1 s before
            // the next one is written.
            sendStopProfile();
            Thread.Sleep(1000);


            setPressureCutoff();
            Thread.Sleep(1000);

            sendOutputPTSYesCommand();
            Thread.Sleep(1000);

            // Set tswait=2 -- interval between measurements
            setTSWait();
            Thread.Sleep(1000);

            // Set parameters for instrument controlled bin-averaging
            setBinParameters();
            Thread.Sleep(1000);
        }

        private static void setBinParameters()
        {
            EngrLogger.writeToColumns(false, "Sending 11 bin setup commands");
            SBE41Port.Write(dontAutoBinAvg, 0, dontAutoBinAvg.Length);
            Thread.Sleep(500);
            SBE41Port.Write(topBinInterval, 0, topBinInterval.Length);
            Thread.Sleep(500);
            SBE41Port.Write(topBinSize, 0, topBinSize.Length);
            Thread.Sleep(500);
            SBE41Port.Write(topBinMax, 0, topBinMax.Length);
            Thread.Sleep(500);
            SBE41Port.Write(middleBinInterval, 0, middleBinInterval.Length);
            Thread.Sleep(500);
            SBE41Port.Write(middleBinSize, 0, middleBinSize.Length);
            Thread.Sleep(500);
            SBE41Port.Write(middleBinMax, 0, middleBinMax.Length);
            Thread.Sleep(500);
            SBE41Port.Write(bottomBinInterval, 0, bottomBinInterval.Length);
            Thread.Sleep(500);
            SBE41Port.Write(bottomBinSize, 0, bottomBinSize.Length);
            Thread.Sleep(500);
            SBE41Port.Write(dontIncludeTransitionBin, 0, dontIncludeTransitionBin.Length);
            Thread.Sleep(500);
            SBE41Port.Write(doIncludeNumScansPerBin, 0, doIncludeNumScansPerBin.Length);
            Thread.Sleep(500);
        }

        public void startSBE41CommandModeTimer()
        {
            // The first tick comes at 500 ms. After that the callback reschedules itself with
            // Change on every tick, so the 3000 ms period only applies until the first callback
            // runs.
            SBE41Timer = new Timer(SBE41CommandModeTimerCallback, null, 500, 3000);
            SBE41TimerStopped = false;
        }

        public static void stopTimer()
        {
            // Only raises the request flag. Watch SBE41TimerStopped to learn when the timer has
            // actually stopped.
            stopSBE41Timer = true;
        }

        /// <summary>
        /// Needs SBE41Timer to exist. startCommandModeTimer guarantees this by creating the timer
        /// on its first call.
        /// </summary>
        public static void restartTimer(int dueTime, int period)
        {
            stopSBE41Timer = false;
            SBE41Timer.Change(dueTime, period);
            SBE41TimerStopped = false;
        }

        public void sendFastPressure()
        {
            SBE41Port.Write(fpCommand, 0, fpCommand.Length);
        }

        public static void sendDS()
        {
            EngrLogger.writeToColumns(false, "Sending ds command");
            SBE41Port.Write(dsCommand, 0, dsCommand.Length);
        }

        public static void sendDC()
        {
            EngrLogger.writeToColumns(false, "Sending dc command");
            SBE41Port.Write(dcCommand, 0, dcCommand.Length);
        }

        public static void sendQS()
        {
            SBE41Port.Write(qsCommand, 0, qsCommand.Length);
        }

        /// <summary>
        /// A qsr is sent, followed by 2 s of waiting, then a CR/LF to bring the instrument back to
        /// a prompt.
        /// </summary>
        public static void resetSBE41()
        {
            sendQSR();
            Thread.Sleep(2000);
            Instance.sendCRLF();
        }

        public static void sendQSR()
        {
            EngrLogger.writeToColumns(false, "Sending qsr command");
            SBE41Port.Write(qsrCommand, 0, qsrCommand.Length);
        }

        /// <summary>
        /// The builder's character count is used as the byte count, which matches because the text
        /// is ASCII. The line is logged before it is written.
        /// </summary>
        private static void setPressureCutoff()
        {
            pcutoff.Append(MissionConfig.CpPressureCutoff.ToString());
            pcutoff.Append("\r");
            EngrLogger.writeToColumns(false, pcutoff.ToString());
            SBE41Port.Write(Encoding.UTF8.GetBytes(pcutoff.ToString()), 0, pcutoff.Length);
        }

        private static void sendQSCommand()
        {
            SBE41Port.Write(Encoding.UTF8.GetBytes(qs.ToString()), 0, qs.Length);
        }


        private static void sendOutputPTSYesCommand()
        {
            EngrLogger.writeToColumns(false, "Sending outputPTSyes");
            SBE41Port.Write(outputptsYes, 0, outputptsYes.Length);
        }

        private static void setTSWait()
        {
            EngrLogger.writeToColumns(false, "Sending tsWait");
            SBE41Port.Write(tsWait, 0, tsWait.Length);
        }


        private static void sendOutputPTSNoCommand()
        {
            EngrLogger.writeToColumns(false, "Sending outputPTSNo");
            SBE41Port.Write(Encoding.UTF8.GetBytes(outputptsNo.ToString()), 0, outputptsNo.Length);
        }

        /// <summary>
        /// Sends the bytes init prepared. waitForResponse calls this for commands.startProfile and
        /// then waits for startProfileResponse.
        /// </summary>
        public static void startProfile()
        {
            SBE41Port.Write(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
        }

        public void sendStopProfile()
        {
            EngrLogger.writeToColumns(false, "Sending SBE41 stopProfile");
            SBE41Port.Write(stopProfileCommand, 0, stopProfileCommand.Length);
        }


        public static void dumpData()
        {
            EngrLogger.writeToColumns(false, "Sending dd command");
            SBE41Port.Write(ddCommand, 0, ddCommand.Length);
        }

        public static void dumpBinnedData()
        {
            EngrLogger.writeToColumns(false, "Sending da command");
            SBE41Port.Write(daCommand, 0, daCommand.Length);
        }

        public static void dumpBinnedDataHex()
        {
            EngrLogger.writeToColumns(false, "Sending dah command");
            SBE41Port.Write(dahCommand, 0, dahCommand.Length);
        }
        public static void sendBinAverage()
        {
            EngrLogger.writeToColumns(false, "Sending binaverage");
            SBE41Port.Write(binaverageCommand, 0, binaverageCommand.Length);
        }


        public static void sendPTS()
        {
            SBE41Port.Write(ptsCommand, 0, ptsCommand.Length);
        }

        public void sendCRLF()
        {
            SBE41Port.Write(crlfCommand, 0, crlfCommand.Length);
        }

        /// <summary>
        /// The pins change in the reverse order of setCommandMode: DR low first, then Mode high. 1
        /// s of waiting comes before and after the change.
        /// </summary>
        public static void exitCommandMode()
        {
            sendQSR();
            Thread.Sleep(1000);

            DR.Write(false); // should be false for exit
            Mode.Write(true); // should be true for exit
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Mode goes low and stays there for 1 ms before DR goes high.
        /// </summary>
        public static void setCommandMode()
        {
            Mode.Write(false); // sets low for set active
            Thread.Sleep(1);
            DR.Write(true); // should be TRUE for set active
        }

        /// <summary>
        /// The callback does nothing unless SV.SbeTimerOn is set, and then the timer keeps its last
        /// schedule. A normal cycle sends fp at time t, CR/LF at t+1 s, reaches state 2 at t+1.5 s,
        /// and sends the next fp at t+3 s. If a pts sample was requested, the next tick sends pts
        /// instead of fp.
        /// </summary>
        private void SBE41CommandModeTimerCallback(object state)  // Triggered by Timer.  allows for periodically sending fp to prevent timing out of host mode
        {
            if (SV.SbeTimerOn)
            {
                if (onePTSSample)
                {
                    sendPTS();
                    onePTSSample = false;

                    // The stop request is also honoured right after a pts send, so the timer can
                    // stop on either path.
                    if (stopSBE41Timer)
                    {
                        SBE41Timer.Change(Timeout.Infinite, Timeout.Infinite); // stop timer
                        SBE41TimerStopped = true;
                    }
                    else
                    {
                        // A due time of 0 makes the next tick run at once. Because state 2 already
                        // reset timerState to 0, that tick sends fp and the normal cycle resumes.
                        SBE41Timer.Change(0, 10000); // start timer 
                        SBE41TimerStopped = false;
                    }
                }
                else
                {
                    switch (timerState)
                    {
                        case 0:
                            // From here the timer switches to 1 s, so the CR/LF goes out 1 s after
                            // fp.
                            sendFastPressure();
                            timerState = 1;
                            SBE41Timer.Change(1000, 1000);
                            break;
                        case 1:
                            sendCRLF();
                            timerState = 2;
                            SBE41Timer.Change(500, 500);
                            break;
                        case 2:
                            // The state is reset before the PTS and stop checks, so a restarted
                            // timer always begins with fp.
                            timerState = 0;

                            if (sbe41SamplePTS)
                            {
                                onePTSSample = true;
                                sbe41SamplePTS = false;
                            }

                            if (stopSBE41Timer)
                            {
                                SBE41Timer.Change(Timeout.Infinite, Timeout.Infinite); // stop timer
                                SBE41TimerStopped = true;
                            }
                            else
                            {
                                // The next fp comes 1.5 s after this tick, which closes the 3 s
                                // cycle.
                                SBE41Timer.Change(1500, 1500); // start timer
                                SBE41TimerStopped = false;
                            }

                            break;

                    }
                }
            }
        }

        /// <summary>
        /// A five-step pin sequence driven through the same timerState as the command-mode
        /// callback. Step 0 closes the serial port and puts a low GPIO output in place of TX. Steps
        /// 1 to 3 raise DR, lower DR and lower Mode. Step 4 disposes the GPIO and reopens the port.
        /// Every step reschedules the timer with Change.
        /// </summary>
        private static void SBE41TimerCallback(object state)  // Triggered by Timer.  allows for periodically sending fp to prevent timing out of host mode
        {
            if (onePTSSample)
            {
                switch (timerState)
                {
                    // This is the PTS branch. It differs from the other branch only in the 500 ms
                    // period after DR goes low and in clearing onePTSSample at the end.
                    case 0: // first close port and open in RX output mode
                        SBE41Port.Close();
                        serialTX = new OutputPort(Cpu.Pin.GPIO_Pin7, false);
                        Mode.Write(true);
                        timerState = 1;
                        SBE41Timer.Change(0, 100);
                        break;
                    case 1:
                        timerState = 2;
                        DR.Write(true);
                        SBE41Timer.Change(0, 50);
                        break;
                    case 2: // read time DR set low
                        DR.Write(false);
                        timerState = 3;
                        SBE41Timer.Change(0, 500);
                        break;
                    case 3:
                        Mode.Write(false);
                        timerState = 4;
                        SBE41Timer.Change(0, 200);
                        break;
                    case 4:
                        serialTX.Dispose();
                        SBE41Port.Open();
                        timerState = 0;
                        onePTSSample = false;
                        SBE41Timer.Change(0, 10000);
                        break;
                }
            }
            else
            {
                switch (timerState)
                {
                    case 0: // first close port and open in RX output mode
                        SBE41Port.Close();
                        serialTX = new OutputPort(Cpu.Pin.GPIO_Pin7, false);
                        Mode.Write(true);
                        timerState = 1;
                        SBE41Timer.Change(0, 100);
                        break;
                    case 1:
                        DR.Write(true);
                        timerState = 2;
                        SBE41Timer.Change(0, 50);
                        break;
                    case 2: // read time DR set low
                        DR.Write(false);
                        timerState = 3;
                        SBE41Timer.Change(0, 50);
                        break;
                    case 3:
                        Mode.Write(false);
                        timerState = 4;
                        SBE41Timer.Change(0, 200);
                        break;
                    case 4:
                        serialTX.Dispose();
                        SBE41Port.Open();
                        timerState = 0;

                        // A pending pts request is moved into onePTSSample here, so the next pass
                        // through the sequence takes the PTS branch.
                        if (sbe41SamplePTS)
                        {
                            onePTSSample = true;
                            sbe41SamplePTS = false;
                        }

                        SBE41Timer.Change(0, 2600);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs on the serial event thread. Bytes are appended to messageBytes, and each LF closes
        /// a record containing the line and its LF. The record's byteArray is cleared before the
        /// copy, so the first zero byte after the text marks its length; parse relies on this.
        /// </summary>
        private static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Called every time data is received on the serial port.
            qStruct qS = ehQS;  // not the static qS that parse and waitForResponse fill on the main thread
            // At most bufferLength bytes are taken per event. Any extra bytes stay in the port's
            // buffer.
            bytesToRead = Math.Min(SBE41Port.BytesToRead, bufferLength);
            try
            {
                SBE41Port.Read(bytesRead, 0, bytesToRead);
            }
            catch
            {
                Debug.Print("SBE41 Read Exception");
                // A failed read sets the count to 0, so the loop is skipped. Any partial line in
                // messageBytes is kept for the next event.
                bytesToRead = 0;
            }

            // look for \n
            //   add to queue
            //   when \n is detected the previous message was not empty

            for (int i = 0; i < bytesToRead; i++)
            {
                messageBytes[messageIndex] = bytesRead[i];
                if (messageBytes[messageIndex] == LF)
                {
                    // start enqueing with qindex 0
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CurrentState;
                    qS.errorCode = 1;  // no error
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // Copies messageIndex + 1 bytes so the LF is included. qS.byteArray must be at
                    // least that long; a line can be up to 510 bytes.
                    Array.Copy(messageBytes, qS.byteArray, messageIndex+1);
                    qS.qRecordType = QRecordType.SBE41;
                    Program.sQueue.Enqueue(qS);
                    messageNum++;
                    messageIndex = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                else
                {
                    messageIndex++;
                    // Example: 600 bytes with no LF. When messageIndex reaches 510, the 510 stored
                    // bytes are enqueued with errorCode -1. The remaining 90 bytes start a new
                    // line.
                    if (messageIndex >= (bufferLength - 2))
                    {
                        // max message length exceeded.  Write to queue with error flag and start over in queue
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CurrentState;
                        qS.errorCode = -1;  // error
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        Array.Copy(messageBytes, qS.byteArray, messageIndex);
                        qS.qRecordType = QRecordType.SBE41;
                        Program.sQueue.Enqueue(qS);
                        messageIndex = 0;
                        Array.Clear(messageBytes, 0, messageBytes.Length);

                    }
                }
            }
        }

        // Used to parse pressure in ctd on from fp or ts/pts command responses.  Also does CRLF response.
        public static double parse(byte[] inBytes)
        {
            double parsedReturnVal = double.NaN;
            double counts = double.NaN;
            double tempC = double.NaN;
            int loc = -1, loc2 = -1, idx = -1;

            int secondComma;
            int firstComma = 0;

            // In the Dump_CP_Data state every line returns NaN, so uploaded data lines are never
            // read as pressure.
            if (Program.CurrentState == CPFStates.Dump_CP_Data) return double.NaN;

            // with 2 / 2014 version firmware run commands 'outputformat=0' to turn off ts and "S>" response, setup=1 turns on volts response??
            // with tswait=2 and outputpts=y new response from fp command is:   1276142.30,880.86,25.5021
            // including cr and lf the 43rd byte is index 42, 45th byte is 44 --  fp response
            // with fp or ts response there is leading char " " with a length of (8 - 10) and endof 0
            // with ts/pts response  index of 10 into commas and 19 into return character.  The 27th character is end of string
            // in c# with startindex = 0 this is commaloc != 10 and lfloc != 20
            // char ' ' = 32

            idx = System.Array.IndexOf(inBytes, (byte)0); //get first index of 0

            // Example: " 123.456" followed by CR and LF is 10 bytes, so idx is 10. CR is at index
            // 8 and LF at 9, so both checks pass and the text is parsed.
            if ((inBytes[0] == space) && (idx <= 10) && (idx >= 8))  // 8 num chars before 0 qualifying response
            {
                inSB.Clear();
                inSB.Append(SafeEncoding.UTF8.GetChars(inBytes));
                try
                {
                    loc = System.Array.IndexOf(inBytes, (byte)13);
                    loc2 = System.Array.IndexOf(inBytes, (byte)10);
                    if ((loc >= 8) && (loc2 >= 9))  // after removing \r we need to verify there was data to parse
                    {
                        try {
                            inSB.Replace('\r', (char)0);  // sometimes we get an exception here about overlapping copy...
                            inSB.Replace('\n', (char)0);
                          } catch {
                            sbTemp.Clear();
                            sbTemp.Append("SBE41 /r/n .Replace error location 1 string: ");
                            sbTemp.Append(inSB);
                            EngrLogger.writeToColumns(false, sbTemp);
                        }
                        // Any exception from double.Parse or the index checks is handled by the
                        // catch below, which returns NaN.
                        parsedReturnVal = double.Parse(inSB.ToString()); //remove /r /n char
                    }
                    else parsedReturnVal = double.NaN;
                }
                catch
                {
                    // The failure is counted, and a fixed text record tagged with the current
                    // state is enqueued on the shared qS record.
                    ErrorHandler.incrParsePOnlyErrors();
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CurrentState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    Array.Copy(Encoding.UTF8.GetBytes(sbParsePOnlyErrorMsg.ToString()), qS.byteArray, sbParsePOnlyErrorMsg.Length);
                    qS.qRecordType = QRecordType.SBE41;
                    Program.sQueue.Enqueue(qS);
                    parsedReturnVal = double.NaN;
                }
            }

            else if ((idx <= 29) && (idx >= 27) && (numberOfCommas(inBytes) == 2))  // 27 bytes CR LF counted or response from pts command
            {
                inSB.Clear();
                inSB.Append(SafeEncoding.UTF8.GetChars(inBytes));
                sbTemp.Clear();
                sbTemp.Append("SBE41 parse PTS in chars: ");
                sbTemp.Append(inSB);
                
                try {
                    firstComma = System.Array.IndexOf(inBytes, (byte)44);  // First Comma in message
                    sbTemp.Clear();
                    sbTemp.Append(inSB);
                    // Deleting from the first comma to the end leaves only the pressure text.
                    sbTemp.Remove(firstComma, (sbTemp.Length - firstComma));
                    parsedReturnVal = double.Parse(sbTemp.ToString());

                    loc = System.Array.IndexOf(inBytes, (byte)44);
                    secondComma = System.Array.IndexOf(inBytes, (byte)44, loc + 1);
                    sbTemp.Clear();
                    sbTemp.Append(inSB);
                    // The tail from the second comma is removed first and then the head through
                    // the first comma. Done in this order, both indexes still point at the right
                    // characters.
                    sbTemp.Remove(secondComma, (sbTemp.Length - secondComma));
                    sbTemp.Remove(0, (loc + 1));  // secondComma is index of comma!!
                    counts = double.Parse(sbTemp.ToString());

                    sbTemp.Clear();
                    sbTemp.Append(inSB);
                    sbTemp.Remove(0, (secondComma+1));  
                    try {
                        sbTemp.Replace('\r', (char)0);
                        sbTemp.Replace('\n', (char)0);
                    } catch (Exception e) {
                        sbTemp2.Clear();
                        sbTemp2.Append("SBE41 /r/n .Replace error location 2 string:");
                        sbTemp2.Append(sbTemp);
                        EngrLogger.writeToColumns(false, sbTemp2);
                    }
                    // Only the pressure is returned. If the counts or temperature parse throws,
                    // the catch sets the result to NaN even when the pressure itself parsed.
                    tempC = double.Parse(sbTemp.ToString());  // secondComma is index of comma!!
                } catch {
                    ErrorHandler.incrParsePOnlyErrors();
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CurrentState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    Array.Copy(Encoding.UTF8.GetBytes(sbParsePOnlyErrorMsg.ToString()), qS.byteArray, sbParsePOnlyErrorMsg.Length);
                    qS.qRecordType = QRecordType.SBE41;
                    Program.sQueue.Enqueue(qS);
                    parsedReturnVal = double.NaN;
                }
            }
            else
            {
                sbTemp.Clear();
                sbTemp.Append("SBE41 parse in bytes didn't look like fp or pts response. ");
                sbTemp.Append("in bytes length: ");
                sbTemp.Append(idx.ToString());
                sbTemp.Append("   Num commas: ");
                sbTemp.Append(numberOfCommas(inBytes).ToString());
            }
            return parsedReturnVal;
        }

        /// <summary>
        /// Counts 44 bytes (commas) across the whole array. The area after the text is zeroed by
        /// the receive handler, so only commas in the line itself are counted.
        /// </summary>
        static int numberOfCommas(byte[] inBytes)
        {
            int commaCount = 0;

            for (int i=0;i<inBytes.Length;i++)
            {
                if(inBytes[i] == 44) commaCount++;
            }
            return commaCount;
        }

        // Used to parse pressure in ctd on from fp command response.
        // parse FP pressure response
        // outputformat = 0 using run setup=1,1
        // seems as if the first fp response is the only time an error is triggered... maybe a call in the setup is not thorough
        public static double parsePOnly(byte[] inBytes)
        {
            double parsedReturnVal = double.NaN;
            int loc, loc2;

            inSB.Clear();
            inSB.Append(SafeEncoding.UTF8.GetChars(inBytes));
            try
            {
                loc = System.Array.IndexOf(inBytes, (byte)13);
                loc2 = System.Array.IndexOf(inBytes, (byte)10);
                if ((loc >= 8) && (loc2 >= 9))  // after removing \r we need to verify there was data to parse
                {
                    try {
                        inSB.Replace('\r', (char)0);
                        inSB.Replace('\n', (char)0);
                    } catch {
                        sbTemp.Clear();
                        sbTemp.Append("SBE41 /r/n .Replace error location 3 string: ");
                        sbTemp.Append(inSB);
                        EngrLogger.writeToColumns(false, sbTemp);
                    }
                    parsedReturnVal = double.Parse(inSB.ToString()); //remove /r /n char
                }
                else parsedReturnVal = double.NaN;


            }
            catch
            {
                ErrorHandler.incrParsePOnlyErrors();
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CurrentState;
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbParsePOnlyErrorMsg.ToString()), qS.byteArray, sbParsePOnlyErrorMsg.Length);
                qS.qRecordType = QRecordType.SBE41;
                Program.sQueue.Enqueue(qS);
                parsedReturnVal = double.NaN;
            }
            return parsedReturnVal;
        }

        /// <summary>
        /// Each call filters one sample. It chooses the time step, optionally primes the history,
        /// runs the 11-tap pressure filter, computes the differences, fits the slope, runs the
        /// 9-tap velocity filter, and finally shifts all histories. Shifting comes last, so index 0
        /// is this sample and index 1 the previous one during the sums.
        /// </summary>
        public static LPFResults LPFPressure(double pressureSample, double timeStamp, bool initialize)
        {
            double counts = 1.0;

            // This is an exact comparison; 1000 ms converts to exactly 1.0. Any other period, for
            // example 2 s, uses row 0 with a time step of 3.
            if (ctdSamplePeriod == 1.0)
            {
                filterType = 1;
                counts = 1.0;  // + diff sample periods -- velocity filter taps are centered around sample 3; group delay is 3 samples regardless of sample period
            }
            else
            {
                filterType = 0;
                counts = 3.0;
            }


            // If this is the first time ie initialization then prefill the delay line
            if (initialize == true)
            {
                EngrLogger.writeToColumns(false, "Initializing SBE 41 LPF");
                filterIndex = 0;
                // Priming fills all 64 raw entries with the first sample, so the filter starts
                // from a steady state rather than from zeros.
                while (filterIndex < maxDelayLineLength)
                {
                    PFilterDelayLine[filterIndex] = pressureSample;
                    filterIndex++;
                }
            }

            //First Pressure
            accum = 0;
            PFilterDelayLine[0] = pressureSample;
            filterIndex = 0;
            while (filterIndex < numPCoef[filterType])
            {
                // Example: with the line primed at 100, the sum is 100 times the tap total, about
                // 100.
                accum = accum + (PFilterCoef[filterType][filterIndex] * PFilterDelayLine[filterIndex]);
                filterIndex++;
            }
            SBE41LPFResults.Pressure = pressureSample;

            SBE41LPFResults.LPFPressure = accum;
            // Example: previous 100, current 97 and counts 3 give a diffVelocity of 1.0. Falling
            // pressure gives a positive value.
            SBE41LPFResults.diffVelocity = (PFilterDelayLine[1] - PFilterDelayLine[0]) / counts;
            // Spans two samples. Example: 100 two samples ago, current 94 and counts 3 give (100 -
            // 94) / 6 = 1.0.
            SBE41LPFResults.diff2Velocity = (PFilterDelayLine[2] - PFilterDelayLine[0]) / (2.0 * counts);

            int idx;
            if (initialize == true) // this is where we can cut out one iteration of the slope calculation
            {
                idx = 0;
                while (idx < 128)
                {
                    lpfPressureArray[idx] = SBE41LPFResults.LPFPressure;
                    // Example: timeStamp 1000 and counts 3 give timestamps 1000, 997, 994 and so
                    // on. The spacing stays non-zero, so st2 below cannot be 0 after priming.
                    lpfPressureArrayTimeStamps[idx] = timeStamp - idx * counts;
                    idx++;
                }
            }

            lpfPressureArray[0] = SBE41LPFResults.LPFPressure;
            lpfPressureArrayTimeStamps[0] = timeStamp;

            // now calculate slope

            sx = 0.0;
            sy = 0.0;

            //linear_regression

            idx = 0;
            // Sums the newest 40 timestamps for their mean. sy accumulates pressures in the same
            // pass.
            while (idx < ss) // loop reads slope sample interval worth of data
            {

                sx = sx + lpfPressureArrayTimeStamps[idx];
                sy = sy + lpfPressureArray[idx];

                idx++;
            }

            // calc slope

            sxoss = sx / (ss);

            st2 = 0.0;
            b = 0.0;
            idx = 0;
            while (idx < ss) // loop reads slope sample interval worth of data
            {
                // Times are centred on their mean. st2 becomes the sum of squared offsets and b
                // the sum of offset times pressure; b / st2 is the least-squares slope.
                t = lpfPressureArrayTimeStamps[idx] - sxoss;

                st2 = st2 + t * t;
                b = b + t * lpfPressureArray[idx];

                idx++;
            }

            // The sign is flipped so falling pressure gives a positive slope. Example: pressure
            // falling 1 per time unit gives b / st2 = -1, so the slope is 1. With primed equal
            // pressures, b is 0, so the slope is 0.
            b = (-1.0 * b) / st2;
            SBE41LPFResults.slope = b;


            // First velocity
            if (initialize == true)
            {
                filterIndex = 0;
                while (filterIndex < maxDelayLineLength)
                {
                    VFilterDelayLine[filterIndex] = SBE41LPFResults.LPFPressure;
                    filterIndex++;
                }
            }

            accum = 0;
            // The velocity filter is fed the LPF pressure, not the raw sample. Priming fills its
            // line with the first LPF value, so the first velocity is 0.
            VFilterDelayLine[0] = SBE41LPFResults.LPFPressure;
            filterIndex = 0;
            while (filterIndex < numVCoef[filterType])
            {
                accum = accum + (VFilterCoef[filterType][filterIndex] * VFilterDelayLine[filterIndex]);
                filterIndex++;
            }
            // The result is negated and divided by the time step, so falling pressure gives a
            // positive velocity, matching the difference fields.
            SBE41LPFResults.LPFVelocity = accum * (-1.0) / counts;

            //Update the array

            filterIndex = maxDelayLineLength - 2;
            while (filterIndex >= 0)
            {
                PFilterDelayLine[filterIndex + 1] = PFilterDelayLine[filterIndex];
                filterIndex--;
            }

            filterIndex = maxDelayLineLength - 2;
            while (filterIndex >= 0)
            {
                VFilterDelayLine[filterIndex + 1] = VFilterDelayLine[filterIndex];
                filterIndex--;
            }

            // shift Slope lpf array array back

            idx = 126;
            while (idx >= 0)
            {
                lpfPressureArray[idx + 1] = lpfPressureArray[idx];
                lpfPressureArrayTimeStamps[idx + 1] = lpfPressureArrayTimeStamps[idx];
                idx--;
            }



            return SBE41LPFResults;
        }

        /// <summary>
        /// This method is polled. A call while not waiting loads the expected text, sends the
        /// command, starts the clock, counts the send and returns NO_RESPONSE. Later calls return
        /// GOOD_RESPONSE once checkResponse has matched. After a timeout they return NO_RESPONSE so
        /// the next call resends, or -1 when all tries are used. commandNum only matters on the
        /// sending call.
        /// </summary>
        public int waitForResponse(commands commandNum)
        {
            if (waitingForResponse)
            {
                if (gotResponse)
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    return GOOD_RESPONSE;
                }
                else
                {
                    if ((Utility.GetMachineTime() - wfrStartTime) > wfrTimeout)
                    {
                        // Example: with maxNumRetries 3, sends happen with numRetries 1, 2, 3 and
                        // 4. After the fourth timeout, 4 > 3 and the method returns -1. That is
                        // one send plus three retries.
                        if (numRetries > maxNumRetries)
                        {
                            waitingForResponse = false;
                            numRetries = 0;
                            gotResponse = false;

                            qS.timeStamp = DateTime.Now;
                            qS.state = Program.CurrentState;
                            qS.qRecordType = QRecordType.SBE41;
                            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                            Array.Copy(Encoding.UTF8.GetBytes(wfrFail), qS.byteArray, wfrFail.Length);
                            Program.sQueue.Enqueue(qS);

                            return -1;
                        }
                        else
                        {
                            // Only the waiting flag is cleared; numRetries is kept. The next poll
                            // therefore takes the send path and counts another try.
                            waitingForResponse = false;
                            sbTemp.Clear();
                            sbTemp.Append("SBE41 waitingForResponse try number ");
                            sbTemp.Append(numRetries);
                            return NO_RESPONSE;
                        }
                    }
                    else
                    {
                        return NO_RESPONSE;
                    }
                }
            }
            else
            {
                // Removes bytes of an earlier, longer expected text before the new one is copied
                // in.
                Array.Clear(expectedResponse, 0, expectedResponse.Length);
                switch (commandNum)
                {
                    case commands.ds:
                        Array.Copy(Encoding.UTF8.GetBytes(dsResponse.ToString()), expectedResponse, dsResponse.Length);
                        expectedResponseLength = dsResponse.Length;
                        sendDS();
                        break;
                    case commands.dc:
                        Array.Copy(Encoding.UTF8.GetBytes(dcResponse.ToString()), expectedResponse, dcResponse.Length);
                        expectedResponseLength = dcResponse.Length;
                        sendDC();
                        break;
                    case commands.crlf:
                        Array.Copy(Encoding.UTF8.GetBytes(crlfResponse.ToString()), expectedResponse, crlfResponse.Length);
                        expectedResponseLength = crlfResponse.Length;
                        sendCRLF();
                        break;
                    case commands.startProfile:
                        Array.Copy(Encoding.UTF8.GetBytes(startProfileResponse.ToString()), expectedResponse, startProfileResponse.Length);
                        expectedResponseLength = startProfileResponse.Length;
                        startProfile();
                        break;
                    case commands.stopProfile:
                        Array.Copy(Encoding.UTF8.GetBytes(stopProfileResponse.ToString()), expectedResponse, stopProfileResponse.Length);
                        expectedResponseLength = stopProfileResponse.Length;
                        sendStopProfile();
                        break;
                    case commands.binaverage:
                        Array.Copy(Encoding.UTF8.GetBytes(binaverageResponse.ToString()), expectedResponse, binaverageResponse.Length);
                        expectedResponseLength = binaverageResponse.Length;
                        sendBinAverage();
                        break;
                    case commands.dd:
                        Array.Copy(Encoding.UTF8.GetBytes(ddResponse.ToString()), expectedResponse, ddResponse.Length);
                        expectedResponseLength = ddResponse.Length;
                        dumpData();
                        break;
                    case commands.da:
                        Array.Copy(Encoding.UTF8.GetBytes(daResponse.ToString()), expectedResponse, daResponse.Length);
                        expectedResponseLength = daResponse.Length;
                        dumpBinnedData();
                        break;
                    case commands.dah:
                        Array.Copy(Encoding.UTF8.GetBytes(dahResponse.ToString()), expectedResponse, dahResponse.Length);
                        expectedResponseLength = dahResponse.Length;
                        dumpBinnedDataHex();
                        break;
                    default:
                        break;
                }
                // The clock starts after the send, and gotResponse is cleared here. A match seen
                // before this point does not count for the new try.
                wfrStartTime = Utility.GetMachineTime();
                numRetries++;
                gotResponse = false;
                waitingForResponse = true;
                return NO_RESPONSE;
            }
        }

        /// <summary>
        /// Works only while a command is waiting. It searches the received bytes for the first
        /// expectedResponseLength bytes of the expected text, anywhere in the array. A match sets
        /// gotResponse, which the next waitForResponse poll turns into GOOD_RESPONSE. rLength is
        /// the array's length, not the length of the text.
        /// </summary>
        public static void checkResponse(byte[] response)
        {
            int rLength = response.Length;
            if (waitingForResponse)
            {
                if (rLength > expectedResponseLength)
                {
                    sbTemp.Clear();
                    sbTemp.Append("Looking for SBE 41: ");
                    sbTemp.Append(SafeEncoding.UTF8.GetChars(expectedResponse));

                    sbTemp.Append(" got: ");
                    sbTemp.Append(SafeEncoding.UTF8.GetChars(response, 0, Array.IndexOf(response, (byte)0)));

                    // A non-negative result from Contains is taken as the index of a match.
                    if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                    {
                        gotResponse = true;
                    }
                }
            }
        }
    }
}

namespace SensorModules
{
    /// <summary>
    /// Adds only a lazily created singleton to the base class. Its new Instance property hides the
    /// base one, which itself forwards here.
    /// </summary>
    public class CTD1 : HWModules.SBE41CTD
    {
        static CTD1 instance;
        public static new CTD1 Instance
        {
            get
            {
                // The instance is created on first access and the same object is returned after
                // that.
                if (instance == null)
                    instance = new CTD1();
                return instance;
            }
        }
    }
}
