/*
 * Tells whether a captured surface looks unchanged by comparing its byte samples, with a tolerance
 * for small noise.
 */
namespace MemoLex.Core;

public static class HoverSurfaces
{
    public static bool Same(HoverSurface? original, HoverSurface? current)
    {
        if (original is null || current is null ||
            original.Bounds != current.Bounds ||
            original.Samples.Length != current.Samples.Length ||
            original.Samples.Length == 0)
            return false;

        var changedSamples = 0;
        var totalDifference = 0;
        for (var i = 0; i < original.Samples.Length; i++)
        {
            var difference = Math.Abs(
                original.Samples[i] - current.Samples[i]);
            totalDifference += difference;
            if (difference > 18)
                changedSamples++;
        }

        // Allows a mean difference of 4 per sample and at most 6% of samples off by more than 18;
        // with 100 samples, the total must stay at or below 400, with at most 6 changed.
        return totalDifference <= original.Samples.Length * 4 &&
               changedSamples <= original.Samples.Length * 0.06;
    }
}
