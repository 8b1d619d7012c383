/*
 * Entry point for the player. It loads the config and prunes the log, handles the one-shot
 * --remove-autostart switch, allows only one instance per session through a named mutex, applies
 * --monitor, checks for the WebView2 runtime, syncs autostart, and then runs PlayerForm until it
 * closes.
 */
using System.Diagnostics;

namespace ZaltaFen;

internal static class Program
{
    public const string Version = "0.2.0";

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);
    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1, EsDisplayRequired = 0x2;

    /// <summary>
    /// Continuous plus system and display flags keep the machine and screen from sleeping; passing
    /// only the continuous flag clears those requests.
    /// </summary>
    public static void KeepAwake(bool on) => SetThreadExecutionState(on ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);

    [STAThread]
    private static int Main(string[] args)
    {
        AppConfig cfg = AppConfig.Load();
        Log.Prune();

        // Handled before the mutex, so it also works while a player is running.
        if (args.Contains("--remove-autostart"))
        {
            cfg.Autostart = false; cfg.Save(); Autostart.Set(false);
            MessageBox.Show("Autostart ZaltaFen wyłączony.", "ZaltaFen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        const string mutexName = @"Local\ZaltaFen.Single";
        // The mutex is held until Main returns; a second start in the same session logs and exits
        // with 0.
        using var mutex = new Mutex(true, mutexName, out bool createdNew);
        if (!createdNew)
        {
            Log.Write("start: druga instancja — kończę");
            return 0;
        }

        int mi = Array.IndexOf(args, "--monitor");
        // "--monitor 1" selects the second screen in PlayerForm's primary-first order; negative
        // numbers become 0, and a missing or non-numeric value is ignored.
        if (mi >= 0 && mi + 1 < args.Length && int.TryParse(args[mi + 1], out int m))
            cfg.Monitor = Math.Max(0, m);

        ApplicationConfiguration.Initialize();

        // czek: Runtime wymagany
        try
        {
            // Throws when no WebView2 runtime is installed, which ends the program with exit code
            // 2.
            var ver = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            Log.Write("start: ZaltaFen " + Version + ", WebView2 " + ver + ", Windows " + Environment.OSVersion.Version);
        }
        catch (Exception)
        {
            Log.Write("start: brak WebView2 Runtime");
            if (MessageBox.Show("Brakuje składnika Microsoft Edge WebView2 Runtime.\n\nOtworzyć stronę pobierania?", "ZaltaFen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
            return 2;
        }

        // --window overrides the configured full-screen start.
        bool windowed = args.Contains("--window") || !cfg.StartFullscreen;

        // utrwal ustawienie autostartu (np. po zmianie konta/profilu)
        try { if (cfg.Autostart != Autostart.IsSet()) Autostart.Set(cfg.Autostart); }
        catch (Exception ex) { Log.Write("autostart: błąd " + ex.Message); }

        Application.ThreadException += (_, e) => Log.Write("błąd UI: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("błąd krytyczny: " + e.ExceptionObject);

        Application.Run(new PlayerForm(cfg, windowed));
        KeepAwake(false);
        Log.Write("koniec");
        return 0;
    }
}
