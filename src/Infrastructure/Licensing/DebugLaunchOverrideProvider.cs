using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

public sealed class DebugLaunchOverrideProvider : IDebugLaunchOverrideProvider
{
    public DebugLaunchOverrideProvider(string[]? args = null, bool? internalBuildOverride = null)
    {
        bool isInternalBuild = internalBuildOverride ?? IsInternalBuild();
        IsSupportedByCurrentBuild = isInternalBuild;

        if (!isInternalBuild)
        {
            Mode = DebugLaunchOverrideMode.None;
            SourceArgument = null;
            return;
        }

        (DebugLaunchOverrideMode mode, string? sourceArgument) = Resolve(args ?? Environment.GetCommandLineArgs());
        Mode = mode;
        SourceArgument = sourceArgument;
    }

    public bool IsSupportedByCurrentBuild { get; }

    public DebugLaunchOverrideMode Mode { get; }

    public string? SourceArgument { get; }

    private static (DebugLaunchOverrideMode Mode, string? SourceArgument) Resolve(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return (DebugLaunchOverrideMode.None, null);
        }

        for (int index = 0; index < args.Length; index++)
        {
            string argument = args[index]?.Trim() ?? string.Empty;
            if (string.Equals(argument, "--debug-free", StringComparison.OrdinalIgnoreCase))
            {
                return (DebugLaunchOverrideMode.ForceFree, "--debug-free");
            }

            if (string.Equals(argument, "--debug-pro", StringComparison.OrdinalIgnoreCase))
            {
                return (DebugLaunchOverrideMode.ForcePro, "--debug-pro");
            }
        }

        return (DebugLaunchOverrideMode.None, null);
    }

    private static bool IsInternalBuild()
    {
#if QUICKPEN_INTERNAL_BUILD
        return true;
#else
        return false;
#endif
    }
}
