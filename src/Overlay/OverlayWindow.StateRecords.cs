/*
 * Declares private data holders nested in OverlayWindow. A MoveToolHistoryEntry pairs two
 * MoveToolSnapshot values. Each snapshot gathers per-stroke MoveToolStrokeState items (which may
 * carry DrawableCornerRadii), the bulk states of the text, post-it, focus and counter tool
 * controllers, and timed stroke and text states. Highlight capture isolation pairs each stroke
 * with its original index and groups the pairs with a flag in a snapshot. Most of these types are
 * records with init-only properties, so an instance is fixed once built and a changed copy comes
 * from a with expression; where a type has both a constructor and a Deconstruct, both take their
 * values in the same order.
 */
namespace QuickPen.App.Overlay
{
  public partial class OverlayWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
  {
    private sealed partial record ShapeTextSnapshot
    {
      /// <summary>
      /// Copy constructor that with expressions on this record call. Each member is copied by plain
      /// assignment, so the new snapshot shares reference-typed values with the original rather
      /// than cloning them, while the Rect Bounds and Color ColorSource structs are copied by
      /// value.
      /// </summary>
      private ShapeTextSnapshot(ShapeTextSnapshot original)
      {
        ElementId = original.ElementId;
        Text = original.Text;
        FontSize = original.FontSize;
        FontId = original.FontId;
        TextColorMode = original.TextColorMode;
        ColorSource = original.ColorSource;
        Bounds = original.Bounds;
      }

      /// <summary>
      /// Lets callers write var (id, text, size, font, mode, color, bounds) = snapshot. Binding is
      /// by position, so reordering these out parameters changes what every such deconstruction
      /// site receives.
      /// </summary>
      public void Deconstruct(out System.Guid ElementId, out string Text, out double FontSize, out QuickPen.App.Domain.DrawingFontId FontId, out int TextColorMode, out System.Windows.Media.Color ColorSource, out System.Windows.Rect Bounds)
      {
        ElementId = this.ElementId;
        Text = this.Text;
        FontSize = this.FontSize;
        FontId = this.FontId;
        TextColorMode = this.TextColorMode;
        ColorSource = this.ColorSource;
        Bounds = this.Bounds;
      }
    }

    /// <summary>
    /// Holds X then Y as 32-bit integers. A C# struct's default sequential layout keeps that field
    /// order in memory.
    /// </summary>
    private struct NativePoint
    {
      public int X;

      public int Y;

      public NativePoint(int x, int y)
      {
        X = x;
        Y = y;
      }
    }

    /// <summary>
    /// Pairs a stroke with an integer index. Record value equality compares both members, so two
    /// entries holding the same stroke at different indexes are unequal.
    /// </summary>
    private sealed record HighlightCaptureIsolationEntry
    {
      public HighlightCaptureIsolationEntry(System.Windows.Ink.Stroke Stroke, int OriginalIndex)
      {
        this.Stroke = Stroke;
        this.OriginalIndex = OriginalIndex;
      }

      public System.Windows.Ink.Stroke Stroke {
        init;
        get;
      }

      public int OriginalIndex {
        init;
        get;
      }

      /// <summary>
      /// Enables var (stroke, index) = entry, in constructor order.
      /// </summary>
      public void Deconstruct(out System.Windows.Ink.Stroke Stroke, out int OriginalIndex)
      {
        Stroke = this.Stroke;
        OriginalIndex = this.OriginalIndex;
      }
    }

    /// <summary>
    /// A plain class rather than a record, so two snapshots compare by reference. The entries list
    /// is stored as passed, so later changes to a mutable list handed in show through Entries.
    /// </summary>
    private sealed class HighlightCaptureIsolationSnapshot
    {
      /// <summary>
      /// Both values are fixed here, because the properties are get-only.
      /// </summary>
      public HighlightCaptureIsolationSnapshot(System.Collections.Generic.IReadOnlyList<HighlightCaptureIsolationEntry> entries, bool visualsSuppressed)
      {
        Entries = entries;
        VisualsSuppressed = visualsSuppressed;
      }

      public System.Collections.Generic.IReadOnlyList<HighlightCaptureIsolationEntry> Entries {
        get;
      }

      public bool VisualsSuppressed {
        get;
      }
    }

    /// <summary>
    /// Holds the state before and after one move-tool change as a pair of snapshots.
    /// </summary>
    private sealed record MoveToolHistoryEntry
    {
      public MoveToolHistoryEntry(MoveToolSnapshot Before, MoveToolSnapshot After)
      {
        this.Before = Before;
        this.After = After;
      }

      public MoveToolSnapshot Before {
        init;
        get;
      }

      public MoveToolSnapshot After {
        init;
        get;
      }

      public void Deconstruct(out MoveToolSnapshot Before, out MoveToolSnapshot After)
      {
        Before = this.Before;
        After = this.After;
      }
    }

    /// <summary>
    /// Synthesized record equality compares the list properties with the list objects' own Equals.
    /// For List and arrays that is reference identity, so snapshots with equal contents in separate
    /// lists are unequal.
    /// </summary>
    private sealed record MoveToolSnapshot
    {
      public System.Collections.Generic.IReadOnlyList<MoveToolStrokeState> Strokes {
        init;
        get;
      }

      public TextToolController.TextBulkState TextState {
        init;
        get;
      }

      public PostItToolController.PostItBulkState PostItState {
        init;
        get;
      }

      public FocusToolController.FocusBulkState FocusState {
        init;
        get;
      }

      public CounterToolController.CounterBulkState CounterState {
        init;
        get;
      }

      public System.Collections.Generic.IReadOnlyList<MoveToolTimedStrokeElementState> TimedStrokes {
        init;
        get;
      }

      public System.Collections.Generic.IReadOnlyList<MoveToolTimedTextState> TimedTexts {
        init;
        get;
      }

      /// <summary>
      /// The parameter order must stay in step with Deconstruct below, because positional callers
      /// rely on both matching.
      /// </summary>
      public MoveToolSnapshot(System.Collections.Generic.IReadOnlyList<MoveToolStrokeState> Strokes, TextToolController.TextBulkState TextState, PostItToolController.PostItBulkState PostItState, FocusToolController.FocusBulkState FocusState, CounterToolController.CounterBulkState CounterState, System.Collections.Generic.IReadOnlyList<MoveToolTimedStrokeElementState> TimedStrokes, System.Collections.Generic.IReadOnlyList<MoveToolTimedTextState> TimedTexts)
      {
        this.Strokes = Strokes;
        this.TextState = TextState;
        this.PostItState = PostItState;
        this.FocusState = FocusState;
        this.CounterState = CounterState;
        this.TimedStrokes = TimedStrokes;
        this.TimedTexts = TimedTexts;
      }

      public void Deconstruct(out System.Collections.Generic.IReadOnlyList<MoveToolStrokeState> Strokes, out TextToolController.TextBulkState TextState, out PostItToolController.PostItBulkState PostItState, out FocusToolController.FocusBulkState FocusState, out CounterToolController.CounterBulkState CounterState, out System.Collections.Generic.IReadOnlyList<MoveToolTimedStrokeElementState> TimedStrokes, out System.Collections.Generic.IReadOnlyList<MoveToolTimedTextState> TimedTexts)
      {
        Strokes = this.Strokes;
        TextState = this.TextState;
        PostItState = this.PostItState;
        FocusState = this.FocusState;
        CounterState = this.CounterState;
        TimedStrokes = this.TimedStrokes;
        TimedTexts = this.TimedTexts;
      }
    }

    /// <summary>
    /// Stores one stroke alongside its point collection, drawing attributes and optional shape-text
    /// colour as an ARGB integer.
    /// </summary>
    private sealed record MoveToolStrokeState
    {
      public System.Windows.Ink.Stroke Stroke {
        init;
        get;
      }

      public System.Windows.Input.StylusPointCollection Points {
        init;
        get;
      }

      public System.Windows.Ink.DrawingAttributes Attributes {
        init;
        get;
      }

      public System.Nullable<int> ShapeTextColorArgb {
        init;
        get;
      }

      public System.Collections.Generic.IReadOnlyList<System.Windows.Point> BasePath {
        init;
        get;
      }

      public DrawableCornerRadii CornerRadii {
        init;
        get;
      }

      /// <summary>
      /// BasePath and CornerRadii default to null, so callers can pass only the first four
      /// arguments when a stroke has neither.
      /// </summary>
      public MoveToolStrokeState(System.Windows.Ink.Stroke Stroke, System.Windows.Input.StylusPointCollection Points, System.Windows.Ink.DrawingAttributes Attributes, System.Nullable<int> ShapeTextColorArgb, System.Collections.Generic.IReadOnlyList<System.Windows.Point>? BasePath = null, DrawableCornerRadii? CornerRadii = null)
      {
        this.Stroke = Stroke;
        this.Points = Points;
        this.Attributes = Attributes;
        this.ShapeTextColorArgb = ShapeTextColorArgb;
        this.BasePath = BasePath;
        this.CornerRadii = CornerRadii;
      }

      /// <summary>
      /// Returns the six values in constructor order. BasePath and CornerRadii may come out null.
      /// </summary>
      public void Deconstruct(out System.Windows.Ink.Stroke Stroke, out System.Windows.Input.StylusPointCollection Points, out System.Windows.Ink.DrawingAttributes Attributes, out System.Nullable<int> ShapeTextColorArgb, out System.Collections.Generic.IReadOnlyList<System.Windows.Point>? BasePath, out DrawableCornerRadii? CornerRadii)
      {
        Stroke = this.Stroke;
        Points = this.Points;
        Attributes = this.Attributes;
        ShapeTextColorArgb = this.ShapeTextColorArgb;
        BasePath = this.BasePath;
        CornerRadii = this.CornerRadii;
      }
    }

    /// <summary>
    /// Four corner values in clockwise order starting at the top left.
    /// </summary>
    private sealed record DrawableCornerRadii
    {
      public double TopLeft {
        init;
        get;
      }

      public double TopRight {
        init;
        get;
      }

      public double BottomRight {
        init;
        get;
      }

      public double BottomLeft {
        init;
        get;
      }

      /// <summary>
      /// The parameter order is clockwise, so new DrawableCornerRadii(4, 4, 0, 0) sets TopLeft and
      /// TopRight to 4 and both bottom corners to 0.
      /// </summary>
      public DrawableCornerRadii(double TopLeft, double TopRight, double BottomRight, double BottomLeft)
      {
        this.TopLeft = TopLeft;
        this.TopRight = TopRight;
        this.BottomRight = BottomRight;
        this.BottomLeft = BottomLeft;
      }

      public void Deconstruct(out double TopLeft, out double TopRight, out double BottomRight, out double BottomLeft)
      {
        TopLeft = this.TopLeft;
        TopRight = this.TopRight;
        BottomRight = this.BottomRight;
        BottomLeft = this.BottomLeft;
      }
    }

    private sealed partial record MoveToolTimedStrokeElementState
    {
      public System.Collections.Generic.IReadOnlyList<MoveToolTimedStrokeState> Strokes {
        init;
        get;
      }

      public System.DateTime CommittedAtUtc {
        init;
        get;
      }

      /// <summary>
      /// Every value except DirectionalWipe must be supplied. DirectionalWipe is false when
      /// omitted, so existing four- and five-argument calls keep that behaviour.
      /// </summary>
      public MoveToolTimedStrokeElementState(System.Collections.Generic.IReadOnlyList<MoveToolTimedStrokeState> Strokes, System.DateTime CommittedAtUtc, System.TimeSpan Lifetime, System.TimeSpan FadeDuration, bool IsExpiring, bool DirectionalWipe = false)
      {
        this.Strokes = Strokes;
        this.CommittedAtUtc = CommittedAtUtc;
        this.Lifetime = Lifetime;
        this.FadeDuration = FadeDuration;
        this.IsExpiring = IsExpiring;
        this.DirectionalWipe = DirectionalWipe;
      }
    }
  }
}
