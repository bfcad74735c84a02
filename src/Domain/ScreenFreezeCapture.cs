/*
 * Immutable result of freezing a screen: the image bytes plus the monitor's position, size and
 * device name, all required when it is created.
 */
namespace QuickPen.App.Domain;

public sealed class ScreenFreezeCapture
{
    public required byte[] ImageBytes { get; init; }

    public required int MonitorLeft { get; init; }

    public required int MonitorTop { get; init; }

    public required int MonitorWidth { get; init; }

    public required int MonitorHeight { get; init; }

    public required string MonitorDeviceName { get; init; }
}
