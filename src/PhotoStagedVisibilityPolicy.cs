/*
 * Rules for views that show no monster pixels: when an empty result counts as verified, whether a
 * retry fits, and how to label the cause.
 */
namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoStagedVisibilityPolicy
    {
        internal const int MaximumEmptyViewRetries = 2;
        internal const string ZeroVisiblePrefix = "i36 ZERO_VISIBLE_MONSTER_PIXELS";
        internal static bool IsVerifiedEmpty(int visiblePixels, bool completed, bool hasFailure)
        { return completed && !hasFailure && visiblePixels == 0; }
        /// <summary>
        /// Allows retry counts 0 and 1 only, and needs more than half a second left. With a timeout
        /// of 5 and 4.6 elapsed, 0.4 remains and no retry follows.
        /// </summary>
        internal static bool MayRetryEmpty(int retryCount, float elapsedSeconds, float timeoutSeconds)
        { return retryCount >= 0 && retryCount < MaximumEmptyViewRetries && elapsedSeconds >= 0f && timeoutSeconds - elapsedSeconds > 0.5f; }
        /// <summary>
        /// Monster pixels in an enemy-only render but none in the full view point to occlusion.
        /// </summary>
        internal static string ClassifyEmpty(int enemyOnlyPixels, bool diagnosticCompleted)
        {
            if (!diagnosticCompleted) return "diagnostic-unavailable";
            return enemyOnlyPixels > 0 ? "environment-occluded" : "enemy-not-drawn-or-out-of-frame";
        }
    }
}
