using System.Windows;

namespace QuickShot;

public partial class TextEntryWindow : Window
{
    private TextEntryWindow(string initialText)
    {
        InitializeComponent();
        InputBox.Text = initialText;
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>
    /// Returns null on Cancel, Esc or close. The owner keeps the dialog above the topmost overlay.
    /// </summary>
    public static string? Prompt(Window owner, string initialText = "")
    {
        var window = new TextEntryWindow(initialText) { Owner = owner };
        return window.ShowDialog() == true ? window.InputBox.Text : null;
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
