/*
 * Turns a cursor position relative to the menu's origin into a selection on a two-ring radial
 * menu. Select converts the offset to polar form: the radius picks a zone through ResolveRawZone
 * and ResolveEffectiveZone, and the angle picks a main sector and, inside the submenu ring, one
 * child option on that sector's arc. The service keeps the last non-dead zone between calls for
 * hysteresis, so results depend on the order in which cursor positions arrive. It also keeps a
 * per-parent record of last used options, which only SetLastUsedSubmenuSelection fills.
 * RadialSelectionResult is the immutable snapshot each call returns, and RadialSelectionState is a
 * mutable holder with matching ids.
 */
using System.Windows;
using QuickPen.App.Domain;

namespace QuickPen.App.RadialMenu;

/// <summary>
/// Every result sets IsSubmenuActive and IsSubmenuVisible to the same value.
/// HasCursorSubmenuSelection is true exactly when SubOption is non-null, and SelectedSubmenuItemId
/// then equals that option's Id.
/// </summary>
public sealed class RadialSelectionResult
{
    /// <summary>
    /// Null only in dead-zone results. In the submenu ring with a usable locked parent, it is that
    /// parent whatever the cursor angle is.
    /// </summary>
    public RadialMenuSector? MainSector { get; init; }

    public RadialSubOption? SubOption { get; init; }

    public bool IsInDeadZone { get; init; }

    public bool IsSubmenuActive { get; init; }

    public bool IsSubmenuVisible { get; init; }

    public bool HasCursorSubmenuSelection { get; init; }

    public string? SelectedMainItemId { get; init; }

    public string? SelectedSubmenuItemId { get; init; }

    /// <summary>
    /// Holds the parent sector's enum name whenever a submenu list was found for it, and null
    /// otherwise.
    /// </summary>
    public string? ActiveSubmenuParentId { get; init; }

    public IReadOnlyList<RadialSubOption>? SubmenuOptions { get; init; }
}

public sealed class RadialSelectionService
{
    /// <summary>
    /// Radius bands tested by ResolveRawZone. Dead and HysteresisGap are never stored as the
    /// remembered zone.
    /// </summary>
    private enum RadialZone
    {
        Dead,
        Main,
        Submenu,
        HysteresisGap
    }

    private readonly RadialLayoutConfig _config;
    private readonly RadialGeometry _geometry;
    private readonly RadialMenuLayoutCalculator _layoutCalculator;
    private readonly IReadOnlyDictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>> _submenuMap;
    /// <summary>
    /// Keyed by the parent sector's enum name, with keys compared ignoring case, and holds the last
    /// option Id passed for that parent. Select never reads it.
    /// </summary>
    private readonly Dictionary<string, string> _lastUsedSubmenuByParent =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at Main and is reset to Main whenever the cursor enters the dead zone, so a new
    /// gesture that lands in the gap counts as the main ring.
    /// </summary>
    private RadialZone _lastNonDeadZone = RadialZone.Main;

    /// <summary>
    /// The map has the shape RadialMenuSubmenuModel.Build returns. It is stored as given, and any
    /// single Select call can replace it through submenuMapOverride.
    /// </summary>
    public RadialSelectionService(
        RadialLayoutConfig config,
        RadialGeometry geometry,
        IReadOnlyDictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>> submenuMap)
    {
        _config = config;
        _geometry = geometry;
        _layoutCalculator = new RadialMenuLayoutCalculator();
        _submenuMap = submenuMap;
    }

    /// <summary>
    /// Works in a fixed order: zone from radius, then a locked-parent shortcut in the submenu ring,
    /// then the main sector from the angle, then the child option. Any call that reaches the zone
    /// step updates the hysteresis state, so calls must arrive in cursor order.
    /// </summary>
    public RadialSelectionResult Select(
        Point origin,
        Point cursor,
        RadialMenuSector? lockedSubmenuParent = null,
        IReadOnlyList<RadialMenuSector>? visibleMainSectors = null,
        IReadOnlyDictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>>? submenuMapOverride = null)
    {
        var submenuMap = submenuMapOverride ?? _submenuMap;
        var mainSectors = ResolveMainSectors(visibleMainSectors);
        // An empty or null visible list falls back to every enum value, so this count is zero only
        // if RadialMenuSector has no values. This return happens before the zone state is touched.
        if (mainSectors.Count == 0)
        {
            return new RadialSelectionResult { IsInDeadZone = true };
        }

        // In WPF screen coordinates y grows downward, so Atan2 gives degrees in -180..180 that
        // increase clockwise on screen. A cursor straight right is 0, straight down is 90 and
        // straight up is -90.
        var dx = cursor.X - origin.X;
        var dy = cursor.Y - origin.Y;
        var radius = Math.Sqrt(dx * dx + dy * dy);
        var angleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;

        var rawZone = ResolveRawZone(radius);
        var effectiveZone = ResolveEffectiveZone(rawZone);
        if (effectiveZone == RadialZone.Dead)
        {
            return new RadialSelectionResult { IsInDeadZone = true };
        }

        if (effectiveZone == RadialZone.Submenu)
        {
            // A locked parent keeps that sector's submenu open while the cursor stays in the
            // submenu ring, even if the angle points at another sector. A lock whose sector has no
            // entry or an empty list is ignored, and selection falls through to the angle-based
            // path.
            if (lockedSubmenuParent is not null &&
                submenuMap.TryGetValue(lockedSubmenuParent.Value, out var lockedSubmenuOptions) &&
                lockedSubmenuOptions.Count > 0)
            {
                var lockedMainSector = lockedSubmenuParent.Value;
                var lockedMainItemId = GetMainItemId(lockedMainSector);
                var lockedSubOption = ResolveHoveredSubOption(lockedMainSector, lockedSubmenuOptions, angleDeg, mainSectors);
                return lockedSubOption is null
                    ? new RadialSelectionResult
                    {
                        MainSector = lockedMainSector,
                        SubmenuOptions = lockedSubmenuOptions,
                        IsSubmenuActive = true,
                        IsSubmenuVisible = true,
                        SubOption = null,
                        HasCursorSubmenuSelection = false,
                        SelectedMainItemId = lockedMainItemId,
                        ActiveSubmenuParentId = lockedMainItemId,
                        SelectedSubmenuItemId = null
                    }
                    : new RadialSelectionResult
                    {
                        MainSector = lockedMainSector,
                        SubmenuOptions = lockedSubmenuOptions,
                        IsSubmenuActive = true,
                        IsSubmenuVisible = true,
                        SubOption = lockedSubOption,
                        HasCursorSubmenuSelection = true,
                        SelectedMainItemId = lockedMainItemId,
                        ActiveSubmenuParentId = lockedMainItemId,
                        SelectedSubmenuItemId = lockedSubOption.Id
                    };
            }
        }

        // Reached for the Main zone and for the submenu ring without a usable lock. In the submenu
        // ring the parent therefore follows the cursor angle and can change as the cursor sweeps
        // around.
        var index = ResolveMainSectorIndexFromAngle(angleDeg, mainSectors.Count);
        var mainSector = mainSectors[index];
        var mainItemId = GetMainItemId(mainSector);
        // A sector with no submenu entry gives a plain main selection with both submenu flags
        // false.
        if (!submenuMap.TryGetValue(mainSector, out var submenuOptions))
        {
            return new RadialSelectionResult
            {
                MainSector = mainSector,
                SelectedMainItemId = mainItemId,
                ActiveSubmenuParentId = null,
                SelectedSubmenuItemId = null,
                IsSubmenuActive = false,
                IsSubmenuVisible = false,
                HasCursorSubmenuSelection = false
            };
        }

        // In the main ring the parent's submenu is shown, but no child is chosen yet.
        if (effectiveZone != RadialZone.Submenu)
        {
            return new RadialSelectionResult
            {
                MainSector = mainSector,
                SubmenuOptions = submenuOptions,
                IsSubmenuActive = true,
                IsSubmenuVisible = true,
                SubOption = null,
                HasCursorSubmenuSelection = false,
                SelectedMainItemId = mainItemId,
                ActiveSubmenuParentId = mainItemId,
                SelectedSubmenuItemId = null
            };
        }

        var subOption = ResolveHoveredSubOption(mainSector, submenuOptions, angleDeg, mainSectors);
        var activeParentId = GetMainItemId(mainSector);
        return new RadialSelectionResult
        {
            MainSector = mainSector,
            SubmenuOptions = submenuOptions,
            IsSubmenuActive = true,
            IsSubmenuVisible = true,
            SubOption = subOption,
            HasCursorSubmenuSelection = subOption is not null,
            SelectedMainItemId = mainItemId,
            ActiveSubmenuParentId = activeParentId,
            SelectedSubmenuItemId = subOption?.Id
        };
    }

    /// <summary>
    /// Blank or whitespace Ids are ignored. A later call for the same parent overwrites the earlier
    /// Id.
    /// </summary>
    public void SetLastUsedSubmenuSelection(RadialMenuSector mainSector, string optionId)
    {
        if (string.IsNullOrWhiteSpace(optionId))
        {
            return;
        }

        _lastUsedSubmenuByParent[GetMainItemId(mainSector)] = optionId;
    }

    /// <summary>
    /// Returns the live dictionary, so later SetLastUsedSubmenuSelection calls show up in a
    /// reference the caller already holds.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetLastUsedSubmenuByParent()
    {
        return _lastUsedSubmenuByParent;
    }

    /// <summary>
    /// Returns null outside the parent's highlight range or inside the dead band around each child
    /// boundary. Example: with a child step of 20 degrees and SubmenuItemDeadZoneDegrees of 4,
    /// halfGap is 2. An angle 45 degrees past the range start has offsetInStep 5, passes the gap
    /// test and takes index floor(45 / 20) = 2. An angle 39 degrees past the start has offsetInStep
    /// 19, which is above 18, so it returns null.
    /// </summary>
    private RadialSubOption? ResolveHoveredSubOption(
        RadialMenuSector mainSector,
        IReadOnlyList<RadialSubOption> submenuOptions,
        double angleDeg,
        IReadOnlyList<RadialMenuSector> mainSectors)
    {
        if (submenuOptions.Count == 0)
        {
            return null;
        }

        // Uses the same start angle and span as ResolveMainSectorIndexFromAngle, so the submenu
        // arc is centred on the sector that the angle selects.
        var parentCenterAngle = ResolveMainSectorCenterAngle(mainSector, mainSectors);
        var parentSpan = ResolveMainSectorSpan(mainSectors.Count);
        var submenuAngles = _layoutCalculator.GetSubmenuHighlightRange(
            parentCenterAngle,
            parentSpan,
            submenuOptions.Count);
        if (!IsAngleInsideSpan(angleDeg, submenuAngles.StartDeg, submenuAngles.EndDeg))
        {
            return null;
        }

        var spacingStepDeg = _layoutCalculator.GetChildArc(parentSpan);
        var angularOffset = RadialGeometry.NormalizeAngle(angleDeg - submenuAngles.StartDeg);
        var offsetInStep = angularOffset % spacingStepDeg;

        // Only the explicit gap between child sectors should be inactive.
        var requestedGap = Math.Clamp(_config.SubmenuItemDeadZoneDegrees, 0.0, spacingStepDeg * 0.6);
        // The clamp caps the gap at 60 percent of a step, so at least 40 percent of every child
        // slice stays selectable even for large configured values.
        var halfGap = requestedGap / 2.0;
        if (halfGap > 0.0)
        {
            if (offsetInStep < halfGap || offsetInStep > spacingStepDeg - halfGap)
            {
                return null;
            }
        }

        // Subtracting 0.0001 from the total arc keeps an offset that lands exactly on the range
        // end from indexing one past the last option. The clamp then bounds the index at both
        // ends.
        var maxOffset = Math.Min(angularOffset, _layoutCalculator.GetSubmenuTotalArc(parentSpan, submenuOptions.Count) - 0.0001);
        var index = (int)Math.Floor(maxOffset / spacingStepDeg);
        index = Math.Clamp(index, 0, submenuOptions.Count - 1);
        return submenuOptions[index];
    }

    /// <summary>
    /// Compares offsets from startDeg rather than raw angles. A span that normalizes to zero or
    /// below matches nothing.
    /// </summary>
    private static bool IsAngleInsideSpan(double angleDeg, double startDeg, double endDeg)
    {
        var span = RadialGeometry.NormalizeAngle(endDeg - startDeg);
        if (span <= 0.0)
        {
            return false;
        }

        var offset = RadialGeometry.NormalizeAngle(angleDeg - startDeg);
        return offset >= 0.0 && offset < span;
    }

    /// <summary>
    /// Enum name, for example "Pen". It serves both as the result ids and as the key of the
    /// last-used map.
    /// </summary>
    private static string GetMainItemId(RadialMenuSector sector)
    {
        return sector.ToString();
    }

    /// <summary>
    /// Checks run in order: beyond MaxSelectionRadius or inside DeadZoneRadius is Dead, then the
    /// submenu ring, then the main ring, and the space between MainZoneOuterRadius and the submenu
    /// inner radius is the gap. Example with dead 20, main outer 80, submenu inner 95 and max 200:
    /// radius 10 is Dead, 50 is Main, 90 is the gap, 120 is Submenu and 250 is Dead. Because the
    /// submenu test comes first, it wins where the two rings overlap.
    /// </summary>
    private RadialZone ResolveRawZone(double radius)
    {
        if (radius > _config.MaxSelectionRadius)
        {
            return RadialZone.Dead;
        }

        // Forces the submenu ring to start at least one unit past the dead-zone radius, whatever
        // SubmenuHitInnerRadius says.
        var submenuInnerRadius = Math.Max(_config.DeadZoneRadius + 1.0, _config.SubmenuHitInnerRadius);
        if (radius < _config.DeadZoneRadius)
        {
            return RadialZone.Dead;
        }

        if (radius >= submenuInnerRadius)
        {
            return RadialZone.Submenu;
        }

        if (radius < _config.MainZoneOuterRadius)
        {
            return RadialZone.Main;
        }

        return RadialZone.HysteresisGap;
    }

    /// <summary>
    /// Using the example above, moving outward from 50 to 90 stays Main, and moving inward from 120
    /// to 90 stays Submenu. This keeps the selection from flickering at the boundary.
    /// </summary>
    private RadialZone ResolveEffectiveZone(RadialZone rawZone)
    {
        if (rawZone == RadialZone.Dead)
        {
            _lastNonDeadZone = RadialZone.Main;
            return RadialZone.Dead;
        }

        // Inside the gap between zones the previous zone is kept.
        if (rawZone == RadialZone.HysteresisGap)
        {
            return _lastNonDeadZone;
        }

        _lastNonDeadZone = rawZone;
        return rawZone;
    }

    private static IReadOnlyList<RadialMenuSector> ResolveMainSectors(
        IReadOnlyList<RadialMenuSector>? visibleMainSectors)
    {
        if (visibleMainSectors is { Count: > 0 })
        {
            return visibleMainSectors;
        }

        return Enum.GetValues<RadialMenuSector>();
    }

    /// <summary>
    /// Shifts by half a step so that sector 0 is centred on StartAngleDeg. With 4 sectors and
    /// StartAngleDeg of -90, the step is 90 and the guard is -135. A cursor at 0 degrees gives
    /// shifted 135 and index 1, and one at -90 gives shifted 45 and index 0. The modulo folds an
    /// index equal to itemCount back to 0.
    /// </summary>
    private int ResolveMainSectorIndexFromAngle(double angleDeg, int itemCount)
    {
        var step = ResolveMainSectorSpan(itemCount);
        var guard = _config.StartAngleDeg - (step / 2.0);
        var shifted = RadialGeometry.NormalizeAngle(angleDeg - guard);
        return ((int)Math.Floor(shifted / step)) % itemCount;
    }

    private double ResolveMainSectorCenterAngle(RadialMenuSector sector, IReadOnlyList<RadialMenuSector> sectors)
    {
        for (var i = 0; i < sectors.Count; i++)
        {
            if (sectors[i] == sector)
            {
                return _config.StartAngleDeg + (i * ResolveMainSectorSpan(sectors.Count));
            }
        }

        // Reached when a locked parent is not among the visible sectors. Its arc then comes from
        // the fixed geometry instead of the visible layout.
        return _geometry.GetMainSectorCenterAngle(sector);
    }

    /// <summary>
    /// A non-positive count gives a full circle instead of dividing by zero.
    /// </summary>
    private static double ResolveMainSectorSpan(int itemCount)
    {
        if (itemCount <= 0)
        {
            return 360.0;
        }

        return 360.0 / itemCount;
    }

}

/// <summary>
/// Mutable counterpart of the result's id fields. Its LastUsedSubmenuByParent uses the default
/// string comparer, so keys compare case-sensitively, unlike the service's own map.
/// </summary>
public sealed class RadialSelectionState
{
    public string? SelectedMainItemId { get; set; }

    public string? SelectedSubmenuItemId { get; set; }

    public string? ActiveSubmenuParentId { get; set; }

    public bool IsSubmenuVisible { get; set; }

    public Dictionary<string, string> LastUsedSubmenuByParent { get; } = new();
}
