/*
 * Declares the private record and class shapes the overlay uses to describe strokes built in code
 * and to track ink and text that expire over time. The two spec structs carry a point path,
 * drawing attributes and dash or fill flags for a generated stroke. TimedStrokeElement groups
 * strokes committed together with their lifetime and fade length, and derives when fading begins
 * and when the group expires. WipeSegment and TimedStroke each keep a stroke's starting alpha
 * alongside the stroke.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Overlay;
using Cursors = System.Windows.Input.Cursors;
using DrawingColor = System.Drawing.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using MouseButton = System.Windows.Input.MouseButton;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Key = System.Windows.Input.Key;
using Polyline = System.Windows.Shapes.Polyline;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    private readonly record struct SyntheticStrokeSpec(
        IReadOnlyList<Point> Path,
        DrawingAttributes Attributes,
        bool DashEligible = true,
        bool IsDashed = false,
        bool HasSolidFill = false,
        bool IsSolidFillProxy = false,
        IReadOnlyList<Point>? SourcePath = null,
        IReadOnlyList<Point>? BasePath = null);



    private readonly record struct LinearShapeStrokeSpec(
        IReadOnlyList<Point> Path,
        IReadOnlyList<Point> SourcePath,
        IReadOnlyList<Point> BasePath,
        DrawingAttributes Attributes,
        bool DashEligible,
        bool IsDashed,
        Point? CurveControlPoint);



    private sealed class TimedStrokeElement(
        List<TimedStroke> strokes,
        DateTime committedAtUtc,
        TimeSpan lifetime,
        TimeSpan fadeDuration)
    {
        public List<TimedStroke> Strokes { get; } = strokes;

        public DateTime CommittedAtUtc { get; } = committedAtUtc;

        public TimeSpan Lifetime { get; } = lifetime;

        public TimeSpan FadeDuration { get; } = fadeDuration;

        public bool IsExpiring { get; set; }

        public bool DirectionalWipe { get; init; }

        public bool WipeStarted { get; set; }

        public bool UniformFade { get; set; }

        /// <summary>
        /// Segments has no initializer, so it stays null until code assigns a list.
        /// </summary>
        public List<WipeSegment> Segments { get; set; }

        /// <summary>
        /// Fading begins FadeDuration before expiry: with a lifetime of 10 s and a fade of 2 s, a
        /// group committed at T starts fading at T+8 s and expires at T+10 s. A fade longer than
        /// the lifetime puts the fade start before the commit time.
        /// </summary>
        public DateTime FadeStartUtc => CommittedAtUtc + (Lifetime - FadeDuration);

        public DateTime ExpiresAtUtc => CommittedAtUtc + Lifetime;
    }

    private sealed class WipeSegment(Stroke stroke, byte baseAlpha, double arcMid)
    {
        public Stroke Stroke { get; } = stroke;

        public byte BaseAlpha { get; } = baseAlpha;

        public double ArcMid { get; } = arcMid;

        public bool Removed { get; set; }
    }

    private sealed record TimedStroke
    {
        public TimedStroke(Stroke stroke, byte baseAlpha)
        {
            Stroke = stroke;
            BaseAlpha = baseAlpha;
            // Clone copies the stylus points at construction, so later edits to the stroke's
            // points leave OriginalPoints unchanged.
            OriginalPoints = stroke.StylusPoints.Clone();
        }

        public Stroke Stroke { get; }

        public byte BaseAlpha { get; }

        public StylusPointCollection OriginalPoints { get; }
    }

    private sealed record TimedTextElement(Guid ElementId, DateTime ExpiresAtUtc);
}
