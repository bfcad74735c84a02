/*
 * Audio source for recording: none, system loopback, microphone, or mixed.
 */
namespace QuickPen.App.Infrastructure.Recording;

public enum AudioCaptureOption
{
    None,
    SystemLoopback,
    Microphone,
    Mixed
}
