/*
 * Holds the constants, shared brushes, UI element references and mutable session state for an
 * overlay that handles region selection, screenshot capture, timed auto-capture, saved selections
 * and video recording. The readonly fields hold canvas shapes, buttons, text boxes and panels, two
 * DispatcherTimer instances, and a pair of point-conversion delegates for going between window
 * DIPs and global pixels. The mutable fields track pointer drags, resize handles, pending
 * suggestion clicks, recording and auto-capture status, panel collapse and pinning, and a snapshot
 * of the last rendered state. Four public nullable delegate properties let a host plug in a
 * saved-selection limit, an auto-capture permission check and two callbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Overlay.Recording;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    private const double DragThreshold = 4.0;
    private const double HandleSize = 10.0;
    /// <summary>
    /// The hit box is larger than the drawn handle, 26 versus 10, so a handle can be grabbed
    /// without landing exactly on its visible square.
    /// </summary>
    private const double HandleHitBoxSize = 26.0;
    private const double VisualChangeThresholdPixels = 1.0;
    private const double MinimumMeaningfulIntersectionArea = 64.0;
    private const double RecordingZoomGuideOutsetDip = 6.0;
    /// <summary>
    /// 3600 seconds is one hour, the upper bound when the interval unit is seconds.
    /// </summary>
    private const int AutoCaptureMinIntervalSeconds = 1;
    private const int AutoCaptureMaxIntervalSeconds = 3600;
    /// <summary>
    /// 1440 minutes is one day, the upper bound when the interval unit is minutes.
    /// </summary>
    private const int AutoCaptureMinIntervalMinutes = 1;
    private const int AutoCaptureMaxIntervalMinutes = 1440;
    /// <summary>
    /// The value 5 lies inside both the seconds range (1 to 3600) and the minutes range (1 to
    /// 1440), so it is a valid default for either unit.
    /// </summary>
    private const int AutoCaptureDefaultIntervalValue = 5;
    private const double SelectionWheelOffsetX = 24.0;
    private const double SelectionWheelItemSpacing = 0.0;
    private const int SelectionWheelMaxVisibleItems = 5;
    /// <summary>
    /// Integer division truncates, so with five visible rows 5 / 2 gives 2. That is the middle
    /// index of the zero-based rows 0 to 4.
    /// </summary>
    private const int SelectionWheelCenterRow = SelectionWheelMaxVisibleItems / 2;
    /// <summary>
    /// This count (10) is larger than the number of visible wheel rows (5).
    /// </summary>
    private const int SelectionWheelMaxSavedCount = 10;

    /// <summary>
    /// A WPF dash array alternates dash and gap lengths, here a dash of 10 followed by a gap of 6,
    /// measured in multiples of the stroke thickness.
    /// </summary>
    private static readonly DoubleCollection DashedStrokePattern = [10, 6];
    /// <summary>
    /// An alpha of 96 out of 255 gives black at about 38% opacity.
    /// </summary>
    private static readonly SolidColorBrush OutsideMaskBrush = CreateFrozenSolidColorBrush(Color.FromArgb(96, 0, 0, 0));
    /// <summary>
    /// Color.FromRgb sets alpha to 255, so this border colour is fully opaque.
    /// </summary>
    private static readonly SolidColorBrush DragSelectionBorderBrush = CreateFrozenSolidColorBrush(Color.FromRgb(88, 166, 255));
    /// <summary>
    /// Alpha 0 draws nothing. Unlike a null brush in WPF, a transparent brush still makes the
    /// element respond to hit testing.
    /// </summary>
    private static readonly SolidColorBrush TransparentHitTestBrush = CreateFrozenSolidColorBrush(Color.FromArgb(0, 0, 0, 0));

    private readonly Canvas _layer;
    private readonly Rectangle _maskTop;
    private readonly Rectangle _maskLeft;
    private readonly Rectangle _maskRight;
    private readonly Rectangle _maskBottom;
    private readonly Rectangle _outerBorder;
    private readonly Rectangle _innerBorder;
    private readonly Rectangle _suggestedOuterBorder;
    private readonly Rectangle _suggestedInnerBorder;
    private readonly Rectangle _selectionInteractionSurface;
    private readonly SelectionSizeBadge _selectionSizeBadge;
    private readonly CaptureMagnifierRenderer _magnifier;
    private readonly Border _recordingControlsPanel;
    private readonly Border _recordingControlsContentHost;
    private readonly Button _recordingControlsCollapseToggleButton;
    private readonly Button _recordingStartButton;
    private readonly Button _recordingMultiCaptureButton;
    private readonly Button _recordingAutoToggleButton;
    private readonly Button _recordingFreezeToggleButton;
    private readonly Button _recordingResumeButton;
    private readonly Button _recordingPauseButton;
    private readonly Button _recordingCaptureCursorButton;
    private readonly Button _recordingCaptureAudioButton;
    private readonly Button _recordingCaptureMicrophoneButton;
    private readonly Button _recordingVideoQualityButton;
    private readonly Button _recordingStopButton;
    private readonly Button _recordingCancelButton;
    private readonly Button _recordingSavedSelectionDeleteButton;
    private readonly StackPanel _recordingAutoRow;
    private readonly Button _recordingAutoIntervalDownButton;
    private readonly Button _recordingAutoIntervalUpButton;
    private readonly TextBox _recordingAutoIntervalTextBox;
    private readonly Button _recordingAutoUnitButton;
    private readonly Button _recordingAutoStartButton;
    private readonly Button _recordingAutoStopButton;
    private readonly TextBlock _recordingAutoStatusText;
    private readonly Button _recordingZoom1xButton;
    private readonly Button _recordingZoom2xButton;
    private readonly Button _recordingZoom3xButton;
    private readonly Button _recordingZoom4xButton;
    private readonly StackPanel _recordingZoomRow;
    private readonly Rectangle _recordingZoomGuide;
    private readonly SolidColorBrush _recordingZoomGuideStrokeBrush;
    private readonly Button _recordingSpeedButton;
    private readonly StackPanel _recordingSpeedRow;
    private readonly Button _recordingSpeed025xButton;
    private readonly Button _recordingSpeed05xButton;
    private readonly Button _recordingSpeed075xButton;
    private readonly Button _recordingSpeed1xButton;
    private readonly Button _recordingSpeed2xButton;
    private readonly Button _recordingSpeed4xButton;
    private readonly Button _recordingSpeed8xButton;
    private readonly Button _recordingSpeed16xButton;
    private readonly StackPanel _bookmarkEditorRow;
    private readonly TextBlock _bookmarkSlotPrefixText;
    private readonly TextBox _bookmarkNameTextBox;
    private readonly Button _bookmarkDeleteButton;
    private readonly TextBlock _recordingModeLabel;
    private readonly TextBlock _recordingTimerText;
    private readonly Border _recordingTimerContainer;
    private readonly Func<Point, Point> _windowDipToGlobalPixels;
    private readonly Func<Point, Point> _globalPixelsToWindowDip;
    private readonly int _currentProcessId;
    /// <summary>
    /// DispatcherTimer raises Tick on the dispatcher thread, so its handlers can touch these UI
    /// elements directly.
    /// </summary>
    private readonly DispatcherTimer _dragVisualUpdateTimer;
    private readonly DispatcherTimer _autoCaptureTimer;
    private readonly Border _selectionWheelPanel;
    private readonly StackPanel _selectionWheelItemsHost;
    private readonly Border _saveSelectionNamePromptPanel;
    private readonly TextBlock _saveSelectionNamePromptTitle;
    private readonly TextBox _saveSelectionNameTextBox;

    private ScreenshotSessionState _state;
    /// <summary>
    /// A new controller starts in Printscreen mode.
    /// </summary>
    private ScreenshotMode _mode = ScreenshotMode.Printscreen;
    private SuggestionGranularity _suggestionGranularity = SuggestionGranularity.Base;
    private SelectionSuggestion? _activeSuggestion;
    private Point _dragStartGlobal;
    private Point _dragCurrentGlobal;
    private ScreenshotHandle _activeResizeHandle = ScreenshotHandle.None;
    private Point _pendingClickDownGlobal;
    private string? _pendingClickSuggestionProcessName;
    private bool _pendingSuggestionClickArmed;
    private bool _customDragActive;
    private Point _lastPointerGlobal;
    private string? _confirmedSelectionProcessName;
    private bool _isPrimaryButtonDown;
    /// <summary>
    /// Recording starts in the Idle workflow state.
    /// </summary>
    private RecordingWorkflowState _recordingState = RecordingWorkflowState.Idle;
    /// <summary>
    /// Null until a zoom frame state is assigned.
    /// </summary>
    private VideoRecordingZoomFrameState? _recordingZoomFrameState;
    private bool _isRecordingSpeedRowExpanded;
    private bool _pendingDragVisualUpdate;
    /// <summary>
    /// Starts false. The _lastRendered fields below start at their type defaults, so their values
    /// alone cannot show whether any snapshot was ever recorded.
    /// </summary>
    private bool _hasRenderedVisualSnapshot;
    private ScreenshotSessionState _lastRenderedState;
    private ScreenshotMode _lastRenderedMode;
    private RecordingWorkflowState _lastRenderedRecordingState;
    private bool _lastRenderedSelectionEditable;
    private bool _recordingControlsSizeValid;
    /// <summary>
    /// Defaults to slot 0.
    /// </summary>
    private int _activeBookmarkSlot;
    private bool _selectionWheelVisualInitialized;
    /// <summary>
    /// Null whenever no region is waiting to be saved.
    /// </summary>
    private ScreenshotRegion? _pendingSaveSelectionRegion;
    private bool _isBookmarkPreviewSelection;
    /// <summary>
    /// Null whenever no bookmark commit is pending.
    /// </summary>
    private PendingBookmarkCommit? _pendingBookmarkCommit;
    private bool _isRecordingSystemAudioCaptureEnabled;
    private bool _isRecordingMicrophoneCaptureEnabled;
    private bool _isAutoCaptureUiExpanded;
    private bool _isAutoCaptureRunning;
    private bool _isAutoCaptureTickInProgress;
    private bool _isCaptureWireframeSuppressed;
    private int _captureSelectionPaddingPixels;
    private bool _isScreenshotPanelCollapsed;
    private bool _isVideoIdlePanelCollapsed;
    private bool _isVideoRecordingPanelCollapsed;
    private bool _isRecordingControlsHorizontalAnchorPinned;
    private double _recordingControlsPinnedLeftDip;
    /// <summary>
    /// Nullable, so null means no panel kind is pinned, separate from
    /// _isRecordingControlsHorizontalAnchorPinned and the stored left offset.
    /// </summary>
    private RecordingControlsPanelKind? _recordingControlsPinnedKind;
    /// <summary>
    /// The auto-capture interval is read in seconds by default, matching the 1 to 3600 bounds.
    /// </summary>
    private AutoCaptureIntervalUnit _autoCaptureIntervalUnit = AutoCaptureIntervalUnit.Seconds;
    private int _autoCaptureCount;

    /// <summary>
    /// Null by default, so no saved-selection limit is supplied until a host assigns one.
    /// </summary>
    public Func<int>? MaxSavedSelectionsProvider { get; set; }

    public Action? SavedSelectionLimitReached { get; set; }

    /// <summary>
    /// Null by default, like the other three delegate properties in this group.
    /// </summary>
    public Func<bool>? AutoCaptureAllowedProvider { get; set; }

    public Action? AutoCaptureBlocked { get; set; }
}
