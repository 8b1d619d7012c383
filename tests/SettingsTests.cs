/*
 * Tests AppConfig loading and saving, Log writing and pruning, and the Autostart run value; the
 * constructor gives each test a new, empty data folder.
 */
using Xunit;

namespace ZaltaFen.Tests;

public class SettingsTests
{
    public SettingsTests() => Sandbox.FreshData();

    private static string ConfigFile => Path.Combine(AppConfig.BaseDir, "config.json");

    [Fact]
    public void No_file_gives_the_defaults_and_writes_them()
    {
        var cfg = AppConfig.Load();
        Assert.Equal("https://app.signage.example/", cfg.Url);
        Assert.Equal((0, true, true, false, "03:00", true), (cfg.Monitor, cfg.StartFullscreen, cfg.TopMost, cfg.DevTools, cfg.RestartAt, cfg.Autostart));
        Assert.Contains("\"RestartAt\": \"03:00\"", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void A_saved_value_loads_again()
    {
        var cfg = AppConfig.Load();
        cfg.Url = "about:blank";
        cfg.Monitor = 2;
        cfg.Save();
        var again = AppConfig.Load();
        Assert.Equal(("about:blank", 2), (again.Url, again.Monitor));
    }

    [Fact]
    public void A_broken_file_gives_the_defaults_and_stays()
    {
        Directory.CreateDirectory(AppConfig.BaseDir);
        // Truncated JSON makes the deserializer throw, so Load takes its catch path.
        File.WriteAllText(ConfigFile, "{ \"Url\": ");
        Assert.Equal("https://app.signage.example/", AppConfig.Load().Url);
        Assert.Equal("{ \"Url\": ", File.ReadAllText(ConfigFile));
        Assert.Contains("ustawienia: błąd odczytu", Sandbox.LogText(AppConfig.BaseDir));
    }

    [Fact]
    public void A_log_line_lands_in_todays_file()
    {
        Log.Write("próba zapisu");
        // One line: a timestamp, a space, the text and a single newline, in either line-ending
        // form.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d próba zapisu\r?\n$", Sandbox.LogText(AppConfig.BaseDir));
    }

    [Fact]
    public void Prune_deletes_only_logs_older_than_30_days()
    {
        string dir = Directory.CreateDirectory(Path.Combine(AppConfig.BaseDir, "logs")).FullName;
        // Ages 31 and 29 days fall on either side of the 30-day cutoff; old.txt is 31 days old but
        // is kept, because Prune only looks at *.log files.
        foreach (var (name, age) in new[] { ("old.log", 31), ("recent.log", 29), ("old.txt", 31) })
        {
            File.WriteAllText(Path.Combine(dir, name), "");
            File.SetLastWriteTime(Path.Combine(dir, name), DateTime.Now.AddDays(-age));
        }
        Log.Prune();
        Assert.Equal(new[] { "old.txt", "recent.log" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void Autostart_is_set_and_cleared()
    {
        Autostart.Set(true);
        Assert.True(Autostart.IsSet());
        Autostart.Set(false);
        Assert.False(Autostart.IsSet());
        // An absent value is no error.
        Autostart.Set(false);
    }
}
