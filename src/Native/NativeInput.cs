using System.Runtime.InteropServices;
using Point = System.Windows.Point;

namespace QuickPen.App.Native;

/// <summary>
/// Reads the global key, button and cursor state and sends simulated mouse input through user32.
/// Positions are physical screen pixels.
/// </summary>
public sealed class NativeInput
{
    private const int VkLButton = 0x01;
    private const int VkRButton = 0x02;
    private const int VkMButton = 0x04;
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLShift = 0xA0;
    private const int VkRShift = 0xA1;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;
    private const int VkD1 = 0x31;
    private const int VkNumPad1 = 0x61;

    private const uint InputMouse = 0;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;
    private const uint MouseEventRightDown = 0x0008;
    private const uint MouseEventRightUp = 0x0010;
    private const uint MouseEventMiddleDown = 0x0020;
    private const uint MouseEventMiddleUp = 0x0040;
    private const uint MouseEventWheel = 0x0800;

    public bool IsShiftPressed() => IsDown(VkShift);
    public bool IsControlPressed() => IsDown(VkControl);
    public bool IsAltPressed() => IsDown(VkMenu);
    public bool IsWindowsPressed() => IsDown(VkLWin) || IsDown(VkRWin);
    public bool IsLeftButtonPressed() => IsDown(VkLButton);
    public bool IsRightButtonPressed() => IsDown(VkRButton);
    public bool IsMiddleButtonPressed() => IsDown(VkMButton);
    public bool IsD1Pressed() => IsDown(VkD1);
    public bool IsD2Pressed() => IsDown(VkD1 + 1);
    public bool IsD3Pressed() => IsDown(VkD1 + 2);
    public bool IsD4Pressed() => IsDown(VkD1 + 3);
    public bool IsNumPad1Pressed() => IsDown(VkNumPad1);
    public bool IsNumPad2Pressed() => IsDown(VkNumPad1 + 1);
    public bool IsNumPad3Pressed() => IsDown(VkNumPad1 + 2);
    public bool IsNumPad4Pressed() => IsDown(VkNumPad1 + 3);
    public bool IsPPressed() => IsDown('P');
    public bool IsYPressed() => IsDown('Y');
    public bool IsZPressed() => IsDown('Z');

    public bool IsAnyNonShiftKeyPressed() =>
        GetPressedKeyboardVirtualKeys().Any(key => key is not (VkShift or VkLShift or VkRShift));

    /// <summary>
    /// Every keyboard key held now, in virtual-key order; mouse buttons are left out.
    /// </summary>
    public IReadOnlyList<int> GetPressedKeyboardVirtualKeys()
    {
        var pressed = new List<int>();
        for (var key = 0x08; key <= 0xFE; key++)
        {
            if (IsDown(key))
            {
                pressed.Add(key);
            }
        }

        return pressed;
    }

    public Point GetCursorPosition() =>
        NativeMethods.TryGetCursorPosition(out var point) ? point : new Point(0, 0);

    public void SimulateLeftClick() => SendMouse(MouseEventLeftDown, MouseEventLeftUp, 0);
    public void SimulateRightClick() => SendMouse(MouseEventRightDown, MouseEventRightUp, 0);
    public void SimulateMiddleClick() => SendMouse(MouseEventMiddleDown, MouseEventMiddleUp, 0);
    public void SimulateMouseWheel(int wheelDelta) => SendMouse(MouseEventWheel, 0, wheelDelta);

    private static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private static void SendMouse(uint first, uint second, int mouseData)
    {
        var inputs = second == 0
            ? new[] { MouseInput(first, mouseData) }
            : new[] { MouseInput(first, 0), MouseInput(second, 0) };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    private static Input MouseInput(uint flags, int mouseData) =>
        new() { Type = InputMouse, Mouse = new MouseInputData { Flags = flags, MouseData = mouseData } };

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public MouseInputData Mouse;
    }

    /// <summary>
    /// MOUSEINPUT; as the largest member of the INPUT union on 64-bit it gives INPUT its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputData
    {
        public int Dx;
        public int Dy;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
