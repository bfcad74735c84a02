/*
 * Animates the zoom camera viewport, a rectangle inside the recording region, so that it resizes
 * toward the selected zoom level and pans after the cursor. SetZoomLevel only stores targets, and
 * Update must run once per frame with the elapsed time and the cursor position. Update smooths
 * cursor velocity, damps the size, and gets a desired position from VideoZoomViewportFollower, or
 * re-centers on a fixed anchor when returning to 1x. It then picks a follow mode that sets how
 * fast position damping reacts, clamps the result into the region and updates overlay opacity. All
 * damping goes through SmoothDamp, whose velocity fields carry over between frames.
 */
using QuickPen.App.Domain;
using System;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// Cursor approach + soft safe zone (see VideoZoomViewportFollower). Normal = gentle retarget; CatchUp = lag/fast move;
/// Emergency = cursor outside viewport or near the viewport edge.
/// </summary>
public sealed class VideoZoomController
{
    /// <summary>
    /// Tolerance in pixels for treating the viewport as back at the full region; the overlay starts
    /// fading out only after this is met.
    /// </summary>
    private const double SettlePositionEpsilon = 0.6;
    private const double SettleSizeEpsilon = 0.6;

    private readonly ZoomRect _recordingRegion;
    private readonly VideoZoomViewportFollower _follower = new();

    private ZoomRect _currentViewport;
    private ZoomRect _desiredViewport;
    private double _targetWidth;
    private double _targetHeight;

    /// <summary>
    /// Per-axis velocities owned by SmoothDamp. They persist across Update calls and are zeroed
    /// when a target is reached or the viewport is pinned at a clamp edge.
    /// </summary>
    private double _velocityX;
    private double _velocityY;
    private double _sizeVelocityW;
    private double _sizeVelocityH;

    /// <summary>
    /// Previous cursor position. _hasCursorSample stays false until the first Update, so the first
    /// frame reports zero cursor velocity and SetZoomLevel centers on the region instead of the
    /// cursor.
    /// </summary>
    private double _lastCursorX;
    private double _lastCursorY;
    private bool _hasCursorSample;
    private double _smoothedVelocityX;
    private double _smoothedVelocityY;
    private double _overlayOpacity;
    /// <summary>
    /// Center of the viewport at the moment 1x was requested. While zooming out, the growing
    /// viewport stays centered on it until clamping pushes it inward.
    /// </summary>
    private double _zoomOutAnchorX;
    private double _zoomOutAnchorY;
    private bool _hasZoomOutAnchor;

    public VideoZoomController(ZoomRect recordingRegion)
    {
        _recordingRegion = recordingRegion;
        _currentViewport = recordingRegion;
        _desiredViewport = recordingRegion;
        _targetWidth = recordingRegion.Width;
        _targetHeight = recordingRegion.Height;
        CurrentFollowMode = VideoZoomFollowMode.Normal;
        CurrentZoomLevel = VideoRecordingZoomLevel.Zoom1x;
        CurrentState = new VideoRecordingZoomFrameState(CurrentZoomLevel, _recordingRegion, _currentViewport, false, 0d);
    }

    public VideoRecordingZoomLevel CurrentZoomLevel { get; private set; }

    public VideoZoomFollowMode CurrentFollowMode { get; private set; }

    public VideoRecordingZoomFrameState CurrentState { get; private set; }

    public void SetZoomLevel(VideoRecordingZoomLevel zoomLevel, double cursorX, double cursorY)
    {
        CurrentZoomLevel = zoomLevel;
        if (zoomLevel == VideoRecordingZoomLevel.Zoom1x)
        {
            _zoomOutAnchorX = _currentViewport.Left + (_currentViewport.Width / 2d);
            _zoomOutAnchorY = _currentViewport.Top + (_currentViewport.Height / 2d);
            _hasZoomOutAnchor = true;
        }
        else
        {
            _hasZoomOutAnchor = false;
        }
        var (targetWidth, targetHeight) = ResolveViewportSize(zoomLevel);
        _targetWidth = targetWidth;
        _targetHeight = targetHeight;

        var hotX = _hasCursorSample ? cursorX : _recordingRegion.CenterX;
        var hotY = _hasCursorSample ? cursorY : _recordingRegion.CenterY;
        var candidateViewport = new ZoomRect(
            hotX - (_targetWidth / 2d),
            hotY - (_targetHeight / 2d),
            _targetWidth,
            _targetHeight);
        // The follower's result replaces this desired viewport on the next Update.
        _desiredViewport = ClampViewport(candidateViewport);

        // The size computed above is still used to place the desired viewport. For 1x the size
        // target is then replaced by the region's own size.
        if (zoomLevel == VideoRecordingZoomLevel.Zoom1x)
        {
            // End exactly at the full recording bounds.
            _targetWidth = _recordingRegion.Width;
            _targetHeight = _recordingRegion.Height;
        }
    }

    public VideoRecordingZoomFrameState Update(TimeSpan delta, double cursorX, double cursorY)
    {
        // Frame time is clamped to the range 1 ms to 100 ms. This stops a stall from producing a
        // huge jump and keeps a zero delta from dividing by zero in the velocity estimate.
        var dt = Math.Clamp(delta.TotalSeconds, 1d / 1000d, 0.1d);

        var rawVelocityX = 0d;
        var rawVelocityY = 0d;
        if (_hasCursorSample)
        {
            rawVelocityX = (cursorX - _lastCursorX) / dt;
            rawVelocityY = (cursorY - _lastCursorY) / dt;
        }

        _lastCursorX = cursorX;
        _lastCursorY = cursorY;
        _hasCursorSample = true;

        // Frame-rate-independent exponential smoothing: at 60 fps, dt ≈ 0.0167 s gives alpha = 1 -
        // exp(-0.0167/0.055) ≈ 0.26, so about a quarter of the gap to the raw velocity closes each
        // frame.
        var cursorVelAlpha = 1d - Math.Exp(-dt / VideoZoomTuning.CursorVelocitySmoothingSeconds);
        _smoothedVelocityX += (rawVelocityX - _smoothedVelocityX) * cursorVelAlpha;
        _smoothedVelocityY += (rawVelocityY - _smoothedVelocityY) * cursorVelAlpha;
        var speed = Math.Sqrt((_smoothedVelocityX * _smoothedVelocityX) + (_smoothedVelocityY * _smoothedVelocityY));

        // Size is damped first, keeping the current top-left, with its own fixed cap of 18000
        // px/s. The clamp then keeps the resized rectangle inside the region.
        var nextWidth = SmoothDamp(_currentViewport.Width, _targetWidth, ref _sizeVelocityW, VideoZoomTuning.ZoomTransitionSmoothingSeconds, 18000d, dt);
        var nextHeight = SmoothDamp(_currentViewport.Height, _targetHeight, ref _sizeVelocityH, VideoZoomTuning.ZoomTransitionSmoothingSeconds, 18000d, dt);
        var sizedViewport = ClampViewport(new ZoomRect(_currentViewport.Left, _currentViewport.Top, nextWidth, nextHeight));

        VideoZoomFollowResult follow;
        if (CurrentZoomLevel == VideoRecordingZoomLevel.Zoom1x)
        {
            // Zooming out bypasses the follower. The viewport grows around the anchor, or around
            // its current left/top if there is no anchor. The result carries no cursor flags, so
            // the mode is Normal unless speed or lag force CatchUp.
            var anchorCenterX = _hasZoomOutAnchor
                ? _zoomOutAnchorX
                : _currentViewport.Left + (sizedViewport.Width / 2d);
            var anchorCenterY = _hasZoomOutAnchor
                ? _zoomOutAnchorY
                : _currentViewport.Top + (sizedViewport.Height / 2d);
            var zoomOutViewport = ClampViewport(new ZoomRect(
                anchorCenterX - (sizedViewport.Width / 2d),
                anchorCenterY - (sizedViewport.Height / 2d),
                sizedViewport.Width,
                sizedViewport.Height));
            follow = new VideoZoomFollowResult(zoomOutViewport, false, false, false, 0d, Math.Min(_recordingRegion.Width, _recordingRegion.Height));
        }
        else
        {
            follow = _follower.ComputeDesiredViewport(
            sizedViewport,
            _recordingRegion,
            cursorX,
            cursorY,
            _smoothedVelocityX,
            _smoothedVelocityY,
            CurrentZoomLevel);
        }
        _desiredViewport = follow.DesiredViewport;

        // Straight-line distance between the damped top-left and the desired top-left; a distance
        // of 40 px or more selects CatchUp.
        var lagDistance = Math.Sqrt(
            Math.Pow(_desiredViewport.Left - sizedViewport.Left, 2d) +
            Math.Pow(_desiredViewport.Top - sizedViewport.Top, 2d));

        CurrentFollowMode = ResolveFollowMode(
            follow,
            speed,
            lagDistance);

        ResolveAdaptiveMotion(
            CurrentFollowMode,
            out var adaptiveSmoothSeconds,
            out var adaptiveMaxSpeed);

        var targetLeft = _desiredViewport.Left;
        var targetTop = _desiredViewport.Top;
        // Position damping starts from the resized viewport, so size and position changes within
        // one frame combine.
        var nextLeft = SmoothDamp(sizedViewport.Left, targetLeft, ref _velocityX, adaptiveSmoothSeconds, adaptiveMaxSpeed, dt);
        var nextTop = SmoothDamp(sizedViewport.Top, targetTop, ref _velocityY, adaptiveSmoothSeconds, adaptiveMaxSpeed, dt);

        _currentViewport = ClampViewport(new ZoomRect(nextLeft, nextTop, sizedViewport.Width, sizedViewport.Height));
        // Runs after clamping, so velocity that would keep pushing into an edge is discarded.
        ApplyClampVelocityStabilization(targetLeft, targetTop);

        // Fade-out starts only once the viewport is within the settle tolerance of the full
        // region. At 60 fps each frame removes about 0.0167/0.13 ≈ 0.13 opacity, so the fade takes
        // roughly eight frames.
        if (CurrentZoomLevel == VideoRecordingZoomLevel.Zoom1x && IsSettledToRecordingRegion())
        {
            // Fade and animation are independent; opacity alone controls removal.
            _overlayOpacity = Math.Max(0d, _overlayOpacity - (dt / VideoZoomTuning.OverlayFadeOutSeconds));
        }
        else if (CurrentZoomLevel != VideoRecordingZoomLevel.Zoom1x)
        {
            // Fades in over 0.09 s while any level other than 1x is selected. At 1x, opacity is
            // left unchanged until the viewport has settled.
            _overlayOpacity = Math.Min(1d, _overlayOpacity + (dt / VideoZoomTuning.OverlayFadeInSeconds));
        }

        // At 1x the zoom still counts as active until opacity falls to 0.01 or below, so the
        // overlay can finish its fade.
        var isZoomActive = CurrentZoomLevel != VideoRecordingZoomLevel.Zoom1x || _overlayOpacity > 0.01d;
        CurrentState = new VideoRecordingZoomFrameState(
            CurrentZoomLevel,
            _recordingRegion,
            _currentViewport,
            isZoomActive,
            Math.Clamp(_overlayOpacity, 0d, 1d));

        return CurrentState;
    }

    /// <summary>
    /// Checked in priority order. Any outside or near-edge flag gives Emergency. Otherwise, speed
    /// of at least 1700 px/s, a safe-zone violation over 8 px or lag of at least 40 px gives
    /// CatchUp. Every other case is Normal.
    /// </summary>
    private static VideoZoomFollowMode ResolveFollowMode(VideoZoomFollowResult follow, double speed, double lagDistance)
    {
        if (follow.CursorOutsideViewport || follow.CursorNearViewportEdge)
        {
            return VideoZoomFollowMode.Emergency;
        }

        if (speed >= VideoZoomTuning.HighVelocityThresholdPixelsPerSecond ||
            follow.SafeZoneViolationPixels > 8d ||
            lagDistance >= VideoZoomTuning.CatchUpLagThresholdPixels)
        {
            return VideoZoomFollowMode.CatchUp;
        }

        if (speed <= VideoZoomTuning.LowVelocityThresholdPixelsPerSecond && !follow.CursorOutsideSafeZone)
        {
            return VideoZoomFollowMode.Normal;
        }

        return VideoZoomFollowMode.Normal;
    }

    /// <summary>
    /// Faster modes get shorter smoothing and higher caps. For example, Emergency uses 0.035 s and
    /// 28000 px/s, against 0.11 s and 7000 px/s for Normal.
    /// </summary>
    private static void ResolveAdaptiveMotion(
        VideoZoomFollowMode mode,
        out double smoothSeconds,
        out double maxSpeed)
    {
        switch (mode)
        {
            case VideoZoomFollowMode.Emergency:
                smoothSeconds = VideoZoomTuning.EmergencySmoothingSeconds;
                maxSpeed = VideoZoomTuning.EmergencyMaxSpeedPixelsPerSecond;
                break;
            case VideoZoomFollowMode.CatchUp:
                smoothSeconds = VideoZoomTuning.CatchUpSmoothingSeconds;
                maxSpeed = VideoZoomTuning.CatchUpMaxSpeedPixelsPerSecond;
                break;
            default:
                smoothSeconds = VideoZoomTuning.NormalSmoothingSeconds;
                maxSpeed = VideoZoomTuning.NormalMaxSpeedPixelsPerSecond;
                break;
        }
    }

    /// <summary>
    /// Divides the region size by the level's factor, never going below 1 px; a factor of 2 on a
    /// 1920x1080 region gives 960x540.
    /// </summary>
    private (double Width, double Height) ResolveViewportSize(VideoRecordingZoomLevel zoomLevel)
    {
        var factor = zoomLevel.Factor();
        var width = Math.Max(1d, _recordingRegion.Width / factor);
        var height = Math.Max(1d, _recordingRegion.Height / factor);
        return (width, height);
    }

    private bool IsSettledToRecordingRegion()
    {
        return Math.Abs(_currentViewport.Left - _recordingRegion.Left) <= SettlePositionEpsilon &&
               Math.Abs(_currentViewport.Top - _recordingRegion.Top) <= SettlePositionEpsilon &&
               Math.Abs(_currentViewport.Width - _recordingRegion.Width) <= SettleSizeEpsilon &&
               Math.Abs(_currentViewport.Height - _recordingRegion.Height) <= SettleSizeEpsilon;
    }

    /// <summary>
    /// Limits the size to between 1 px and the region size, then shifts the rectangle so it lies
    /// inside the region. For example, a 960-wide viewport at left 1200 in a region spanning 0 to
    /// 1920 moves to left 960.
    /// </summary>
    private ZoomRect ClampViewport(ZoomRect viewport)
    {
        var width = Math.Clamp(viewport.Width, 1d, _recordingRegion.Width);
        var height = Math.Clamp(viewport.Height, 1d, _recordingRegion.Height);
        var maxLeft = _recordingRegion.Right - width;
        var maxTop = _recordingRegion.Bottom - height;
        var left = Math.Clamp(viewport.Left, _recordingRegion.Left, maxLeft);
        var top = Math.Clamp(viewport.Top, _recordingRegion.Top, maxTop);

        return new ZoomRect(left, top, width, height);
    }

    /// <summary>
    /// An axis velocity is zeroed only when the viewport is within 0.001 px of a boundary and the
    /// target lies on or beyond it, so motion back away from the edge keeps its velocity.
    /// </summary>
    private void ApplyClampVelocityStabilization(double desiredLeft, double desiredTop)
    {
        var maxLeft = _recordingRegion.Right - _currentViewport.Width;
        var maxTop = _recordingRegion.Bottom - _currentViewport.Height;
        var isAtLeftBoundary = Math.Abs(_currentViewport.Left - _recordingRegion.Left) <= 0.001d;
        var isAtRightBoundary = Math.Abs(_currentViewport.Left - maxLeft) <= 0.001d;
        var isAtTopBoundary = Math.Abs(_currentViewport.Top - _recordingRegion.Top) <= 0.001d;
        var isAtBottomBoundary = Math.Abs(_currentViewport.Top - maxTop) <= 0.001d;

        if ((isAtLeftBoundary && desiredLeft <= _recordingRegion.Left) ||
            (isAtRightBoundary && desiredLeft >= maxLeft))
        {
            _velocityX = 0d;
        }

        if ((isAtTopBoundary && desiredTop <= _recordingRegion.Top) ||
            (isAtBottomBoundary && desiredTop >= maxTop))
        {
            _velocityY = 0d;
        }
    }

    /// <summary>
    /// One step of a critically damped spring; the denominator polynomial approximates
    /// exp(-omega*dt). The distance to the target is limited to maxSpeed*smoothTime, for example
    /// 7000*0.11 = 770 px in Normal mode.
    /// </summary>
    private static double SmoothDamp(
        double current,
        double target,
        ref double currentVelocity,
        double smoothTime,
        double maxSpeed,
        double deltaTime)
    {
        // The floor keeps the division that computes omega away from zero.
        smoothTime = Math.Max(0.0001d, smoothTime);
        var omega = 2d / smoothTime;
        var x = omega * deltaTime;
        var exp = 1d / (1d + x + (0.48d * x * x) + (0.235d * x * x * x));

        var change = current - target;
        var originalTo = target;
        var maxChange = maxSpeed * smoothTime;
        change = Math.Clamp(change, -maxChange, maxChange);
        target = current - change;

        var temp = (currentVelocity + (omega * change)) * deltaTime;
        currentVelocity = (currentVelocity - (omega * temp)) * exp;
        var output = target + ((change + temp) * exp);

        // If the step crossed the original target, the output snaps to it and the velocity is
        // cleared, so the value does not oscillate past it.
        if ((originalTo - current > 0d) == (output > originalTo))
        {
            output = originalTo;
            currentVelocity = 0d;
        }

        return output;
    }
}
