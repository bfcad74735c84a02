/*
 * Carries an ffmpeg build check's outcome: compatibility, raw output and violations.
 */
using System.Collections.Generic;

namespace QuickPen.App.Infrastructure.Recording;

public sealed record FfmpegBuildValidationResult(bool IsCompatible, string RawOutput, IReadOnlyList<string> Violations);
