/*
 * Covers three pure helpers: mapping radial sectors and sub-options to action ids, locking a
 * Shift-drag to one axis, and turning held virtual-key codes into display text.
 */
using QuickPen.App.Domain;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;

namespace QuickPen.App.Tests;

public class RadialAndInputTests
{
    [Fact]
    public void RadialSectorAndOptionResolveToActions()
    {
        var resolver = new RadialShortcutActionResolver();

        // A sector with no option resolves to that sector's default action; an option resolves to
        // its own action.
        Assert.True(resolver.TryResolve(RadialMenuSector.Shapes, null, out var main));
        Assert.Equal("ToolId.ShapeCircle", main);
        Assert.True(resolver.TryResolve(RadialMenuSector.Pen, "arrow_pen", out var sub));
        Assert.Equal("ToolId.ArrowPen", sub);

        // An option from another sector, a blank option or a null sector all fail to resolve.
        Assert.False(resolver.TryResolve(RadialMenuSector.Shapes, "pen", out _));
        Assert.False(resolver.TryResolve(RadialMenuSector.Slots, " ", out _));
        Assert.False(resolver.TryResolve(null, "pen", out _));
    }

    [Fact]
    public void ShiftLocksDragToTheFirstDominantAxis()
    {
        // With Shift held and a move of 10 across and 3 down, horizontal dominates: the axis locks
        // and y snaps back to the start.
        var point = MoveDragAxisConstraint.ConstrainDragPoint(0, 0, 10, 3, true, MoveDragAxis.None, out var axis);
        Assert.Equal((10d, 0d), point);
        Assert.Equal(MoveDragAxis.Horizontal, axis);

        // The locked axis is passed back in, so a now mostly vertical move of 2 across and 30 down
        // still keeps only x.
        point = MoveDragAxisConstraint.ConstrainDragPoint(0, 0, 2, 30, true, axis, out axis);
        Assert.Equal((2d, 0d), point);

        // Releasing Shift returns the raw point and resets the axis to None.
        point = MoveDragAxisConstraint.ConstrainDragPoint(0, 0, 2, 30, false, axis, out axis);
        Assert.Equal((2d, 30d), point);
        Assert.Equal(MoveDragAxis.None, axis);
    }

    [Fact]
    public void InputDisplayShowsChordsButNotPlainTyping()
    {
        // The key codes arrive in an arbitrary order, and the formatter produces a fixed " +
        // "-joined order.
        Assert.Equal("Ctrl + Shift + Delete + S", InputDisplayFormatter.FormatKeyboard(new[] { 0x53, 0xA0, 0x2E, 0xA2 }));
        Assert.Equal("Alt + Num 5", InputDisplayFormatter.FormatKeyboard(new[] { 0x65, 0x12 }));
        Assert.Equal("F5", InputDisplayFormatter.FormatKeyboard(new[] { 0x74 }));
        // A lone plain key and an empty set both fall back to DefaultDisplayText, so ordinary
        // typing is not echoed.
        Assert.Equal(InputDisplayFormatter.DefaultDisplayText, InputDisplayFormatter.FormatKeyboard(new[] { 0x41 }));
        Assert.Equal(InputDisplayFormatter.DefaultDisplayText, InputDisplayFormatter.FormatKeyboard(Array.Empty<int>()));
    }
}
