using System;
using System.IO;
using System.Text;
using CPF;
using HWModules;
using SensorModules;
using StandIns;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    // Remaining instruments: the MSC (pH and NO3 sampling, ISUS/DURA configurations) on COM7 and the OCR-504
    // radiometer on COM8, through their drivers, the MessageQueue and the science logger.
    public class InstrumentTests
    {
        /// <summary>
        /// Guards Radiometer1.init so it runs once per test run; later tests only power the
        /// radiometer up.
        /// </summary>
        static bool ocrInitialised;

        // fresh engineering and science files as Program opens them (EngrLogger.init, SciLogger.openNewFiles); the science file's path
        static string openFreshLogs()
        {
            // An already open engineering file is replaced by a new one rather than calling init a
            // second time.
            if (EngrLogger.engFileOpen)
                EngrLogger.openNewEngFile();
            else
                EngrLogger.init(new StringBuilder("InstrumentTests"));
            SciLogger.openNewFiles();
            // The returned science path is the engineering file's base name plus ".sci".
            return EngrLogger.fileName.ToString() + ".sci";
        }

        static string read(string path)
        {
            // FileShare.ReadWrite lets the file be read while the logger still has it open for
            // writing.
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        [Fact]
        public void sequenceSimpleFailsWhenTheMscIsSilentAndNotWhenItAnswers()
        {
            MSC1 msc = MSC1.Instance;
            try
            {
                Devices.Attach("COM7", new TestTerminal());
                // A TestTerminal never answers, so the init sequence gives Fail.
                Assert.Equal(SendReturn.Fail, msc.SequenceSimple(msc.InitMsc));

                Devices.Attach("COM7", new MscDevice());
                Assert.NotEqual(SendReturn.Fail, msc.SequenceSimple(msc.InitMsc));
            }
            finally
            {
                // Leaves an answering MSC on COM7 for the tests that follow.
                Devices.Attach("COM7", new MscDevice());
            }
        }

        [Fact]
        public void sequenceGetConfigsIsDoneOnceTheIsusAndDuraConfigurationsAreInTheScienceFile()
        {
            Devices.Attach("COM7", new MscDevice());
            string sci = openFreshLogs();
            MSC1 msc = MSC1.Instance;
            msc.ResetSequencers();

            msc.StartGetConfigsSequencer();
            int result = 0;
            // SequenceGetConfigs is polled until it returns non-zero, for at most 10 s, and its
            // last result is kept for the check below.
            Assert.True(TestFloat.waitFor(() => (result = msc.SequenceGetConfigs(true)) != 0, 10));

            Assert.Equal(1, result);
            string text = read(sci);
            Assert.Contains("Profile start ISUS,baud,", text);
            Assert.Contains("Profile start ISUS,samples,", text);
            Assert.Contains("Profile start DURA,baud,", text);
            Assert.Contains("Profile start DURA,samples,", text);
        }

        [Fact]
        public void isPHandNO3DoneIsZeroWhileWaitingPositiveWhenBothAreInNegativeAfterTheTimeout()
        {
            MSC1 msc = MSC1.Instance;
            // Saved because t1t2Timeout is static; finally puts it back.
            TimeSpan timeout = MSC.t1t2Timeout;
            try
            {
                msc.ResetSequencers();
                msc.powerUp();

                // the MSC answers: pH, then NO3
                Devices.Attach("COM7", new MscDevice());
                SciLogger.startNewSampleCycle(SciLogger.Instruments.MSC);
                // Right after the cycle starts no pH or NO3 sample is in yet, so the result is 0.
                Assert.Equal(0, SciLogger.isPHandNO3Done());
                Assert.True(TestFloat.waitFor(() => { msc.SequenceT1T2Samples(); return SciLogger.isPHandNO3Done() != 0; }, 5));
                Assert.True(SciLogger.isPHandNO3Done() > 0);
                SciLogger.endSampleCycle();

                // the MSC stays silent: waiting until the timeout, then timed out
                Devices.Attach("COM7", new TestTerminal());
                // A 1 s timeout lets the silent case time out inside the 5 s wait below.
                MSC.t1t2Timeout = TimeSpan.FromSeconds(1);
                SciLogger.startNewSampleCycle(SciLogger.Instruments.MSC);
                // Half a second of polling stays under the 1 s timeout, so the result must still
                // be 0.
                TestFloat.waitFor(() => { msc.SequenceT1T2Samples(); return false; }, 0.5);
                Assert.Equal(0, SciLogger.isPHandNO3Done());
                Assert.True(TestFloat.waitFor(() => { msc.SequenceT1T2Samples(); return SciLogger.isPHandNO3Done() != 0; }, 5));
                Assert.True(SciLogger.isPHandNO3Done() < 0);
            }
            finally
            {
                MSC.t1t2Timeout = timeout;
                msc.ResetSequencers();
                SciLogger.endSampleCycle();
                Devices.Attach("COM7", new MscDevice());
            }
        }

        [Fact]
        public void anOcrSampleReachesTheScienceLogWhenTheSampleCycleNamesTheOcr()
        {
            Devices.Attach("COM8", new Ocr504Device());
            string sci = openFreshLogs();
            if (!ocrInitialised)
            {
                Radiometer1.Instance.init();
                ocrInitialised = true;
            }
            Radiometer1.Instance.powerUp();
            try
            {
                SciLogger.startNewSampleCycle(SciLogger.Instruments.OCR);
                // The science file is reread until an "OCR504" field followed by a tab shows up,
                // for up to 5 s.
                Assert.True(TestFloat.waitFor(() => read(sci).Contains("OCR504\t"), 5));
            }
            finally
            {
                // The cycle is ended even when the wait fails, so no later test starts inside an
                // OCR cycle.
                SciLogger.endSampleCycle();
            }
        }
    }
}
