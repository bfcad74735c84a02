// Test-only copies of WPF's System.Windows.Input.Key and ModifierKeys (WindowsBase does not load
// on Linux), with WPF's numeric values for the members that the linked shortcut code uses.
namespace System.Windows.Input;

public enum Key
{
    None = 0,
    Back = 2,
    Tab = 3,
    Enter = 6,
    Escape = 13,
    Space = 18,
    PrintScreen = 30,
    Delete = 32,
    D0 = 34, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A = 44, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LWin = 70,
    RWin = 71,
    NumPad0 = 74, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
    F1 = 90,
    LeftShift = 116, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
    OemMinus = 143,
    System = 156,
}

[Flags]
public enum ModifierKeys
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8,
}
