/*
 * Pure numeric gates for photo request retries and print acceptance; callers supply attempt
 * counts, clock readings and ids, and every timing gate rejects NaN or infinite times.
 */
namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Pure host-decision/fallback policy. Keeping these gates outside Unity rendering makes
    /// the deduplication and retry limits deterministically unit-testable.
    /// </summary>
    internal static class ThreatComputerLifecyclePolicy
    {
        /// <summary>
        /// A cycle allows 3 requests spaced at least 2.5 s apart, followed by a 12 s cooldown
        /// before a new cycle may start.
        /// </summary>
        internal const int MaximumAttemptsPerCycle = 3;
        internal const float RetryIntervalSeconds = 2.5f;
        internal const float RetryCycleCooldownSeconds = 12.0f;
        internal const float PrintReplyTimeoutSeconds = 1.5f;

        /// <summary>
        /// Example: attempts 3, last 10.0, now 22.0 gives true; now 21.9 gives false.
        /// </summary>
        internal static bool MayRestartPhotoCycle(int attempts, float now, float lastAttempt)
        {
            return attempts >= MaximumAttemptsPerCycle &&
                Finite(now) && Finite(lastAttempt) &&
                now - lastAttempt >= RetryCycleCooldownSeconds;
        }

        internal static bool MayRequestPhoto(int attempts, float now, float lastAttempt)
        {
            // Example: attempts 1, last 4.0, now 6.5 gives true, since exactly 2.5 s passes.
            return attempts >= 0 && attempts < MaximumAttemptsPerCycle &&
                Finite(now) && Finite(lastAttempt) &&
                now - lastAttempt >= RetryIntervalSeconds;
        }

        internal static bool AwaitingReply(uint wantedPhotoId, uint inFlightPhotoId,
            float now, float requestedAt)
        {
            // Id 0 means no photo, so it never counts as awaited.
            return wantedPhotoId != 0 && inFlightPhotoId == wantedPhotoId &&
                Finite(now) && Finite(requestedAt) &&
                // If the clock steps backwards, the request is treated as expired
                // instead of wedging the retry forever.
                now >= requestedAt && now - requestedAt < PrintReplyTimeoutSeconds;
        }

        internal static bool ShouldAcceptPrint(uint authoritativePendingId, byte state,
            uint requestedPhotoId, ulong requestedFurnitureId, ulong authoritativeFurnitureId)
        {
            // Only state 1 accepts, and a furniture id of 0 is rejected even when both ids match.
            return state == 1 &&
                authoritativePendingId != 0 && authoritativePendingId == requestedPhotoId &&
                authoritativeFurnitureId != 0 &&
                requestedFurnitureId == authoritativeFurnitureId;
        }

        private static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }
    }
}
