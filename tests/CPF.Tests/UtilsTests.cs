/*
 * Runs xUnit checks on helpers that the rest of the program relies on: byte decoding, field
 * extraction, a byte ring buffer, the static record queue, error counting, and the engineering and
 * science log files. The queue tests call SWModules.MessageQueue.Instance before building a
 * StructQueue, and they empty the shared queue in finally blocks so that no records leak into
 * other tests. The logger tests start from MissionCoreTests.freshLogs and read the result back
 * through MissionCoreTests.readLog.
 */
using System.Text;
using CPF;
using Xunit;

namespace CPF.Tests
{
    // SafeEncoding guards the decoding of an MT message in Surface Ops; Utils.getField takes a field of a reply.
    public class UtilsTests
    {
        [Fact]
        public void safeEncodingTurnsBytesAbove7FIntoZeroBeforeDecoding()
        {
            // 0xC3 and 0xFF are above 0x7F, so each must decode to '\0', while 'p' and 's' pass
            // through unchanged.
            byte[] bytes = { (byte)'p', 0xC3, (byte)'s', 0xFF };
            char[] chars = SafeEncoding.UTF8.GetChars(bytes, 0, bytes.Length);
            Assert.Equal(new[] { 'p', '\0', 's', '\0' }, chars);
            Assert.Equal(new byte[] { (byte)'p', 0xC3, (byte)'s', 0xFF }, bytes);     // the caller's bytes stay as they are
        }

        [Fact]
        public void getFieldLeavesNoBytesOfAnEarlierLongerField()
        {
            byte[] line = Encoding.ASCII.GetBytes("$PUBX,00,081350.00\r\n");
            byte[] field = new byte[16];
            // Field 2 is "081350.00", nine bytes, and field 1 is "00". The second call must zero
            // the seven leftover bytes, or TrimEnd would return "00350.00".
            Utils.getField(line, (byte)',', 2, ref field);
            Utils.getField(line, (byte)',', 1, ref field);
            Assert.Equal("00", Encoding.ASCII.GetString(field).TrimEnd('\0'));
        }

        // a queue record's text up to its terminating NUL
        static string recordText(byte[] bytes)
        {
            // The record must contain a NUL, because IndexOf returns -1 otherwise and GetString
            // then throws.
            return System.Text.Encoding.UTF8.GetString(bytes, 0, System.Array.IndexOf(bytes, (byte)0));
        }

        [Fact]
        public void ringBufferRefusesTheByteThatWouldFillItAndKeepsWhatItHolds()
        {
            // A capacity of 4 holds only 3 bytes, so the three-byte write fills the buffer.
            var ring = new RingBuffer(4);
            ring.Write(new byte[] { 1, 2, 3 });
            // Assert.Throws needs exactly System.Exception, not a subclass.
            Assert.Throws<System.Exception>(() => ring.Write((byte)4));
            Assert.Equal(3, ring.Count);
            // The failed write removed nothing, so the oldest byte, 1, is still read first.
            Assert.Equal(1, ring.Read());
        }

        [Fact]
        public void aFullStructQueueKeepsItsRecordsAndEndsWithOneErrorRecord()
        {
            SWModules.MessageQueue program = SWModules.MessageQueue.Instance;     // made first, as in Main
            var queue = new StructQueue();      // the records are static: this empties the program's queue
            var record = new StructQueue.qStruct { qRecordType = StructQueue.QRecordType.FLBB, byteArray = new byte[] { (byte)'x' } };
            try
            {
                // 5000 writes overrun the limit, but Count stops at 4096: 4095 data records plus 1
                // error record.
                for (int i = 0; i < 5000; i++)
                    queue.Enqueue(record);
                Assert.Equal(4096, queue.Count);
                for (int i = 0; i < 4095; i++)
                    Assert.NotEqual(StructQueue.QRecordType.StructQueue, queue.Dequeue().qRecordType);
                StructQueue.qStruct error = queue.Dequeue();
                Assert.Equal(StructQueue.QRecordType.StructQueue, error.qRecordType);
                Assert.Equal("Enqueue Error: Queue full", recordText(error.byteArray));
            }
            finally
            {
                // The records are shared, so leaving them would put 4096 stale entries in front of
                // later tests.
                queue.Clear();
            }
        }

        [Fact]
        public void errorHandlerCountsOverADayLongWindowAndQueuesTheWholeLabel()
        {
            SWModules.MessageQueue program = SWModules.MessageQueue.Instance;
            var queue = new StructQueue();
            bool critical = false;
            // The limit is 2 and the window is one day, so both calls fall inside one window; the
            // label includes a non-ASCII 'é'.
            var handler = new ErrorHandler(2, System.TimeSpan.FromDays(1), new System.Text.StringBuilder("Température"),
                ErrorHandler.ErrorType.critical, (o, e) => critical = true);
            try
            {
                handler.logError();
                StructQueue.qStruct error;
                // Other record types may already be queued, so records are skipped until the first
                // Error record.
                do error = queue.Dequeue(); while (error.qRecordType != StructQueue.QRecordType.Error);
                // After one call the count is 1 of 2, and the multibyte 'é' must survive into the
                // record text.
                Assert.Equal("ERROR: Température count = 1 of 2", recordText(error.byteArray));

                handler.logError();
                // The second call reaches the limit of 2 and invokes the critical callback.
                Assert.True(critical);
            }
            finally
            {
                queue.Clear();
            }
        }

        [Fact]
        public void engrLoggerWritesWholeLinesInAFileThatOpensWhileOthersWrite()
        {
            MissionCoreTests.freshLogs();
            string name = HWModules.EngrLogger.fileName.ToString();
            HWModules.EngrLogger.Comment("Température ±0.5 °C");
            // The non-ASCII text and its CRLF ending must appear in the file as whole text.
            Assert.Contains("Température ±0.5 °C\r\n", MissionCoreTests.readLog(".eng"));

            // a line written while another thread opens the next file comes after that file's column names
            var open = new System.Threading.Thread(HWModules.EngrLogger.openNewEngFile);
            open.Start();
            // Waits, with a limit of 5, until the name has changed and the new .eng file exists on
            // disk.
            Assert.True(TestFloat.waitFor(() => HWModules.EngrLogger.fileName.ToString() != name &&
                                                System.IO.File.Exists(HWModules.EngrLogger.fileName + ".eng"), 5));
            // Gives the opening thread time to run on before the comment is written.
            System.Threading.Thread.Sleep(300);
            HWModules.EngrLogger.Comment("written while the file opens");
            open.Join();
            string next = MissionCoreTests.readLog(".eng");
            // The new file still begins with its column header line, so the comment did not land
            // ahead of it.
            Assert.StartsWith("$\tDate\tTime\tState", next);
            Assert.Contains("written while the file opens", next);

            // unmounting after an init that found the volume there, so made no card object
            var card = typeof(HWModules.EngrLogger).GetField("sdCard", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            object mounted = card.GetValue(null);
            try
            {
                // A null card stands for an init that found the volume already mounted, and
                // unMount must not throw in that case. The finally block puts the real object
                // back.
                card.SetValue(null, null);
                HWModules.EngrLogger.unMount();
            }
            finally
            {
                card.SetValue(null, mounted);
            }
        }

        [Fact]
        public void sciLoggerWritesCtdAndCpDataLinesWithoutTheirNul()
        {
            MissionCoreTests.freshLogs();
            System.Func<string, byte[]> record = text =>
            {
                // Each record is padded to byteArrayWidth with zero bytes, like a queue record.
                byte[] bytes = new byte[StructQueue.byteArrayWidth];
                System.Text.Encoding.UTF8.GetBytes(text).CopyTo(bytes, 0);
                return bytes;
            };
            try
            {
                SciLogger.logSciSample(StructQueue.QRecordType.SBE41, record("  12.3456,  10.1234,  35.1234\r\n"));
                // Non-data lines are mixed in with the data lines, but the assertions check only
                // the data lines and the absence of NULs.
                SciLogger.logSciCPData(record("dah\r\n"));
                SciLogger.logSciCPData(record("  85.00,  9.8765,  33.1234,  20\r\n"));
                SciLogger.logSciCPData(record("upload complete\r\n"));
                SciLogger.writeToLog(new System.Text.StringBuilder("end of test"));     // flushes the file
            }
            finally
            {
                SciLogger.endSampleCycle();
                SciLogger.clearSBDWTCPData();
            }
            string text = MissionCoreTests.readLog(".sci");
            Assert.Contains("  12.3456,  10.1234,  35.1234\r\n", text);
            Assert.Contains("  85.00,  9.8765,  33.1234,  20\r\n", text);
            // None of the zero padding from the records may reach the file.
            Assert.Equal(-1, text.IndexOf('\0'));
        }
    }
}
