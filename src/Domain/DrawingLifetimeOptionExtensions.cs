/*
 * Converts a lifetime option to a TimeSpan of one to five seconds. Disabled gives null, and so
 * does any value not listed, including integers cast to the enum.
 */
namespace QuickPen.App.Domain;

public static class DrawingLifetimeOptionExtensions
{
    public static TimeSpan? ToLifetime(this DrawingLifetimeOption option)
    {
        return option switch
        {
            DrawingLifetimeOption.Disabled => null,
            DrawingLifetimeOption.OneSecond => TimeSpan.FromSeconds(1),
            DrawingLifetimeOption.TwoSeconds => TimeSpan.FromSeconds(2),
            DrawingLifetimeOption.ThreeSeconds => TimeSpan.FromSeconds(3),
            DrawingLifetimeOption.FourSeconds => TimeSpan.FromSeconds(4),
            DrawingLifetimeOption.FiveSeconds => TimeSpan.FromSeconds(5),
            _ => null
        };
    }
}
