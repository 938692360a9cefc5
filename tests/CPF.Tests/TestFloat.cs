using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text;
using SWModules;
using StandIns;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("CPF.Tests.ByClassName", "CPF.Tests")]

namespace CPF.Tests
{
    // What every test shares: the SD folder of the test run, and running the message queue until something holds.
    static class TestFloat
    {
        /// <summary>
        /// One folder per process, so test runs at the same time do not share log files.
        /// </summary>
        public static readonly string SD = Path.Combine(Path.GetTempPath(), "cpf-tests-" + Environment.ProcessId);

        /// <summary>
        /// Runs when the assembly loads, before any test code, so CPF_SD is set before the firmware
        /// is touched.
        /// </summary>
        [ModuleInitializer]
        internal static void setSDFolder()
        {
            Environment.SetEnvironmentVariable("CPF_SD", SD);
        }

        // processes the queue as the main loop does, until the condition holds or the time is up
        public static bool waitFor(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                MessageQueue.Instance.processQ();
                if (condition()) return true;
                Thread.Sleep(50);
            }
            // One last pass after the deadline, so records queued at the end still count.
            MessageQueue.Instance.processQ();
            return condition();
        }
    }

    // A device on a serial port that answers nothing itself: keeps what the firmware wrote, sends what a test types.
    class TestTerminal : SerialDevice
    {
        readonly StringBuilder written = new StringBuilder();

        public string Written { get { lock (written) return written.ToString(); } }

        public void Type(string text) { Send(text); }

        protected override void Received(byte[] data, int offset, int count)
        {
            lock (written)
                for (int i = offset; i < offset + count; i++)
                    if (data[i] != 0) written.Append((char)data[i]);
        }
    }

    // The test classes run in the order of their names, wherever the checkout is: the firmware's static state
    // carries from one class to the next.
    public class ByClassName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // Ordinal, so the order does not depend on the culture.
            return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }
}
