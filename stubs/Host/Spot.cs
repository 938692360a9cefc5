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

    // A plain stand-in: the time limit is not enforced.
    public static class ExecutionConstraint
    {
        public static void Install(int timeout, int priority)
        {
        }
    }

    public class ConstraintException : Exception
    {
    }
}
