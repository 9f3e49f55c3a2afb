namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Test-only: once per game process, rejects one otherwise valid staged view as if
    /// its GPU mask had no visible monster pixels, so the alternate-view retry can be seen
    /// working. It is offered only on the first staged attempt and never again once used.
    /// </summary>
    internal sealed class PhotoZeroVisibleRetryProbe
    {
        // Static so that re-initializing the controller does not re-arm an already fired probe.
        private static bool _used;
        private readonly bool _enabled;

        internal PhotoZeroVisibleRetryProbe(bool enabled) { _enabled = enabled; }

        internal bool IsEnabled { get { return _enabled && !_used; } }

        internal bool ShouldOffer(bool useStaged, int emptyRetries)
        {
            return IsEnabled && useStaged && emptyRetries == 0;
        }

        internal void MarkUsed() { _used = true; }

        /// <summary>
        /// Injection needs a requested probe and a view that passed everything: visible pixels,
        /// all three masks complete, and no GPU or scan failure.
        /// </summary>
        internal static bool CanInjectOnValidView(bool requested, int visiblePixels, bool classDone,
            bool visibleDone, bool physicsDone, bool gpuFailure, bool scanFailure)
        {
            return requested && visiblePixels > 0 && classDone && visibleDone && physicsDone && !gpuFailure && !scanFailure;
        }
    }
}
