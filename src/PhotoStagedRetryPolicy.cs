/*
 * Allows at most one motion replan, and only while total view attempts stay below the normal count
 * plus one.
 */
using System;
namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoStagedRetryPolicy
    {
        internal const int MaximumMotionReplans = 1;
        /// <summary>
        /// The normal count is floored at 1, so 0 gives 2 and 3 gives 4.
        /// </summary>
        internal static int MaximumTotalViewAttempts(int normalViewAttempts) { return Math.Max(1, normalViewAttempts) + 1; }
        internal static bool MayReplanMovedTarget(bool moved, int completedReplans, int attemptedViews, int normalViewAttempts)
        { return moved && completedReplans < MaximumMotionReplans && attemptedViews < MaximumTotalViewAttempts(normalViewAttempts); }
    }
}
