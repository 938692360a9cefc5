using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using SWModules;

namespace CPF.Tests
{
    // What every test shares: the SD folder of the test run, and running the message queue until something holds.
    static class TestFloat
    {
        public static readonly string SD = Path.Combine(Path.GetTempPath(), "cpf-tests-" + Environment.ProcessId);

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
            MessageQueue.Instance.processQ();
            return condition();
        }
    }
}
