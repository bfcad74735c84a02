/*
 * Alpha, Beta and Stable release channels; Alpha is the zero default.
 */
namespace QuickPen.App.Updates;

public enum UpdateChannel
{
    Alpha,
    Beta,
    Stable
}
