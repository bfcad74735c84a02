/*
 * One release description as deserialized from the update manifest JSON.
 */
using System;

namespace QuickPen.App.Updates;

public sealed record UpdateManifestEntry(
    string Version,
    DateTimeOffset ReleaseDateUtc,
    string InstallerUrl,
    string InstallerSha256,
    string ReleaseNotesUrl);
