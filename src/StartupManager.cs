/*
 * Turns start at sign-in on or off for the current user by writing or deleting a value under the
 * per-user Windows Run registry key.
 */
using Microsoft.Win32;

namespace QuickShot;

public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Capturo";

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            // Quoted because the path may contain spaces.
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            // A missing value is ignored, so turning it off twice does not throw.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
