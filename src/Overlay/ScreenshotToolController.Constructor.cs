/*
 * Sets up the screenshot and recording overlay controller: the constructor stores the WPF elements
 * it is handed, builds its own extra visuals on the shared canvas, and attaches handler methods to
 * the buttons and text boxes. Clicks and keys run those handlers; the public events at the end are
 * how the controller reports to its owner, and in this file only RecordingControlsClicked is
 * raised. Two dispatcher timers are created here but started elsewhere: one batches drag redraws
 * and one polls auto capture. The read-only properties derive their answers from the session
 * state, the mode, the recording state and the fields declared below.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Recording;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    private readonly WindowSelectionSuggestionProvider _windowSuggestionProvider = new();
    /// <summary>
    /// Filled by the constructor with one rectangle for each ScreenshotHandle value except None and
    /// Inside; Inside and None therefore never have an entry.
    /// </summary>
    private readonly Dictionary<ScreenshotHandle, Rectangle> _handles = [];
    /// <summary>
    /// These four arrays hold five entries each and start with null slots; the constructor only
    /// calls InitializeSelectionWheelRows after the wheel panel exists.
    /// </summary>
    private readonly Border[] _selectionWheelRows = new Border[5];
    private readonly TextBlock[] _selectionWheelRowText = new TextBlock[5];
    private readonly TranslateTransform[] _selectionWheelRowTranslate = new TranslateTransform[5];
    private readonly ScaleTransform[] _selectionWheelRowScale = new ScaleTransform[5];
    /// <summary>
    /// Rect.Empty stands for "no selection"; HasFrozenCaptureSelection also requires
    /// ScreenshotSelectionMath.IsRenderableSelection to accept the rectangle.
    /// </summary>
    private Rect _selectionGlobal = Rect.Empty;
    private Rect _suggestedGlobal = Rect.Empty;
    private IReadOnlyList<SelectionSuggestion> _baseSuggestions = [];
    private IReadOnlyList<SelectionSuggestion> _expandedSuggestions = [];
    private Rect _resizeStartRect = Rect.Empty;
    /// <summary>
    /// Rect.Empty here means no click suggestion is waiting.
    /// </summary>
    private Rect _pendingClickSuggestion = Rect.Empty;
    /// <summary>
    /// All three flags start true, so a new controller allows selection editing, treats the pointer
    /// tool as active and keeps the screen freeze locked.
    /// </summary>
    private bool _isSelectionEditable = true;
    private bool _isPointerToolActive = true;
    private bool _isScreenFreezeLocked = true;
    private TimeSpan _recordedDuration = TimeSpan.Zero;
    private VideoRecordingZoomLevel _recordingZoomLevel = VideoRecordingZoomLevel.Zoom1x;
    private float _recordingSpeed = 1f;
    private Rect _lastRenderedSelectionGlobal = Rect.Empty;
    private Rect _lastRenderedSuggestedGlobal = Rect.Empty;
    private Size _recordingControlsCachedSize = Size.Empty;
    private string _recordingControlsLayoutSignature = string.Empty;
    /// <summary>
    /// Keyed by an integer slot, so storing a second bookmark under the same slot replaces the
    /// first.
    /// </summary>
    private readonly Dictionary<int, CaptureBookmarkEntry> _fixedBookmarks = [];
    private readonly List<CaptureBookmarkEntry> _recentBookmarks = [];
    private readonly List<SelectionWheelItem> _selectionWheelItems = [];
    /// <summary>
    /// -1 means no wheel item is selected.
    /// </summary>
    private int _selectionWheelSelectedIndex = -1;
    private string _selectionWheelRenderSignature = string.Empty;
    private bool _isRecordingCursorCaptureEnabled = true;
    private VideoRecordingQuality _recordingVideoQuality = VideoRecordingQuality.High;
    /// <summary>
    /// A bare count; its unit is switched separately by ToggleAutoCaptureIntervalUnit.
    /// </summary>
    private int _autoCaptureIntervalValue = 5;
    /// <summary>
    /// DateTime.MinValue is earlier than any real UTC time.
    /// </summary>
    private DateTime _autoCaptureNextDueAtUtc = DateTime.MinValue;

    /// <summary>
    /// Takes the overlay's elements plus two coordinate converters; globalPixelsToWindowDip is
    /// handed to the magnifier as well as stored, while windowDipToGlobalPixels is only stored.
    /// </summary>
    public ScreenshotToolController(
        Canvas layer,
        Rectangle maskTop,
        Rectangle maskLeft,
        Rectangle maskRight,
        Rectangle maskBottom,
        Rectangle outerBorder,
        Rectangle innerBorder,
        Rectangle suggestedOuterBorder,
        Rectangle suggestedInnerBorder,
        Border selectionSizeBadgePanel,
        TextBlock selectionSizeBadgeText,
        Border magnifierHost,
        Image magnifierImage,
        Rectangle magnifierCenterPixel,
        Border recordingControlsPanel,
        Border recordingControlsContentHost,
        Button recordingControlsCollapseToggleButton,
        Button recordingStartButton,
        Button recordingMultiCaptureButton,
        Button recordingAutoToggleButton,
        Button recordingFreezeToggleButton,
        Button recordingResumeButton,
        Button recordingPauseButton,
        Button recordingCaptureCursorButton,
        Button recordingCaptureAudioButton,
        Button recordingCaptureMicrophoneButton,
        Button recordingVideoQualityButton,
        Button recordingStopButton,
        Button recordingCancelButton,
        Button recordingSavedSelectionDeleteButton,
        StackPanel recordingAutoRow,
        Button recordingAutoIntervalDownButton,
        Button recordingAutoIntervalUpButton,
        TextBox recordingAutoIntervalTextBox,
        Button recordingAutoUnitButton,
        Button recordingAutoStartButton,
        Button recordingAutoStopButton,
        TextBlock recordingAutoStatusText,
        Button recordingZoom1xButton,
        Button recordingZoom2xButton,
        Button recordingZoom3xButton,
        Button recordingZoom4xButton,
        StackPanel recordingZoomRow,
        Rectangle recordingZoomGuide,
        Button recordingSpeedButton,
        StackPanel recordingSpeedRow,
        Button recordingSpeed025xButton,
        Button recordingSpeed05xButton,
        Button recordingSpeed075xButton,
        Button recordingSpeed1xButton,
        Button recordingSpeed2xButton,
        Button recordingSpeed4xButton,
        Button recordingSpeed8xButton,
        Button recordingSpeed16xButton,
        StackPanel bookmarkEditorRow,
        TextBlock bookmarkSlotPrefixText,
        TextBox bookmarkNameTextBox,
        Button bookmarkDeleteButton,
        TextBlock recordingModeLabel,
        TextBlock recordingTimerText,
        Func<Point, Point> windowDipToGlobalPixels,
        Func<Point, Point> globalPixelsToWindowDip)
    {
        _layer = layer;
        _maskTop = maskTop;
        _maskLeft = maskLeft;
        _maskRight = maskRight;
        _maskBottom = maskBottom;
        _outerBorder = outerBorder;
        _innerBorder = innerBorder;
        _suggestedOuterBorder = suggestedOuterBorder;
        _suggestedInnerBorder = suggestedInnerBorder;
        // The badge and the magnifier wrap the passed elements; the magnifier also receives the
        // layer and the pixel-to-DIP converter.
        _selectionSizeBadge = new SelectionSizeBadge(selectionSizeBadgePanel, selectionSizeBadgeText);
        _magnifier = new CaptureMagnifierRenderer(
            layer,
            magnifierHost,
            magnifierImage,
            magnifierCenterPixel,
            globalPixelsToWindowDip);
        _recordingControlsPanel = recordingControlsPanel;
        _recordingControlsContentHost = recordingControlsContentHost;
        _recordingControlsCollapseToggleButton = recordingControlsCollapseToggleButton;
        _recordingStartButton = recordingStartButton;
        _recordingMultiCaptureButton = recordingMultiCaptureButton;
        _recordingAutoToggleButton = recordingAutoToggleButton;
        _recordingFreezeToggleButton = recordingFreezeToggleButton;
        _recordingResumeButton = recordingResumeButton;
        _recordingPauseButton = recordingPauseButton;
        _recordingCaptureCursorButton = recordingCaptureCursorButton;
        _recordingCaptureAudioButton = recordingCaptureAudioButton;
        _recordingCaptureMicrophoneButton = recordingCaptureMicrophoneButton;
        _recordingVideoQualityButton = recordingVideoQualityButton;
        _recordingStopButton = recordingStopButton;
        _recordingCancelButton = recordingCancelButton;
        _recordingSavedSelectionDeleteButton = recordingSavedSelectionDeleteButton;
        _recordingAutoRow = recordingAutoRow;
        _recordingAutoIntervalDownButton = recordingAutoIntervalDownButton;
        _recordingAutoIntervalUpButton = recordingAutoIntervalUpButton;
        _recordingAutoIntervalTextBox = recordingAutoIntervalTextBox;
        _recordingAutoUnitButton = recordingAutoUnitButton;
        _recordingAutoStartButton = recordingAutoStartButton;
        _recordingAutoStopButton = recordingAutoStopButton;
        _recordingAutoStatusText = recordingAutoStatusText;
        _recordingZoom1xButton = recordingZoom1xButton;
        _recordingZoom2xButton = recordingZoom2xButton;
        _recordingZoom3xButton = recordingZoom3xButton;
        _recordingZoom4xButton = recordingZoom4xButton;
        _recordingZoomRow = recordingZoomRow;
        _recordingZoomGuide = recordingZoomGuide;
        _recordingSpeedButton = recordingSpeedButton;
        _recordingSpeedRow = recordingSpeedRow;
        _recordingSpeed025xButton = recordingSpeed025xButton;
        _recordingSpeed05xButton = recordingSpeed05xButton;
        _recordingSpeed075xButton = recordingSpeed075xButton;
        _recordingSpeed1xButton = recordingSpeed1xButton;
        _recordingSpeed2xButton = recordingSpeed2xButton;
        _recordingSpeed4xButton = recordingSpeed4xButton;
        _recordingSpeed8xButton = recordingSpeed8xButton;
        _recordingSpeed16xButton = recordingSpeed16xButton;
        _bookmarkEditorRow = bookmarkEditorRow;
        _bookmarkSlotPrefixText = bookmarkSlotPrefixText;
        _bookmarkNameTextBox = bookmarkNameTextBox;
        _bookmarkDeleteButton = bookmarkDeleteButton;
        _recordingModeLabel = recordingModeLabel;
        _recordingTimerText = recordingTimerText;
        // The cast yields null when the timer text's parent is not a Border, so
        // _recordingTimerContainer can be null.
        _recordingTimerContainer = _recordingTimerText.Parent as Border;
        _windowDipToGlobalPixels = windowDipToGlobalPixels;
        _globalPixelsToWindowDip = globalPixelsToWindowDip;
        // The current process id is read once and kept for the controller's lifetime.
        _currentProcessId = Environment.ProcessId;

        // The selected region gets a near-opaque light line (alpha 230) with dashLength 0 paired
        // with a dark line at dashLength 4; the suggested region uses the same colors at alpha 77,
        // about 30 percent (77/255), so it reads as a fainter hint.
        ConfigureDashedBorder(_outerBorder, Color.FromArgb(230, 255, 255, 255), strokeThickness: 2, dashLength: 0);
        ConfigureDashedBorder(_innerBorder, Color.FromArgb(230, 15, 15, 15), strokeThickness: 1, dashLength: 4);
        ConfigureDashedBorder(_suggestedOuterBorder, Color.FromArgb(77, 255, 255, 255), strokeThickness: 1.5, dashLength: 0);
        ConfigureDashedBorder(_suggestedInnerBorder, Color.FromArgb(77, 15, 15, 15), strokeThickness: 1, dashLength: 4);
        // A Transparent fill, unlike a null fill, lets WPF hit-test the whole area; the surface
        // starts collapsed.
        _selectionInteractionSurface = new Rectangle
        {
            Fill = Brushes.Transparent,
            StrokeThickness = 0,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = true,
        };
        _layer.Children.Add(_selectionInteractionSurface);
        // Z order on the layer: interaction surface 2, handles 3 above it, selection wheel 260,
        // name prompt 261 on top.
        Panel.SetZIndex(_selectionInteractionSurface, 2);
        // The out arguments assign readonly fields, which is only allowed inside the constructor.
        _selectionWheelPanel = CreateSelectionWheelPanel(out _selectionWheelItemsHost);
        _saveSelectionNamePromptPanel = CreateSaveSelectionNamePrompt(out _saveSelectionNamePromptTitle, out _saveSelectionNameTextBox);
        _layer.Children.Add(_selectionWheelPanel);
        _layer.Children.Add(_saveSelectionNamePromptPanel);
        Panel.SetZIndex(_selectionWheelPanel, 260);
        Panel.SetZIndex(_saveSelectionNamePromptPanel, 261);
        // Runs after the wheel panel and its items host exist.
        InitializeSelectionWheelRows();

        // Creates one square per handle kind that can be dragged; None and Inside are skipped
        // because they get no visual.
        foreach (var handleKind in Enum.GetValues<ScreenshotHandle>().Where(h => h != ScreenshotHandle.None && h != ScreenshotHandle.Inside))
        {
            var handle = new Rectangle
            {
                Width = HandleSize,
                Height = HandleSize,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                StrokeThickness = 1,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };

            _handles[handleKind] = handle;
            _layer.Children.Add(handle);
            Panel.SetZIndex(handle, 3);
        }

        _recordingStartButton.Click += (_, _) => OnPrimaryActionButtonRequested();
        _recordingControlsCollapseToggleButton.Click += (_, _) => OnRecordingControlsCollapseToggleRequested();
        _recordingMultiCaptureButton.Click += (_, _) => OnMultiCaptureActionButtonRequested();
        _recordingAutoToggleButton.Click += (_, _) => OnAutoCaptureUiToggleRequested();
        _recordingFreezeToggleButton.Click += (_, _) => OnRecordingFreezeToggleButtonRequested();
        _recordingResumeButton.Click += (_, _) => OnRecordingResumeRequested();
        _recordingPauseButton.Click += (_, _) => OnRecordingPauseRequested();
        _recordingCaptureCursorButton.Click += (_, _) => OnRecordingCaptureCursorToggleRequested();
        _recordingCaptureAudioButton.Click += (_, _) => OnRecordingCaptureAudioToggleRequested();
        _recordingCaptureMicrophoneButton.Click += (_, _) => OnRecordingCaptureMicrophoneToggleRequested();
        _recordingVideoQualityButton.Click += (_, _) => OnRecordingVideoQualityToggleRequested();
        _recordingStopButton.Click += (_, _) => OnRecordingStopRequested();
        _recordingCancelButton.Click += (_, _) => OnSecondaryActionButtonRequested();
        _recordingSavedSelectionDeleteButton.Click += (_, _) => OnBookmarkDeleteRequested();
        // The down and up buttons share one handler and differ only by a step of -1 or +1.
        _recordingAutoIntervalDownButton.Click += (_, _) => OnAutoCaptureIntervalStepRequested(-1);
        _recordingAutoIntervalUpButton.Click += (_, _) => OnAutoCaptureIntervalStepRequested(1);
        _recordingAutoUnitButton.Click += (_, _) => ToggleAutoCaptureIntervalUnit();
        _recordingAutoStartButton.Click += (_, _) => StartAutoCapture();
        _recordingAutoStopButton.Click += (_, _) => StopAutoCapture(false, false);
        _recordingAutoIntervalTextBox.GotKeyboardFocus += (_, _) => OnAutoCaptureIntervalEditStarted();
        _recordingAutoIntervalTextBox.LostKeyboardFocus += (_, _) => CommitAutoCaptureIntervalInput();
        // Rejects any text chunk that contains a non-digit character: "12" passes, "1a" or "-" is
        // refused as a whole.
        _recordingAutoIntervalTextBox.PreviewTextInput += (_, e) => e.Handled = e.Text.Any(ch => !char.IsDigit(ch));
        // Enter commits and marks the key handled so it goes no further; the LostKeyboardFocus
        // handler can call CommitAutoCaptureIntervalInput again when focus later leaves.
        _recordingAutoIntervalTextBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                CommitAutoCaptureIntervalInput();
                e.Handled = true;
            }
        };
        _recordingZoom1xButton.Click += (_, _) => OnRecordingZoomLevelRequested(VideoRecordingZoomLevel.Zoom1x);
        _recordingZoom2xButton.Click += (_, _) => OnRecordingZoomLevelRequested(VideoRecordingZoomLevel.Zoom2x);
        _recordingZoom3xButton.Click += (_, _) => OnRecordingZoomLevelRequested(VideoRecordingZoomLevel.Zoom3x);
        _recordingZoom4xButton.Click += (_, _) => OnRecordingZoomLevelRequested(VideoRecordingZoomLevel.Zoom4x);
        _recordingSpeedButton.Click += (_, _) => OnRecordingSpeedButtonRequested();
        // Speed buttons map to fixed multipliers from 0.25 to 16.
        _recordingSpeed025xButton.Click += (_, _) => OnRecordingSpeedSelected(0.25f);
        _recordingSpeed05xButton.Click += (_, _) => OnRecordingSpeedSelected(0.5f);
        _recordingSpeed075xButton.Click += (_, _) => OnRecordingSpeedSelected(0.75f);
        _recordingSpeed1xButton.Click += (_, _) => OnRecordingSpeedSelected(1f);
        _recordingSpeed2xButton.Click += (_, _) => OnRecordingSpeedSelected(2f);
        _recordingSpeed4xButton.Click += (_, _) => OnRecordingSpeedSelected(4f);
        _recordingSpeed8xButton.Click += (_, _) => OnRecordingSpeedSelected(8f);
        _recordingSpeed16xButton.Click += (_, _) => OnRecordingSpeedSelected(16f);
        // This button and the saved-selection delete button both route to
        // OnBookmarkDeleteRequested.
        _bookmarkDeleteButton.Click += (_, _) => OnBookmarkDeleteRequested();
        _bookmarkNameTextBox.GotKeyboardFocus += (_, _) => OnBookmarkNameGotFocus();
        _bookmarkNameTextBox.LostKeyboardFocus += (_, _) => OnBookmarkNameLostFocus();
        _recordingModeLabel.MouseLeftButtonUp += OnRecordingModeLabelMouseLeftButtonUp;
        // Preview events tunnel, so this runs before the child button sees the press; presses that
        // start inside an interactive control return early, leaving only presses on the panel
        // background to raise RecordingControlsClicked.
        _recordingControlsPanel.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && IsInsideInteractiveControl(source))
            {
                return;
            }

            RecordingControlsClicked?.Invoke();
        };
        _recordingZoomGuideStrokeBrush = new SolidColorBrush(Color.FromArgb(224, 255, 255, 255));
        _recordingZoomGuide.Stroke = _recordingZoomGuideStrokeBrush;
        _recordingZoomGuide.StrokeThickness = 1.5;
        _recordingZoomGuide.Fill = Brushes.Transparent;
        _recordingZoomGuide.Visibility = Visibility.Collapsed;
        // A one-shot timer at Render priority: each tick stops it first, and UpdateVisuals runs
        // only when _pendingDragVisualUpdate is set, so a burst of drag moves within 16 ms (about
        // 60 per second) leads to a single redraw.
        _dragVisualUpdateTimer = new DispatcherTimer(
            DispatcherPriority.Render,
            _layer.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _dragVisualUpdateTimer.Tick += (_, _) =>
        {
            _dragVisualUpdateTimer.Stop();
            if (!_pendingDragVisualUpdate)
            {
                return;
            }

            // The flag is cleared before UpdateVisuals runs so that a request made during the
            // update is not lost.
            _pendingDragVisualUpdate = false;
            UpdateVisuals();
        };
        // Polls every 200 ms at Background priority, below input and rendering.
        _autoCaptureTimer = new DispatcherTimer(
            DispatcherPriority.Background,
            _layer.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _autoCaptureTimer.Tick += (_, _) => OnAutoCaptureTimerTick();
        _saveSelectionNameTextBox.PreviewKeyDown += OnSaveSelectionNamePromptKeyDown;
        // Moving focus away from the name box while naming a selection cancels the prompt.
        _saveSelectionNameTextBox.LostKeyboardFocus += (_, _) =>
        {
            if (_state is ScreenshotSessionState.NamingSelection)
            {
                CancelSaveSelectionNamePrompt();
            }
        };
    }

    /// <summary>
    /// True in any session state except Idle.
    /// </summary>
    public bool IsActive => _state is not ScreenshotSessionState.Idle;

    public bool IsSelectionEditingEnabled => _isSelectionEditable;

    public bool IsVideoOrGifModeActive => IsRecordingMode(_mode);

    /// <summary>
    /// The "is ... or ..." pattern applies only to _recordingState, giving IsRecordingMode
    /// &amp;&amp; (Recording or Paused).
    /// </summary>
    public bool IsVideoOrGifRecordingInProgress =>
        IsRecordingMode(_mode) && _recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused;

    public bool IsAutoCaptureRunning => _isAutoCaptureRunning;

    /// <summary>
    /// All four conditions must hold; a running auto capture alone makes this false even with a
    /// renderable frozen selection.
    /// </summary>
    public bool HasFrozenCaptureSelection =>
        IsActive &&
        _isScreenFreezeLocked &&
        !_isAutoCaptureRunning &&
        ScreenshotSelectionMath.IsRenderableSelection(_selectionGlobal);

    public bool RequiresPointerCapture(DrawingTool activeTool)
    {
        // && binds tighter than ||, so this reads IsActive && (editable || (controls visible &&
        // tool is Pointer)); for example, with editing off and controls shown it is true only for
        // the Pointer tool.
        return IsActive && (_isSelectionEditable || IsRecordingControlsVisible() && activeTool == DrawingTool.Pointer);
    }

    /// <summary>
    /// True outside recording modes; in a recording mode it is false while Recording, Paused or
    /// Finalizing.
    /// </summary>
    public bool CanForceCancel =>
        !IsRecordingMode(_mode) ||
        _recordingState is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused or RecordingWorkflowState.Finalizing);

    /// <summary>
    /// Only RecordingControlsClicked is raised in this file; the other events are raised by the
    /// controller's handler methods.
    /// </summary>
    public event Action<ScreenshotCaptureRequest>? CaptureConfirmed;
    public event Action? CaptureCancelled;
    public event Action? SelectionPendingConfirmationReached;
    public event Action? PendingSelectionBackgroundClicked;
    public event Action<ScreenshotCaptureRequest>? RecordingStartRequested;
    public event Action? RecordingPauseRequested;
    public event Action? RecordingResumeRequested;
    public event Action? RecordingStopRequested;
    public event Action? RecordingCancelRequested;
    public event Action? ScreenshotFreezeToggleRequested;
    public event Action<VideoRecordingZoomLevel>? RecordingZoomLevelRequested;
    public event Action<bool>? RecordingCursorCaptureToggled;
    public event Action<bool>? RecordingSystemAudioCaptureToggled;
    public event Action<bool>? RecordingMicrophoneCaptureToggled;
    public event Action<VideoRecordingQuality>? RecordingVideoQualityChanged;
    public event Action<float>? RecordingSpeedMultiplierRequested;
    public event Action<ScreenshotMode>? CaptureModeChanged;
    public event Action? CaptureSelectionBookmarksChanged;
    public event Action? RecordingControlsClicked;
    public event Action<bool>? AutoCaptureRunningChanged;
}
