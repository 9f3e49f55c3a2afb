/*
 * Pure helpers that turn raw values into 0–1 units and waveform parameters. Unit scales by a
 * reference, caps at 1 and treats bad input as 0; Smooth eases toward a target by elapsed time;
 * Frequency and Amplitude map unit inputs onto linear ranges.
 */
using System;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class ThreatComputerWaveformMath
    {
        internal const float DefaultCountReference = 10f;
        internal const float DefaultPowerReference = 20f;
        internal const int CountReferencePresetRevision = 1;

        internal static bool ShouldMigrateCountReference(int revision, float savedReference)
        {
            // True only for data saved before revision 1 that still holds exactly 8, so a value
            // the user changed is kept.
            return revision < CountReferencePresetRevision && savedReference == 8f;
        }

        internal static float Unit(float value, float reference)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) return 0f;
            if (float.IsNaN(reference) || reference <= 0f) return 0f;
            return Math.Min(1f, value / reference);
        }

        internal static float Smooth(float previous, float target, float elapsed, float seconds)
        {
            if (float.IsNaN(previous) || float.IsInfinity(previous)) previous = 0f;
            if (float.IsNaN(target) || float.IsInfinity(target)) target = 0f;
            if (elapsed <= 0f) return previous;
            if (seconds <= 0.0001f) return target;
            // With elapsed equal to seconds the value moves about 63% of the way; the ratio is
            // capped at 10, so a long gap lands almost on the target.
            double a = 1d - Math.Exp(-Math.Min(10d, elapsed / seconds));
            return previous + (target - previous) * (float)a;
        }

        internal static float Frequency(float count01)
        {
            // Example: 0 gives 0.65, and 1 or more gives 3.75.
            return 0.65f + 3.10f * Unit(count01, 1f);
        }

        internal static float Amplitude(float power01)
        {
            return 0.035f + 0.80f * Unit(power01, 1f);
        }
    }
}
