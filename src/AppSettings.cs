/*
 * Defines the capture hotkey and app settings, and stores them as indented JSON under the user's
 * roaming AppData folder. Load falls back to fresh defaults whenever the file is missing,
 * unreadable, deserializes to null or names a key outside the allowed set. Save throws on I/O
 * failure and leaves error handling to its caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace QuickShot;

public sealed record HotkeySpec(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] Key Key,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] HotkeyModifiers Modifiers)
{
    public string DisplayText
    {
        get
        {
            var parts = new List<string>();

            // Modifiers always appear in the order Ctrl, Alt, Shift, Win. For example,
            // Control|Shift with F5 gives "Ctrl + Shift + F5", and PrintScreen alone gives
            // "PrtSc".
            if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(HotkeyModifiers.Windows)) parts.Add("Win");

            parts.Add(Key == Key.PrintScreen ? "PrtSc" : Key.ToString());
            return string.Join(" + ", parts);
        }
    }
}

public sealed class AppSettings
{
    public HotkeySpec Hotkey { get; set; } = new(Key.PrintScreen, HotkeyModifiers.None);
    public bool StartWithWindows { get; set; } = true;
    public string SaveFolder { get; set; } = string.Empty;

    /// <summary>
    /// Returns a new instance on each access, so changing one copy never affects another.
    /// </summary>
    public static AppSettings Default => new()
    {
        Hotkey = new HotkeySpec(Key.PrintScreen, HotkeyModifiers.None),
        StartWithWindows = true,
        SaveFolder = string.Empty
    };

    public static bool IsAllowedHotkeyKey(Key key)
    {
        return key is >= Key.F1 and <= Key.F12
            or Key.Scroll
            or Key.Pause
            or >= Key.PageUp and <= Key.Home
            or Key.PrintScreen;
    }
}

public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public AppSettingsStore()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _settingsPath = Path.Combine(appData, "Capturo", "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return AppSettings.Default;
            }

            var json = File.ReadAllText(_settingsPath);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? AppSettings.Default;
            // A file that names a key outside the allowed set is discarded whole, not just its
            // hotkey.
            return AppSettings.IsAllowedHotkeyKey(settings.Hotkey.Key) ? settings : AppSettings.Default;
        }
        catch
        {
            return AppSettings.Default;
        }
    }

    public void Save(AppSettings settings)
    {
        // Creates the Capturo folder on first save; this does nothing if the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
    }
}
