/*
 * Enables the GHI hardware watchdog with a 15-second timeout and runs a background thread that
 * resets its counter only while the main thread keeps calling setLastCycleTime. If more than 30
 * seconds of machine time pass since the last call, the thread stops resetting the counter and
 * only logs a timeout, letting the hardware watchdog expire.
 */
namespace CPF
{
    using System;
    using System.IO.Ports;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;

    class WatchDog
    {
        private static Thread watchDogThread = new Thread(watchDogHandler);
        private static bool watchDogStarted = false;
        private static int wdTimeout = 15000; //watchDog timeout in ms
        private static TimeSpan lastCycleTime = new TimeSpan();
        private static TimeSpan mainThreadWDTimeout = new TimeSpan(0, 0, 30);
        private static StringBuilder sbTemp = new StringBuilder(128);
        public static void startWatchdog()
        {
            // Ensures the hardware watchdog is enabled and the handler thread started at most
            // once.
            if (watchDogStarted == false)
            {
                GHI.Processor.Watchdog.Enable(wdTimeout);
                watchDogThread = new Thread(new ThreadStart(watchDogHandler));
                watchDogStarted = true;
                watchDogThread.Start();
            }
        }
        /// <summary>
        /// Synchronized on a static method locks on the type, so writes to lastCycleTime are
        /// serialized.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void setLastCycleTime()
        {

            lastCycleTime = Utility.GetMachineTime();
        }
        public static void watchDogHandler()
        {
            while (true)
            {

                sbTemp.Clear();
                sbTemp.Append("Watchdog Thread ");
                sbTemp.Append(DateTime.Now.ToString());
                sbTemp.Append(" Watch dog handler main thread last cycle time = ");
                sbTemp.Append(lastCycleTime.ToString());
                Debug.Print(sbTemp.ToString());
                // lastCycleTime starts at zero, so if setLastCycleTime is never called, this is
                // true once machine uptime passes 30 seconds.
                if (Utility.GetMachineTime() - lastCycleTime > mainThreadWDTimeout)
                {
                    sbTemp.Clear();
                    sbTemp.Append("Watchdog Thread ");
                    sbTemp.Append(DateTime.Now.ToString());
                    sbTemp.Append(" Main thread timout occurred");
                    Debug.Print(sbTemp.ToString());
                }
                else
                {

                    GHI.Processor.Watchdog.ResetCounter();
                    sbTemp.Clear();
                    sbTemp.Append("Watchdog Thread ");
                    sbTemp.Append(DateTime.Now.ToString());
                    sbTemp.Append(" Reset the watchDog");
                    Debug.Print(sbTemp.ToString());
                }
                // Sleeps 10000 ms, leaving a 5-second margin before the 15000 ms hardware timeout.
                Thread.Sleep(wdTimeout - 5000);
            }
        }
    }
}
