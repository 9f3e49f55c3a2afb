using System;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Small testable calculations for the frame investigation recorder,
    /// kept separate from Unity.
    /// </summary>
    internal static class PhotoFrameInvestigationWindowMath
    {
        /// <summary>
        /// A threshold of zero or below never reports a stall.
        /// </summary>
        internal static bool IsStall(double elapsedMs, double reportedUnscaledMs, double thresholdMs)
        {
            // Real wall-clock elapsed time is the decisive stall signal; the
            // reported unscaled time does not suppress a long elapsed gap.
            return thresholdMs > 0.0 && elapsedMs >= thresholdMs;
        }

        /// <summary>
        /// A negative pre or post time is clamped to zero, so the window always contains the tick
        /// itself. At a frequency of 10,000,000 and preSeconds 0.5, the window starts 5,000,000
        /// ticks before priorTick.
        /// </summary>
        internal static long FirstTick(long priorTick, double preSeconds, long frequency)
        {
            return priorTick - (long)(Math.Max(0.0, preSeconds) * frequency);
        }

        internal static long LastTick(long currentTick, double postSeconds, long frequency)
        {
            return currentTick + (long)(Math.Max(0.0, postSeconds) * frequency);
        }

        /// <summary>
        /// Both ends are inclusive.
        /// </summary>
        internal static bool Within(long eventTick, long firstTick, long lastTick)
        {
            return eventTick >= firstTick && eventTick <= lastTick;
        }
    }
}
