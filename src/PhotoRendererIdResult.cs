/*
 * Holds the outcome of a renderer-ID image pass: the PNG bytes, renderer and source counts, pixel
 * match tallies, timing, legend and status text.
 */
namespace ThreatDetectionComputer.PhotoPrototype
{
    internal sealed class PhotoRendererIdResult
    {
        internal byte[] ImagePng;
        internal int RendererCount;
        internal int CalibratedSources;
        internal int MatchedPixels;
        internal int AmbiguousPixels;
        internal int UnmatchedPixels;
        internal long RenderMilliseconds;
        internal string Legend = "";
        internal string Status = "not attempted";
    }
}
