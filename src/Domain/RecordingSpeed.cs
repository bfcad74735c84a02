/*
 * Defines the allowed playback speed multipliers from 0.25x to 16x. It clamps any input into that
 * range, snaps it to the nearest listed option, and formats labels.
 */
using System.Globalization;

namespace QuickPen.App.Domain;

public static class RecordingSpeed
{
    public const float Default = 1f;
    public const float Minimum = 0.25f;
    public const float Maximum = 16f;

    public static readonly float[] Options =
    [
        0.25f,
        0.50f,
        0.75f,
        1f,
        2f,
        4f,
        8f,
        16f
    ];

    public static float Clamp(float multiplier)
    {
        // NaN, zero and negatives fall back to 1, while positive infinity clamps to 16.
        if (float.IsNaN(multiplier) || multiplier <= 0)
        {
            return Default;
        }

        return Math.Clamp(multiplier, Minimum, Maximum);
    }

    public static float Normalize(float multiplier)
    {
        var clamped = Clamp(multiplier);
        var nearest = Options[0];
        var nearestDelta = Math.Abs(clamped - nearest);

        foreach (var option in Options)
        {
            var delta = Math.Abs(clamped - option);
            // Strict less-than keeps the earlier, smaller option on ties: 1.5 lies midway between
            // 1 and 2 and becomes 1, and 3 becomes 2.
            if (delta < nearestDelta)
            {
                nearest = option;
                nearestDelta = delta;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Up to three decimals in invariant culture: 0.25 gives "0.25x" and 2 gives "2x".
    /// </summary>
    public static string FormatLabel(float multiplier)
        => multiplier.ToString("0.###", CultureInfo.InvariantCulture) + "x";
}
