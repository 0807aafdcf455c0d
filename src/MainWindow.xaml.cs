using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace QuickShot;

public partial class MainWindow : Window
{
    private readonly AppController _controller;
    private HotkeySpec _hotkey;

    public MainWindow(AppController controller, AppSettings settings)
    {
        _controller = controller;
        InitializeComponent();
        SetSettings(settings);
    }

    /// <summary>
    /// Shows the given settings and drops any unsaved change, because the controller reuses this
    /// window.
    /// </summary>
    [MemberNotNull(nameof(_hotkey))]
    public void SetSettings(AppSettings settings)
    {
        _hotkey = settings.Hotkey;
        HotkeyBox.Text = _hotkey.DisplayText;
        HotkeyRefusedText.Visibility = Visibility.Collapsed;
        StartWithWindowsBox.IsChecked = settings.StartWithWindows;
        SaveFolderBox.Text = settings.SaveFolder;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Hidden rather than closed until the program exits, so the controller can show it again.
        if (_controller.ShouldHideSettingsWindow())
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    private void HotkeyBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Print Screen is taken on key-up, the only form in which Windows hands it to a window.
        if (key != Key.PrintScreen)
        {
            SetHotkey(key);
        }
    }

    private void HotkeyBox_OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.PrintScreen)
        {
            e.Handled = true;
            SetHotkey(key);
        }
    }

    private void SetHotkey(Key key)
    {
        // A modifier alone is not a hotkey; it is read from Keyboard.Modifiers with the next key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        if (!AppSettings.IsAllowedHotkeyKey(key))
        {
            HotkeyRefusedText.Visibility = Visibility.Visible;
            return;
        }

        _hotkey = new HotkeySpec(key, (HotkeyModifiers)Keyboard.Modifiers);
        HotkeyBox.Text = _hotkey.DisplayText;
        HotkeyRefusedText.Visibility = Visibility.Collapsed;
    }

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog { SelectedPath = SaveFolderBox.Text.Trim() };
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            SaveFolderBox.Text = dialog.SelectedPath;
        }
    }

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        _controller.UpdateSettings(new AppSettings
        {
            Hotkey = _hotkey,
            StartWithWindows = StartWithWindowsBox.IsChecked == true,
            SaveFolder = SaveFolderBox.Text.Trim()
        });
        Hide();
    }
}
