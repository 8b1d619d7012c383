/*
 * Starts the built ZaltaFen.exe under mono, with a new HOME for each test instance, and waits on
 * its log, config and registry files.
 */
using Xunit;

namespace ZaltaFen.Tests;

public class StartTests
{
    private readonly string home = Sandbox.NewDir();
    private string BaseDir => Path.Combine(home, "ZaltaFen");
    /// <summary>
    /// Under Mono, the current user's registry lives as files in HOME, and the Run key's values are
    /// kept in this XML file.
    /// </summary>
    private string RunValues => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");

    [Fact]
    public void Window_start_opens_the_page()
    {
        Sandbox.Run(home, "--window", () => Sandbox.LogText(BaseDir).Contains("WebView2 gotowy → https://app.signage.example/"));
        Assert.Matches(@"start: ZaltaFen 0\.2\.0, WebView2 .+, Windows ", Sandbox.LogText(BaseDir));
    }

    [Fact]
    public void Remove_autostart_clears_the_setting_and_the_run_value()
    {
        Sandbox.Run(home, "--window", () => File.Exists(RunValues) && File.ReadAllText(RunValues).Contains("ZaltaFen.exe"));
        // The second start only passes if the first one has written the run value.
        Sandbox.Run(home, "--remove-autostart", () => File.ReadAllText(Path.Combine(BaseDir, "config.json")).Contains("\"Autostart\": false")
            && !File.ReadAllText(RunValues).Contains("ZaltaFen.exe"));
    }

    [Fact]
    public void A_missing_runtime_is_logged()
    {
        // The browser folder named here does not exist, so the runtime check at startup throws and
        // the player logs that no runtime was found.
        Sandbox.Run(home, "--window", () => Sandbox.LogText(BaseDir).Contains("start: brak WebView2 Runtime"), Path.Combine(home, "no-runtime"));
    }
}
