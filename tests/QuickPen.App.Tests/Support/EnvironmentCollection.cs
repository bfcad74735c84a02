namespace QuickPen.App.Tests.Support;

/// <summary>
/// Tests that read or change QUICKPEN_FFMPEG_PATH run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class EnvironmentCollection
{
    public const string Name = "Process environment";
}
