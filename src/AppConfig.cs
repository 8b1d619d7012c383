using System.Text.Json;

namespace ZaltaFen;

/// <summary>
/// The player's settings, kept as config.json in BaseDir.
/// </summary>
public sealed class AppConfig
{
    public string Url { get; set; } = "https://app.signage.example/";
    public int Monitor { get; set; }
    public bool StartFullscreen { get; set; } = true;
    public bool TopMost { get; set; } = true;
    public bool DevTools { get; set; }
    /// <summary>
    /// Local time as "HH:mm".
    /// </summary>
    public string RestartAt { get; set; } = "03:00";
    public bool Autostart { get; set; } = true;

    // Read on every use, so it follows the user's profile (under Mono, XDG_DATA_HOME).
    public static string BaseDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltaFen");
    private static string FilePath => Path.Combine(BaseDir, "config.json");

    public static AppConfig Load()
    {
        if (!File.Exists(FilePath))
        {
            // The first start writes the defaults, so there is a file to edit.
            var fresh = new AppConfig();
            fresh.Save();
            return fresh;
        }
        try
        {
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            // The broken file stays for the user to mend; the player runs on the defaults.
            Log.Write("ustawienia: błąd odczytu " + FilePath + ", używam domyślnych: " + ex.Message);
            return new AppConfig();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
