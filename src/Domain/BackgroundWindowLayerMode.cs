/*
 * Where the background window sits relative to other applications' windows.
 */
namespace QuickPen.App.Domain;

public enum BackgroundWindowLayerMode
{
    BehindApps,
    BetweenApps,
    OnTop
}
