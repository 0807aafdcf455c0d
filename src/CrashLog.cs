namespace QuickShot;

public static class CrashLog
{
    public static void Write(Exception exception)
    {
        try
        {
            // The same AppData folder that AppSettingsStore keeps settings.json in.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Capturo");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "crash.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Called from catch blocks, so a log that cannot be written must not throw again.
        }
    }
}
