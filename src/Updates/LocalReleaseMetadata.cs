/*
 * Version text and release date of the locally installed build.
 */
using System;

namespace QuickPen.App.Updates;

public sealed record LocalReleaseMetadata(string Version, DateTimeOffset ReleaseDateUtc);
