using System.Threading;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    // PLACEHOLDER: replaced by the real implementation (issue 7).
    internal static class PhotoMonsterPixelation
    {
        internal struct Result { internal int ChangedPixels, StronglyChangedPixels, MixedBlocks; internal bool Applied; }

        internal static Result ApplyInPlace(Color32[] pixels, Color32[] visibleMask, Color32[] classPixels, int width, int height, int blockSize, float strength, CancellationToken cancel)
        { return new Result(); }
    }
}
