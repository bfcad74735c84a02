/*
 * Zoom follow modes Normal, CatchUp and Emergency; Normal is the zero default.
 */
namespace QuickPen.App.Infrastructure.Recording;

public enum VideoZoomFollowMode
{
    Normal,
    CatchUp,
    Emergency
}
