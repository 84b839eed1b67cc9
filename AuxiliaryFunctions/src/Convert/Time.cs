using System.Diagnostics;

namespace AuxiliaryFunctions.Convert
{
    /// <summary>Durations in Stopwatch ticks (Stopwatch.GetTimestamp, Stopwatch.Frequency a second).</summary>
    public static class Time
    {
        public static double FromTicksToMilliseconds(double aTicks)
        {
            return aTicks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>The time from one timestamp to a later one.</summary>
        public static double FromTicksToMilliseconds(long aStartTicks, long aEndTicks)
        {
            return FromTicksToMilliseconds(aEndTicks - aStartTicks);
        }

        public static double FromTicksToMicroseconds(double aTicks)
        {
            return aTicks * 1000000.0 / Stopwatch.Frequency;
        }
    }
}
