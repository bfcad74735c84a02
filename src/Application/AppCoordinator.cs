/*
 * Starts the overlay host, the global input monitor and the tray host in that order, and disposes
 * them in the reverse order when stopping, so the tray goes first and the overlay last.
 */
using QuickPen.App.Abstractions;

namespace QuickPen.App.Application;

public sealed class AppCoordinator
{
	private readonly ITrayHost _trayHost;
	private readonly IOverlayHost _overlayHost;
	private readonly IGlobalInputMonitor _globalInputMonitor;

	public AppCoordinator(ITrayHost trayHost, IOverlayHost overlayHost, IGlobalInputMonitor globalInputMonitor)
	{
		_trayHost = trayHost;
		_overlayHost = overlayHost;
		_globalInputMonitor = globalInputMonitor;
	}

	public void Start()
	{
		_overlayHost.Start();
		_globalInputMonitor.Start();
		_trayHost.Start();
	}

	public void Stop()
	{
		_trayHost.Dispose();
		_globalInputMonitor.Dispose();
		_overlayHost.Dispose();
	}
}
