/*
 * Recording quality levels Low, Mid and High; Low is the zero default.
 */
namespace QuickPen.App.Domain;

public enum VideoRecordingQuality
{
    Low,
    Mid,
    High
}
