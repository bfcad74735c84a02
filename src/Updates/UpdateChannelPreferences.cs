/*
 * Whether the user accepts alpha and beta releases when updating.
 */
namespace QuickPen.App.Updates;

public readonly record struct UpdateChannelPreferences(bool InstallAlpha, bool InstallBeta);
