// Stands in for the NETMF host: Microsoft.SPOT (Debug, ExecutionConstraint, ConstraintException).
using System;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.Error.WriteLine(text);
        }

        // Returns the free memory, as NETMF does; a forced run collects first.
        public static uint GC(bool force)
        {
            if (force) System.GC.Collect();
            long free = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - System.GC.GetTotalMemory(false);
            return free > uint.MaxValue ? uint.MaxValue : (uint)Math.Max(0, free);
        }
    }

    // Holds the installed time limit; -1 uninstalls. A plain stand-in: the limit is kept, not enforced.
    public static class ExecutionConstraint
    {
        public static int Timeout { get; private set; } = -1;

        public static void Install(int timeout, int priority)
        {
            Timeout = timeout;
        }
    }

    public class ConstraintException : Exception
    {
    }
}
