/*
 * Runs the tray application: it loads settings, registers the capture hotkey and builds a tray
 * icon whose menu, clicks and balloon tips lead back into these methods. The hotkey, the "Capture
 * now" item and the tray menu all start a capture, which opens a full-desktop overlay. The overlay
 * reports each saved file through ShowSavedNotification, and clicking that balloon selects the
 * file in Explorer. The settings window is created once and reused, and the _isExiting flag lets
 * it close for real only during Exit.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace QuickShot;

public sealed class AppController : IDisposable
{
    private readonly AppSettingsStore _settingsStore = new();
    private readonly HotkeyManager _hotkeyManager = new();
    private Forms.NotifyIcon? _trayIcon;
    private MainWindow? _settingsWindow;
    /// <summary>
    /// Replaced by Start and UpdateSettings, and read whenever a capture starts or the settings
    /// window opens.
    /// </summary>
    private AppSettings _settings = AppSettings.Default;
    /// <summary>
    /// Guards against a second overlay. It is cleared when the overlay closes or when opening it
    /// fails.
    /// </summary>
    private bool _isCapturing;
    private bool _isExiting;
    private string? _lastSavedPath;

    public void Start()
    {
        // Settings load first because startup registration, the hotkey and the capture folder all
        // depend on them.
        _settings = _settingsStore.Load();
        StartupManager.SetEnabled(_settings.StartWithWindows);
        CreateTrayIcon();
        // At startup a hotkey failure stays silent; only UpdateSettings shows a balloon for it.
        RegisterHotkey(showErrors: false);
    }

    public void UpdateSettings(AppSettings settings)
    {
        // The new settings take effect in memory even if saving them below throws.
        _settings = settings;

        try
        {
            _settingsStore.Save(_settings);
            StartupManager.SetEnabled(_settings.StartWithWindows);
            RegisterHotkey(showErrors: true);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show($"Capturo could not save your settings.\n\n{ex.Message}", "Capturo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void CaptureNow()
    {
        if (_isCapturing)
        {
            return;
        }

        _isCapturing = true;

        try
        {
            var desktop = ScreenCapture.CaptureVirtualDesktop();
            var overlay = new CaptureOverlayWindow(desktop, ShowSavedNotification, _settings.SaveFolder);
            // Re-enables capturing only once this overlay is gone, however it was closed.
            overlay.Closed += (_, _) => _isCapturing = false;
            overlay.Show();
            overlay.Activate();
        }
        catch (Exception ex)
        {
            _isCapturing = false;
            MessageBox.Show($"Capturo could not start the screenshot overlay.\n\n{ex.Message}", "Capturo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void ShowSettingsWindow()
    {
        try
        {
            if (_settingsWindow is { IsVisible: true })
            {
                _settingsWindow.Activate();
                return;
            }

            // Builds the window only once; later calls refresh it with the current settings and
            // show it again.
            _settingsWindow ??= new MainWindow(this, _settings);
            _settingsWindow.SetSettings(_settings);
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show($"Capturo could not open settings.\n\n{ex.Message}", "Capturo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void Exit()
    {
        // Set before Close so that ShouldHideSettingsWindow returns false while the window is
        // closing.
        _isExiting = true;
        _settingsWindow?.Close();
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        _hotkeyManager.HotkeyPressed -= OnHotkeyPressed;
        _hotkeyManager.Dispose();

        if (_trayIcon is not null)
        {
            // Hiding the icon first removes it from the notification area before its handle is
            // released.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }

    /// <summary>
    /// Returns false only after Exit has begun.
    /// </summary>
    internal bool ShouldHideSettingsWindow() => !_isExiting;

    private void RegisterHotkey(bool showErrors)
    {
        // Unsubscribing first keeps repeated calls from attaching the handler more than once.
        _hotkeyManager.HotkeyPressed -= OnHotkeyPressed;
        _hotkeyManager.HotkeyPressed += OnHotkeyPressed;

        if (_hotkeyManager.Register(_settings.Hotkey))
        {
            return;
        }

        var message = $"Could not start the keyboard listener for {_settings.Hotkey.DisplayText}.";

        if (showErrors)
        {
            _trayIcon?.ShowBalloonTip(5000, "Capturo", message, Forms.ToolTipIcon.Info);
        }
    }

    private void CreateTrayIcon()
    {
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = CreateTrayIconImage(),
            Text = "Capturo",
            Visible = true,
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };

        _trayIcon.ContextMenuStrip.Items.Add("Capture now", null, (_, _) => CaptureNow());
        _trayIcon.ContextMenuStrip.Items.Add("Settings", null, (_, _) => ShowSettingsWindow());
        _trayIcon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());
        _trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Exit());
        _trayIcon.BalloonTipClicked += (_, _) => OpenLastSavedFolder();
        _trayIcon.DoubleClick += (_, _) => ShowSettingsWindow();
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                ShowSettingsWindow();
            }
        };
    }

    private void OnHotkeyPressed(object? sender, EventArgs e)
    {
        // Runs the capture on the WPF dispatcher thread, because it creates and shows windows.
        Application.Current.Dispatcher.Invoke(CaptureNow);
    }

    private void ShowSavedNotification(string savedPath)
    {
        _lastSavedPath = savedPath;
        _trayIcon?.ShowBalloonTip(
            5000,
            "Capturo",
            "Screenshot saved. Click here to open its folder.",
            Forms.ToolTipIcon.Info);
    }

    private void OpenLastSavedFolder()
    {
        // Does nothing if no screenshot has been saved yet or the file has since been removed.
        if (string.IsNullOrWhiteSpace(_lastSavedPath) || !File.Exists(_lastSavedPath))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{_lastSavedPath}\"",
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    private static Drawing.Icon CreateTrayIconImage()
    {
        var path = Environment.ProcessPath;

        if (string.IsNullOrWhiteSpace(path))
        {
            return Drawing.SystemIcons.Application;
        }

        // Uses the executable's own icon and falls back to the generic application icon.
        return Drawing.Icon.ExtractAssociatedIcon(path) ?? Drawing.SystemIcons.Application;
    }
}
