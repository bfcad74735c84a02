/*
 * Reports a launch-time plan override: whether the build supports it, its mode and its source
 * argument.
 */
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Abstractions.Licensing;

public interface IDebugLaunchOverrideProvider
{
    bool IsSupportedByCurrentBuild { get; }
    DebugLaunchOverrideMode Mode { get; }
    string? SourceArgument { get; }
}
