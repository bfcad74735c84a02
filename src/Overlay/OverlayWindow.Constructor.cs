/*
 * Builds the overlay window and wires its parts together in one constructor. It creates the radial
 * menu services and renderer from the shared layout config, then places extra visuals on the XAML
 * canvases with fixed Z-indexes. It creates the tool controllers (text, post-it, counter, focus,
 * screenshot), which report history to one global undo registry and pass screenshot and recording
 * requests out as window events. Then it subscribes mouse and keyboard handlers, creates the
 * dispatcher timers, and adds handlers for state change, deactivation, close and source
 * initialization. The order matters: XAML elements exist only after InitializeComponent, and
 * SetTool runs only after every controller and layer is set up.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Overlay.Shapes;
using QuickPen.App.Overlay.Shapes.Recognition;
using QuickPen.App.RadialMenu;
using QuickPen.App.Native;
using QuickPen.App.Snapping;
using QuickPen.App.Overlay.Tracking;
using Pen = System.Windows.Media.Pen;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using DataFormats = System.Windows.DataFormats;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using Binding = System.Windows.Data.Binding;
using MediaSize = System.Windows.Size;
using MediaPoint = System.Windows.Point;
using MediaMatrix = System.Windows.Media.Matrix;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPen = System.Windows.Media.Pen;
using MediaDoubleCollection = System.Windows.Media.DoubleCollection;
using DotNetColor = System.Drawing.Color;
using DotNumerics = System.Numerics;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// A null screenCaptureService falls back to a new ScreenCaptureService. The same instance is
    /// later handed to the focus tool, so any supplied implementation is the one that tool uses.
    /// </summary>
    public OverlayWindow(ShortcutManager shortcutManager, IScreenCaptureService? screenCaptureService = null)
    {
        _shortcutManager = shortcutManager;
        _screenCaptureService = screenCaptureService ?? new ScreenCaptureService();
        // Geometry, style selection and animation are all built from the same _layoutConfig. The
        // geometry stays local and only reaches the renderer, while the animation service is kept
        // in a field and also passed to the renderer, so both share one instance.
        var radialGeometry = new RadialGeometry(_layoutConfig);
        _styleSelectionService = new RadialStyleSelectionService(_layoutConfig);
        _animation = new RadialAnimationService(_layoutConfig);
        // Named XAML elements such as RadialRoot and DrawingCanvas exist only after this call. The
        // three services above take no elements, so they can be built before it.
        InitializeComponent();
        ApplyDebugCanvasTint();
        ConfigureVirtualDesktopBounds();
        // The renderer receives the radial layers and images, the asset catalog and loader, and
        // the geometry and animation built above.
        _renderer = new RadialRenderer(
            RadialRoot,
            MainRingLayer,
            InnerStyleLayer,
            OuterRingLayer,
            RingBaseImage,
            CenterFrameImage,
            CenterPulseImage,
            GlowImage,
            HoverHaloImage,
            SelectedMarkerImage,
            _assetCatalog,
            _imageLoader,
            _layoutConfig,
            radialGeometry,
            _animation);
        // The label formatter is installed before Initialize, which runs a few steps later.
        _renderer.SetLabelFormatter(FormatRadialLabelWithLocalShortcut);
        EraserCursorIcon.Source = _imageLoader.Load(_assetCatalog.IconEraser);
        EyedropperCursorIcon.Source = _imageLoader.Load(_assetCatalog.IconEyedropper);
        _zoomCursorSource = _imageLoader.Load(_assetCatalog.IconZoom);
        _zoomMinusCursorSource = _imageLoader.Load(_assetCatalog.IconZoomMinus);
        // If the zoom icon fails to load and gives null, the zoom-minus icon is shown instead.
        // Both sources stay in fields.
        ZoomCursorIcon.Source = _zoomCursorSource ?? _zoomMinusCursorSource;
        ConfigureRecordingCaptureToggleIcons();
        // Initialize receives the current _drawingsVisible value.
        _renderer.Initialize(_drawingsVisible);
        // The background visual sits at Z-index 1 on BackgroundLayer. Its preview goes on
        // OverlayCanvas at 205, below the zoom selection at 210.
        BackgroundLayer.Children.Add(_backgroundVisual);
        Canvas.SetZIndex(_backgroundVisual, 1);
        OverlayCanvas.Children.Add(_backgroundPreviewVisual);
        Canvas.SetZIndex(_backgroundPreviewVisual, 205);
        // The interaction zone service is given the window, and the radial menu root is registered
        // as one of its interactive elements.
        _interactionZones = new OverlayInteractionZoneService(this);
        _interactionZones.RegisterInteractiveElement(RadialRoot);
        OverlayCanvas.Children.Add(_zoomSelectionVisual);
        Canvas.SetZIndex(_zoomSelectionVisual, 210);
        // Screen-tracker debug overlay visuals. Z-indexes keep the search rect
        // below the detected rect below the current rect below the label.
        OverlayCanvas.Children.Add(_trackerDebugSearchRect);
        OverlayCanvas.Children.Add(_trackerDebugDetectedRect);
        OverlayCanvas.Children.Add(_trackerDebugCurrentRect);
        OverlayCanvas.Children.Add(_trackerDebugLabel);
        // These tracker debug Z-indexes, 260 to 263, sit above the zoom selection (210) and below
        // the shape text editor host (359).
        Canvas.SetZIndex(_trackerDebugSearchRect, 260);
        Canvas.SetZIndex(_trackerDebugDetectedRect, 261);
        Canvas.SetZIndex(_trackerDebugCurrentRect, 262);
        Canvas.SetZIndex(_trackerDebugLabel, 263);
        // Each operation the stroke history records is registered as a Stroke entry in the global
        // undo registry. Text, counter and focus history do the same with their own kinds, so undo
        // follows one order across all tools.
        _history = new StrokeHistoryController(DrawingCanvas);
        _canvasVisibilityAnimator = new CanvasVisibilityAnimator(DrawingCanvas, VisibilityStrokePreview);
        _history.OperationRecorded += () => RegisterGlobalUndoOperation(GlobalUndoOperationKind.Stroke);
        EnsureAllSlotDocumentsInitialized();
        // The converter wraps the window's two point conversions, global pixels to window DIPs and
        // back, and is given to the tracker engine.
        _trackerCoordinateConverter = new OverlayTrackerCoordinateSpaceConverter(
            this,
            ConvertGlobalPixelsToWindowDip,
            ConvertWindowPointToGlobalPixels);
        // The tracker gets the window dispatcher and a callback for each highlight event:
        // movement, opacity, ambiguity ghost, capture isolation begin and end, destruction and
        // debug frame. It starts right away in the constructor, and the Closed handler disables
        // it.
        _screenTracker = new ScreenTrackerEngine(
            Dispatcher,
            _trackerCoordinateConverter,
            ApplyTrackedHighlightMovement,
            SetTrackedHighlightOpacity,
            SetTrackedHighlightAmbiguityGhostRect,
            BeginTrackedHighlightCaptureIsolation,
            EndTrackedHighlightCaptureIsolation,
            OnHighlightDestroyed,
            UpdateTrackerDebugFrame);
        _screenTracker.Start();
        _toolPreview = new ToolPreviewPresenter(
            ToolPreviewRoot,
            ToolPreviewCircleHost,
            ToolPreviewFill,
            ToolPreviewLightStroke,
            ToolPreviewDarkStroke,
            ToolPreviewTextBadge,
            ToolPreviewTextGlyph,
            ToolPreviewAlignmentDot,
            ToolPreviewFeedbackBadge,
            ToolPreviewFeedbackText);
        // The preview takes the brightened color and the current opacity as its starting style.
        _toolPreview.SetStyle(GetBrightenedColor(), _currentOpacity);
        // The text tool and the counter tool both take TextStyle from TextStyleState.Shared.
        _textTool = new TextToolController(TextLayer, ConvertWindowPointToGlobalPixels)
        {
            TextStyle = QuickPen.App.Application.TextStyleState.Shared
        };
        _textTool.HistoryEntryRecorded += () => RegisterGlobalUndoOperation(GlobalUndoOperationKind.Text);
        // The move-drag filters let the window adjust a dragged element, for example for snapping.
        // Ending a drag passes SnapResult.None to UpdateSnapGuides, and the post-it and counter
        // tools follow the same pattern.
        _textTool.MoveDragFilter = OnTextToolMoveDragFilter;
        _textTool.MoveDragEnded = () => UpdateSnapGuides(SnapResult.None);
        _postItTool = new PostItToolController(PostItLayer);
        _postItTool.MoveDragFilter = OnPostItToolMoveDragFilter;
        _postItTool.MoveDragEnded = () => UpdateSnapGuides(SnapResult.None);
        // The inline shape text editor lives in its own host at Z-index 359, the highest set in
        // this constructor. Losing keyboard focus commits the edit, so clicking elsewhere does not
        // discard the typed text.
        _shapeTextEditorHost.Child = _shapeTextEditor;
        OverlayCanvas.Children.Add(_shapeTextEditorHost);
        Canvas.SetZIndex(_shapeTextEditorHost, 359);
        _shapeTextEditor.TextChanged += (_, _) => OnShapeTextEditorChanged();
        _shapeTextEditor.PreviewKeyDown += OnShapeTextEditorPreviewKeyDown;
        _shapeTextEditor.LostKeyboardFocus += (_, _) => CommitShapeTextEditing();
        // The mouse highlight and the pointer spotlight draw on the same MouseHighlightLayer and
        // use the same global-to-window conversion.
        _mouseHighlightController = new MouseHighlightController(MouseHighlightLayer, ConvertGlobalPixelsToWindowDip);
        _pointerSpotlightController = new PointerSpotlightController(MouseHighlightLayer, ConvertGlobalPixelsToWindowDip);
        _textTool.ElementInserted += OnTextElementInserted;
        _textTool.SetCurrentColor(GetFinalStrokeColor());
        // Two dictionaries are built for the same five mouse input kinds. Light icons come from
        // the asset catalog and dark icons from fixed asset paths, and both are handed to the text
        // tool together.
        var inputLabelMouseIcons = new Dictionary<InputLabelMouseIconKind, ImageSource>();
        TryAddInputLabelIcon(inputLabelMouseIcons, InputLabelMouseIconKind.LeftClick, _assetCatalog.IconLeftMouseClick);
        TryAddInputLabelIcon(inputLabelMouseIcons, InputLabelMouseIconKind.RightClick, _assetCatalog.IconRightMouseClick);
        TryAddInputLabelIcon(inputLabelMouseIcons, InputLabelMouseIconKind.MiddleClick, _assetCatalog.IconMiddleMouseClick);
        TryAddInputLabelIcon(inputLabelMouseIcons, InputLabelMouseIconKind.ScrollUp, _assetCatalog.IconScrollUpMouse);
        TryAddInputLabelIcon(inputLabelMouseIcons, InputLabelMouseIconKind.ScrollDown, _assetCatalog.IconScrollDownMouse);
        var inputLabelMouseDarkIcons = new Dictionary<InputLabelMouseIconKind, ImageSource>();
        TryAddInputLabelIcon(inputLabelMouseDarkIcons, InputLabelMouseIconKind.LeftClick, "assets/icons/left-mouse-click-black.svg");
        TryAddInputLabelIcon(inputLabelMouseDarkIcons, InputLabelMouseIconKind.RightClick, "assets/icons/right-mouse-click-black.svg");
        TryAddInputLabelIcon(inputLabelMouseDarkIcons, InputLabelMouseIconKind.MiddleClick, "assets/icons/middle-mouse-click-black.svg");
        TryAddInputLabelIcon(inputLabelMouseDarkIcons, InputLabelMouseIconKind.ScrollUp, "assets/icons/scroll-up-mouse-black.svg");
        TryAddInputLabelIcon(inputLabelMouseDarkIcons, InputLabelMouseIconKind.ScrollDown, "assets/icons/scroll-down-mouse-black.svg");
        _textTool.SetInputLabelIcons(inputLabelMouseIcons, inputLabelMouseDarkIcons);
        var brightenedTextTarget = GetBrightenedColor();
        // The post-it color is rebuilt from the brightened color with alpha forced to 255. Opacity
        // and brightness travel as separate floats instead of in the alpha channel.
        _postItTool.SetCurrentStyle(
            DotNetColor.FromArgb(255, brightenedTextTarget.R, brightenedTextTarget.G, brightenedTextTarget.B),
            (float)_currentOpacity,
            (float)_currentBrightness);
        _counterTool = new CounterToolController(
            CounterLayer,
            CounterPreviewRoot,
            CounterPreviewCircle,
            CounterPreviewNumberText,
            CounterEditHost,
            CounterEditPrefixText,
            CounterEditTextBox,
            CounterCursorRoot,
            CounterCursorCircle,
            CounterCursorNumberText)
        {
            TextStyle = QuickPen.App.Application.TextStyleState.Shared
        };
        _counterTool.HistoryEntryRecorded += () => RegisterGlobalUndoOperation(GlobalUndoOperationKind.Counter);
        _counterTool.MoveDragFilter = OnCounterToolMoveDragFilter;
        _counterTool.MoveDragEnded = () => UpdateSnapGuides(SnapResult.None);
        _counterTool.SetCurrentColor(GetFinalStrokeColor());
        // The focus tool receives the conversion functions, the capture service and
        // SetCaptureSuppressed. It is disposed in the Closed handler.
        _focusTool = new FocusToolController(
            FocusLayer, OverlayCanvas,
            FocusMagnifierHost, FocusMagnifierImage, FocusMagnifierCenterPixel,
            FocusBlurIndicator, FocusBlurIndicatorText,
            ConvertWindowPointToGlobalPixels, ConvertGlobalPixelsToWindowDip,
            ConvertGlobalPixelRectToWindowDip,
            _screenCaptureService, SetCaptureSuppressed);
        _focusTool.HistoryEntryRecorded += () => RegisterGlobalUndoOperation(GlobalUndoOperationKind.Focus);
        _screenshotTool = new ScreenshotToolController(
            ScreenshotLayer,
            ScreenshotMaskTop,
            ScreenshotMaskLeft,
            ScreenshotMaskRight,
            ScreenshotMaskBottom,
            ScreenshotSelectionOuterBorder,
            ScreenshotSelectionInnerBorder,
            ScreenshotSuggestedOuterBorder,
            ScreenshotSuggestedInnerBorder,
            ScreenshotSelectionSizeBadgePanel,
            ScreenshotSelectionSizeBadgeText,
            ScreenshotMagnifierHost,
            ScreenshotMagnifierImage,
            ScreenshotMagnifierCenterPixel,
            RecordingControlsPanel,
            RecordingControlsContentHost,
            RecordingControlsCollapseToggleButton,
            RecordingStartButton,
            RecordingMultiCaptureButton,
            RecordingAutoToggleButton,
            RecordingFreezeToggleButton,
            RecordingResumeButton,
            RecordingPauseButton,
            RecordingCaptureCursorButton,
            RecordingCaptureAudioButton,
            RecordingCaptureMicrophoneButton,
            RecordingVideoQualityButton,
            RecordingStopButton,
            RecordingCancelButton,
            RecordingSavedSelectionDeleteButton,
            RecordingAutoRow,
            RecordingAutoIntervalDownButton,
            RecordingAutoIntervalUpButton,
            RecordingAutoIntervalTextBox,
            RecordingAutoUnitButton,
            RecordingAutoStartButton,
            RecordingAutoStopButton,
            RecordingAutoStatusText,
            RecordingZoom1xButton,
            RecordingZoom2xButton,
            RecordingZoom3xButton,
            RecordingZoom4xButton,
            RecordingZoomRow,
            RecordingZoomGuide,
            RecordingSpeedButton,
            RecordingSpeedRow,
            RecordingSpeed025xButton,
            RecordingSpeed05xButton,
            RecordingSpeed075xButton,
            RecordingSpeed1xButton,
            RecordingSpeed2xButton,
            RecordingSpeed4xButton,
            RecordingSpeed8xButton,
            RecordingSpeed16xButton,
            RecordingBookmarkEditorRow,
            RecordingBookmarkSlotPrefixText,
            RecordingBookmarkNameTextBox,
            RecordingBookmarkDeleteButton,
            RecordingModeLabel,
            RecordingTimerText,
            ConvertWindowPointToGlobalPixels,
            ConvertGlobalPixelsToWindowDip);
        // Each screenshot and recording event is re-raised as the window's own event. The lambdas
        // read the window event when it fires, so handlers attached after construction still
        // receive it. With no subscriber, the ?.Invoke does nothing.
        _screenshotTool.CaptureConfirmed += request => ScreenshotCaptureConfirmed?.Invoke(request);
        _screenshotTool.CaptureCancelled += () => ScreenshotCaptureCancelled?.Invoke();
        _screenshotTool.SelectionPendingConfirmationReached += () => ScreenshotSelectionPendingConfirmationReached?.Invoke();
        _screenshotTool.PendingSelectionBackgroundClicked += () => PendingScreenshotBackgroundClickRequested?.Invoke();
        _screenshotTool.RecordingStartRequested += request => RecordingStartRequested?.Invoke(request);
        _screenshotTool.RecordingPauseRequested += () => RecordingPauseRequested?.Invoke();
        _screenshotTool.RecordingResumeRequested += () => RecordingResumeRequested?.Invoke();
        _screenshotTool.RecordingStopRequested += () => RecordingStopRequested?.Invoke();
        _screenshotTool.RecordingCancelRequested += () => RecordingCancelRequested?.Invoke();
        _screenshotTool.ScreenshotFreezeToggleRequested += () => ScreenshotFreezeToggleRequested?.Invoke();
        _screenshotTool.RecordingZoomLevelRequested += level => RecordingZoomLevelRequested?.Invoke(level);
        _screenshotTool.RecordingCursorCaptureToggled += enabled => RecordingCursorCaptureToggled?.Invoke(enabled);
        _screenshotTool.RecordingSystemAudioCaptureToggled += enabled => RecordingSystemAudioCaptureToggled?.Invoke(enabled);
        _screenshotTool.RecordingMicrophoneCaptureToggled += enabled => RecordingMicrophoneCaptureToggled?.Invoke(enabled);
        _screenshotTool.RecordingVideoQualityChanged += quality => RecordingVideoQualityChanged?.Invoke(quality);
        _screenshotTool.RecordingSpeedMultiplierRequested += multiplier => RecordingSpeedMultiplierRequested?.Invoke(multiplier);
        _screenshotTool.CaptureModeChanged += mode => ScreenshotCaptureModeChanged?.Invoke(mode);
        _screenshotTool.CaptureSelectionBookmarksChanged += () => CaptureSelectionBookmarksChanged?.Invoke();
        _screenshotTool.RecordingControlsClicked += () => ScreenshotRecordingControlsClicked?.Invoke();
        _screenshotTool.AutoCaptureRunningChanged += isRunning => ScreenshotAutoCaptureRunningChanged?.Invoke(isRunning);
        // These providers read _savedSelectionLimit and _autoCaptureAllowed each time they are
        // called, so later changes to the fields take effect without rewiring.
        _screenshotTool.MaxSavedSelectionsProvider = () => _savedSelectionLimit;
        _screenshotTool.SavedSelectionLimitReached = () => SavedSelectionLimitReached?.Invoke();
        _screenshotTool.AutoCaptureAllowedProvider = () => _autoCaptureAllowed;
        _screenshotTool.AutoCaptureBlocked = () => AutoCaptureBlocked?.Invoke();
        // The shape preview, move selection and drawable edit layers are set up before SetTool.
        // That way selecting the starting Pointer tool finds every layer and controller already in
        // place.
        InitializeShapePreviewLayer();
        InitializeMoveSelectionLayer();
        InitializeDrawableEditLayer();
        SetTool(DrawingTool.Pointer);
        // Window size changes resync the counter layer bounds. The call at the end of the
        // constructor covers the size the window has before any SizeChanged fires.
        SizeChanged += (_, _) => SyncCounterLayerBounds();

        DrawingCanvas.MouseMove += OnDrawingCanvasMouseMove;
        DrawingCanvas.MouseLeftButtonDown += OnDrawingCanvasMouseLeftButtonDown;
        DrawingCanvas.MouseLeftButtonUp += OnDrawingCanvasMouseLeftButtonUp;
        DrawingCanvas.PreviewMouseLeftButtonDown += OnDrawingCanvasPreviewMouseLeftButtonDown;
        DrawingCanvas.PreviewMouseLeftButtonUp += OnDrawingCanvasPreviewMouseLeftButtonUp;
        DrawingCanvas.StrokeCollected += OnDrawingCanvasStrokeCollected;
        DrawingCanvas.Strokes.StrokesChanged += OnDrawingCanvasStrokesChanged;
        DrawingCanvas.PreviewMouseWheel += OnDrawingCanvasPreviewMouseWheel;
        OverlayCanvas.MouseLeftButtonDown += OnOverlayCanvasMouseLeftButtonDown;
        OverlayCanvas.MouseMove += OnOverlayCanvasMouseMove;
        OverlayCanvas.MouseLeftButtonUp += OnOverlayCanvasMouseLeftButtonUp;
        OverlayCanvas.MouseRightButtonDown += OnOverlayCanvasMouseRightButtonDown;
        OverlayCanvas.MouseDown += OnOverlayCanvasMouseDown;
        OverlayCanvas.MouseUp += OnOverlayCanvasMouseUp;
        // Window-level Preview events tunnel from the window downward. These handlers therefore
        // see input before the bubbling handlers on DrawingCanvas, OverlayCanvas and RadialRoot.
        PreviewMouseLeftButtonDown += OnWindowPreviewMouseLeftButtonDown;
        PreviewMouseMove += OnWindowPreviewMouseMove;
        PreviewMouseLeftButtonUp += OnWindowPreviewMouseLeftButtonUp;
        PreviewMouseUp += OnWindowPreviewMouseUp;
        PreviewMouseWheel += OnWindowPreviewMouseWheel;
        PreviewKeyDown += OnWindowPreviewKeyDown;
        PreviewKeyUp += OnWindowPreviewKeyUp;
        RadialRoot.MouseMove += OnRadialRootMouseMove;
        RadialRoot.MouseLeftButtonDown += OnRadialRootMouseLeftButtonDown;
        RadialRoot.MouseLeftButtonUp += OnRadialRootMouseLeftButtonUp;
        RadialRoot.MouseRightButtonDown += OnRadialRootMouseRightButtonDown;

        // A one-shot timer: its Tick collapses StatusPanel 900 ms after it starts, then stops
        // itself.
        _statusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(900)
        };
        _statusTimer.Tick += (_, _) =>
        {
            StatusPanel.Visibility = Visibility.Collapsed;
            _statusTimer.Stop();
        };

        // One-shot toast timer: after 1000 ms it stops and hides the screenshot slot toast.
        _screenshotSlotToastTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };
        _screenshotSlotToastTimer.Tick += (_, _) =>
        {
            _screenshotSlotToastTimer.Stop();
            HideScreenshotSlotToast();
        };

        _hoverTooltipTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Hover tooltip delay: once the one-second wait has passed, the tooltip shows only if
        // pending text exists and the radial menu is visible. Otherwise any tooltip is hidden. The
        // panel is offset 14 DIPs right and down from the last cursor, so a cursor at (100, 200)
        // places it at (114, 214).
        _hoverTooltipTimer.Tick += (_, _) =>
        {
            _hoverTooltipTimer.Stop();
            if (string.IsNullOrWhiteSpace(_pendingHoverTooltipText) || !_isRadialVisible)
            {
                HideHoverTooltip();
                return;
            }

            _activeHoverTooltipText = _pendingHoverTooltipText;
            HoverTooltipText.Text = _activeHoverTooltipText;
            Canvas.SetLeft(HoverTooltipPanel, _lastHoverTooltipCursor.X + 14);
            Canvas.SetTop(HoverTooltipPanel, _lastHoverTooltipCursor.Y + 14);
            HoverTooltipPanel.Visibility = Visibility.Visible;
        };

        // The timer fires after DrawableWheelCommitDebounce, stops itself, and commits the pending
        // drawable wheel history as one step.
        _drawableWheelCommitTimer = new DispatcherTimer
        {
            Interval = DrawableWheelCommitDebounce
        };
        _drawableWheelCommitTimer.Tick += (_, _) =>
        {
            _drawableWheelCommitTimer.Stop();
            CommitPendingDrawableWheelHistory();
        };

        // A 33 ms interval gives about 30 lifetime updates per second. This timer is only created
        // here, not started.
        _lifetimeTickTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _lifetimeTickTimer.Tick += (_, _) => UpdateTimedStrokeLifetimes();

        // This is the only timer the constructor starts. It runs at InputObservationFastInterval
        // until the Closed handler stops it.
        _inputLabelObservationTimer = new DispatcherTimer
        {
            Interval = InputObservationFastInterval
        };
        _inputLabelObservationTimer.Tick += (_, _) => OnInputLabelObservationTick();
        _inputLabelObservationTimer.Start();

        // Minimizing hides the hover tooltip. Every window state change, not just minimizing,
        // reapplies the counter activation state.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                HideHoverTooltip();
            }

            ApplyCounterActivationState();
        };
        // Losing activation clears the middle-move and Alt-eraser overrides, because a key or
        // button release in another window would not reach this window's handlers. It also leaves
        // layout edit mode, resets transient input-label state, and reports an active eyedropper
        // capture as cancelled.
        Deactivated += (_, _) =>
        {
            SetTemporaryToolOverride(TemporaryToolOverrideKind.MiddleMove, false);
            SetTemporaryToolOverride(TemporaryToolOverrideKind.AltEraser, false);
            if (_isLayoutEditMode)
            {
                SetLayoutEditMode(false);
            }
            ResetInputLabelTransientState();
            if (_isEyedropperCaptureActive)
            {
                EyedropperCaptureCancelled?.Invoke();
            }
        };
        // Shutdown order: cancel the visibility animation, unhook the window procedure and drop
        // the HwndSource reference, then close the background layer window if it was shown. After
        // that it stops two timers, disables the tracker, and disposes fullscreen zoom and the
        // focus tool.
        Closed += (_, _) =>
        {
            _canvasVisibilityAnimator.Cancel();
            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(OverlayWindowProc);
                _hwndSource = null;
            }
            if (_isBackgroundLayerWindowShown)
            {
                _backgroundLayerWindow.Close();
                _isBackgroundLayerWindowShown = false;
            }
            _inputLabelObservationTimer.Stop();
            _drawableWheelCommitTimer.Stop();
            _screenTracker.SetEnabled(false);
            _fullscreenZoom.Dispose();
            _focusTool.Dispose();
        };
        // The native handle exists only from SourceInitialized onward, so hooking
        // OverlayWindowProc happens here, paired with RemoveHook in Closed. The background layer
        // window is shown and sized first, and its mode is applied after the hook. The
        // null-conditional skips the hook if FromHwnd returns null.
        SourceInitialized += (_, _) =>
        {
            EnsureBackgroundLayerWindowShown();
            SyncBackgroundLayerWindowBounds();
            var interopHelper = new WindowInteropHelper(this);
            _hwndSource = HwndSource.FromHwnd(interopHelper.Handle);
            _hwndSource?.AddHook(OverlayWindowProc);
            ApplyBackgroundLayerMode(_activeBackground.LayerMode);
        };

        // Aligns the counter layer bounds with the window's size at construction, before any
        // SizeChanged event fires.
        SyncCounterLayerBounds();
    }
}
