using System.Windows;

namespace QuickShot;

public partial class App : Application
{
    private AppController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        // A tray program: closing the overlay or the settings window must not end it, so only
        // AppController.Exit shuts down (ShutdownMode is OnExplicitShutdown).
        base.OnStartup(e);
        _controller = new AppController();
        _controller.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        base.OnExit(e);
    }
}
