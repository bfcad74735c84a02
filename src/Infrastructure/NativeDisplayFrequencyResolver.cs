/*
 * Reads the current refresh rate of a named display by asking the Win32 EnumDisplaySettings call
 * for the mode in use and returning the frequency field of the DEVMODE it fills. A blank device
 * name or a failed call both return 0, so callers must treat 0 as "unknown" rather than as a real
 * rate.
 */
using System.Runtime.InteropServices;

namespace QuickPen.App.Infrastructure;

public static class NativeDisplayFrequencyResolver
{
    /// <summary>
    /// Passed as the mode number, this asks for the settings currently in use instead of an entry
    /// from the list of supported modes.
    /// </summary>
    private const int EnumCurrentSettings = -1;

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern bool EnumDisplaySettings(
        string? deviceName,
        int modeNum,
        ref DevMode devMode);

    public static int ResolveDisplayFrequency(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return 0;
        }

        // dmSize must hold the marshalled size of this struct before the call, because the API
        // reads it to learn which DEVMODE layout it was handed.
        var devMode = new DevMode
        {
            dmSize = (short)Marshal.SizeOf<DevMode>()
        };

        return EnumDisplaySettings(deviceName, EnumCurrentSettings, ref devMode)
            ? devMode.dmDisplayFrequency
            : 0;
    }

    /// <summary>
    /// Field order, widths and the 32-character inline strings follow the ANSI DEVMODE layout;
    /// adding, removing or resizing any field shifts the offset of dmDisplayFrequency and the value
    /// read back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string? dmDeviceName;

        public short dmSpecVersion;

        public short dmDriverVersion;

        public short dmSize;

        public short dmDriverExtra;

        public int dmFields;

        public int dmPositionX;

        public int dmPositionY;

        public int dmDisplayOrientation;

        public int dmDisplayFixedOutput;

        public short dmColor;

        public short dmDuplex;

        public short dmYResolution;

        public short dmTTOption;

        public short dmCollate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string? dmFormName;

        public short dmLogPixels;

        public int dmBitsPerPel;

        public int dmPelsWidth;

        public int dmPelsHeight;

        public int dmDisplayFlags;

        public int dmDisplayFrequency;

        public int dmICMMethod;

        public int dmICMIntent;

        public int dmMediaType;

        public int dmDitherType;

        public int dmReserved1;

        public int dmReserved2;

        public int dmPanningWidth;

        public int dmPanningHeight;
    }
}
