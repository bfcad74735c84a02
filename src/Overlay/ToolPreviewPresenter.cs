/*
 * Shows a preview of the current drawing tool in an overlay. Text tools get a glyph badge with an
 * alignment dot, stroke and shape tools get a sized circle, and any other tool hides the overlay.
 * SetStyle only stores color and opacity for the next UpdateForTool. SetTextAlignment also moves
 * the dot at once while the badge shows. Highlight restarts the fade to full opacity and the hold
 * timer, and may show a feedback badge for one second; two dispatcher timers end these effects.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

internal sealed class ToolPreviewPresenter
{
    private const double IdleOpacity = 1;
    private const double HighlightOpacity = 1;
    /// <summary>
    /// The circle diameter is twice the tool size, capped at this value; for example, size 30 gives
    /// 60 and size 100 gives 180.
    /// </summary>
    private const double MaxVisualPreviewSize = 180;
    private const double PreviewScaleFactor = 2;

    /// <summary>
    /// After a highlight, the hold timer waits this long and then starts a fade lasting
    /// FadeDuration.
    /// </summary>
    private static readonly TimeSpan HighlightHoldDuration = TimeSpan.FromMilliseconds(550);
    private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(260);

    /// <summary>
    /// The outer preview element: Hide collapses it, and FadeTo animates its opacity.
    /// </summary>
    private readonly FrameworkElement _root;
    private readonly Grid _previewCircleHost;
    private readonly System.Windows.Shapes.Ellipse _fillEllipse;
    private readonly System.Windows.Shapes.Ellipse _lightStrokeEllipse;
    private readonly System.Windows.Shapes.Ellipse _darkStrokeEllipse;
    private readonly Border _textBadge;
    private readonly TextBlock _textGlyph;
    private readonly System.Windows.Shapes.Ellipse _alignmentDot;
    private readonly Border _feedbackBadge;
    private readonly TextBlock _feedbackText;
    /// <summary>
    /// Each timer's Tick handler stops its own timer, so each one fires only once per Start.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _highlightTimer;
    private readonly System.Windows.Threading.DispatcherTimer _feedbackTimer;

    /// <summary>
    /// ApplyAlignmentDot maps any value other than Center or Right, including this default, to
    /// left.
    /// </summary>
    private TextAlignmentMode _textAlignment;
    /// <summary>
    /// Pointer has no preview, so Highlight does nothing until UpdateForTool chooses a supported
    /// tool.
    /// </summary>
    private DrawingTool _tool = DrawingTool.Pointer;
    private Color _previewColor = Colors.Red;
    private double _previewOpacity = 1.0;

    public ToolPreviewPresenter(
        FrameworkElement root,
        Grid previewCircleHost,
        System.Windows.Shapes.Ellipse fillEllipse,
        System.Windows.Shapes.Ellipse lightStrokeEllipse,
        System.Windows.Shapes.Ellipse darkStrokeEllipse,
        Border textBadge,
        TextBlock textGlyph,
        System.Windows.Shapes.Ellipse alignmentDot,
        Border feedbackBadge,
        TextBlock feedbackText)
    {
        _root = root;
        _previewCircleHost = previewCircleHost;
        _fillEllipse = fillEllipse;
        _lightStrokeEllipse = lightStrokeEllipse;
        _darkStrokeEllipse = darkStrokeEllipse;
        _textBadge = textBadge;
        _textGlyph = textGlyph;
        _alignmentDot = alignmentDot;
        _feedbackBadge = feedbackBadge;
        _feedbackText = feedbackText;
        _previewCircleHost.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 8,
            ShadowDepth = 0,
            Opacity = 0.45,
            Color = Colors.Black
        };

        _highlightTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = HighlightHoldDuration
        };
        // When the hold ends, the root fades to full opacity over FadeDuration, starting from
        // wherever the earlier animation left it.
        _highlightTimer.Tick += delegate
        {
            _highlightTimer.Stop();
            FadeTo(1.0, FadeDuration);
        };

        _feedbackTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };
        // The feedback badge is hidden one second after the last Highlight that carried text.
        _feedbackTimer.Tick += delegate
        {
            _feedbackTimer.Stop();
            _feedbackBadge.Visibility = Visibility.Collapsed;
        };
    }

    public void UpdateForTool(DrawingTool tool, double size)
    {
        // The tool is stored before the branches because ApplyAlignmentDot and Highlight read
        // _tool.
        _tool = tool;
        if (!SupportsPreview(tool))
        {
            Hide();
            return;
        }

        if (tool is DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel)
        {
            // Text previews use the raw size as a font size clamped to 8–128 without scaling: 200
            // becomes 128, and 4 becomes 8.
            var previewSize = Math.Clamp(size, 8, 128);
            _previewCircleHost.Visibility = Visibility.Collapsed;
            _textBadge.Visibility = Visibility.Visible;
            if (tool is DrawingTool.LabelText or DrawingTool.InputLabel)
            {
                // Label tools fill the badge with the preview color and pick black or white glyph
                // text for contrast.
                _textBadge.Background = new SolidColorBrush(_previewColor) { Opacity = _previewOpacity };
                _textGlyph.Foreground = ResolveLabelTextBrush(_previewColor);
            }
            else
            {
                // Plain text gets an almost transparent white badge (alpha 26 of 255) and puts the
                // preview color on the glyph instead.
                _textBadge.Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
                _textGlyph.Foreground = new SolidColorBrush(_previewColor) { Opacity = _previewOpacity };
            }
            _textGlyph.FontSize = previewSize;
            ApplyAlignmentDot();
            _root.Visibility = Visibility.Visible;
            FadeTo(1.0, TimeSpan.FromMilliseconds(120));
            return;
        }

        _textBadge.Visibility = Visibility.Collapsed;
        _previewCircleHost.Visibility = Visibility.Visible;
        // The fill and both stroke ellipses share one diameter, so the outlines stay matched to
        // the filled circle.
        var visualPreviewSize = Math.Min(size * PreviewScaleFactor, MaxVisualPreviewSize);
        _fillEllipse.Fill = new SolidColorBrush(_previewColor);
        // Opacity is set on the fill ellipse and not on the brush, so the stroke ellipses keep
        // full opacity.
        _fillEllipse.Opacity = _previewOpacity;
        _fillEllipse.Width = visualPreviewSize;
        _fillEllipse.Height = visualPreviewSize;
        _lightStrokeEllipse.Width = visualPreviewSize;
        _lightStrokeEllipse.Height = visualPreviewSize;
        _darkStrokeEllipse.Width = visualPreviewSize;
        _darkStrokeEllipse.Height = visualPreviewSize;
        _previewCircleHost.Width = visualPreviewSize;
        _previewCircleHost.Height = visualPreviewSize;
        _root.Visibility = Visibility.Visible;
        FadeTo(1.0, TimeSpan.FromMilliseconds(120));
    }

    public void SetStyle(Color color, double opacity)
    {
        _previewColor = color;
        // Opacity is clamped to 0..1; nothing is redrawn until the next UpdateForTool.
        _previewOpacity = Math.Clamp(opacity, 0, 1);
    }

    public void SetTextAlignment(TextAlignmentMode alignment)
    {
        _textAlignment = alignment;
        // The dot is only refreshed while the text badge shows; otherwise the next text preview
        // applies the stored alignment.
        if (_textBadge.Visibility == Visibility.Visible)
        {
            ApplyAlignmentDot();
        }
    }

    private void ApplyAlignmentDot()
    {
        _alignmentDot.HorizontalAlignment = _textAlignment switch
        {
            TextAlignmentMode.Center => HorizontalAlignment.Center,
            TextAlignmentMode.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };
        // The dot is white on label tools' colored badge and purple on the plain-text badge.
        _alignmentDot.Fill = _tool is DrawingTool.LabelText or DrawingTool.InputLabel
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(142, 36, 170));
        _alignmentDot.Visibility = Visibility.Visible;
    }

    public void Highlight(string? temporaryFeedback)
    {
        // Highlight is ignored for tools that show no preview.
        if (!SupportsPreview(_tool))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(temporaryFeedback))
        {
            _feedbackText.Text = temporaryFeedback;
            _feedbackBadge.Visibility = Visibility.Visible;
            // Stopping before starting restarts the full one-second interval, so repeated feedback
            // keeps the badge up.
            _feedbackTimer.Stop();
            _feedbackTimer.Start();
        }

        // Stopping the hold timer first means a quick run of highlights delays the slow fade until
        // the last one.
        _highlightTimer.Stop();
        FadeTo(1.0, TimeSpan.FromMilliseconds(80));
        _highlightTimer.Start();
    }

    public void Hide()
    {
        _highlightTimer.Stop();
        _feedbackTimer.Stop();

        _feedbackBadge.Visibility = Visibility.Collapsed;
        _textBadge.Visibility = Visibility.Collapsed;
        _alignmentDot.Visibility = Visibility.Collapsed;
        // Only the root is collapsed; the circle host is reset to visible under it, and
        // UpdateForTool sets both host and badge again anyway.
        _previewCircleHost.Visibility = Visibility.Visible;
        _root.Visibility = Visibility.Collapsed;
    }

    private static bool SupportsPreview(DrawingTool tool)
    {
        return tool is DrawingTool.Pen
            or DrawingTool.Highlighter
            or DrawingTool.Text
            or DrawingTool.LabelText
            or DrawingTool.ArrowPen
            or DrawingTool.ShapeCircle
            or DrawingTool.ShapeRectangle
            or DrawingTool.ShapeMultiPoint
            or DrawingTool.ShapeLine
            or DrawingTool.ShapeArrow
            or DrawingTool.ShapeCircleFilled
            or DrawingTool.ShapeRectangleFilled
            or DrawingTool.ShapeMultiPointFilled
            or DrawingTool.HighlighterMultiPoint
            or DrawingTool.InputLabel;
    }

    private void FadeTo(double targetOpacity, TimeSpan duration)
    {
        // HoldEnd keeps the target opacity after the animation ends, and SnapshotAndReplace starts
        // from the current animated value in place of any running fade.
        var animation = new DoubleAnimation(targetOpacity, duration)
        {
            FillBehavior = FillBehavior.HoldEnd
        };

        _root.BeginAnimation(UIElement.OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }


    private static Brush ResolveLabelTextBrush(Color color)
    {
        // Black text goes on near-white or the app yellow, where white text would be hard to read;
        // white text goes on every other color.
        return IsWhiteOrAppYellow(color) ? Brushes.Black : Brushes.White;
    }

    private static bool IsWhiteOrAppYellow(Color color)
    {
        // Each channel must be at least 245 to count as white.
        var isWhite = color.R >= 245 && color.G >= 245 && color.B >= 245;
        // Each channel must be within 10 of the yellow's channel; for example, (250, 220, 60)
        // matches and gets black text.
        var isAppYellow = Math.Abs(color.R - 0xFD) <= 10 && Math.Abs(color.G - 0xD8) <= 10 && Math.Abs(color.B - 0x35) <= 10;
        return isWhite || isAppYellow;
    }
}
