/*
 * Runs PlayerForm windowed on the single UI thread from Sandbox and drives it through the WebView2
 * control's hooks: PostMessageFromPage for page keys, and ReportProcessFailed for process crashes.
 * It then checks the form's bounds, controls, log lines and private fields, reading the fields by
 * reflection. xUnit builds a new instance for each test, so each test gets a new data folder and a
 * config pointing at about:blank. Run waits until the log shows the control is ready before the
 * test body runs. Afterwards it disposes the form's timers so none of them fires into the next
 * test.
 */
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ZaltaFen.Tests;

public sealed class PlayerTests
{
    private readonly AppConfig cfg;
    private PlayerForm form = null!;

    public PlayerTests()
    {
        // The data folder must be new before Load, because Load writes its defaults there and the
        // test's log lines also go there.
        Sandbox.FreshData();
        cfg = AppConfig.Load();
        // about:blank is loaded without any network fetch, so most tests finish their first
        // navigation at once.
        cfg.Url = "about:blank";
    }

    // Shows the player in a window, as --window does, and runs the test once its page is asked for.
    private void Run(Action test) => Sandbox.OnUiThread(() =>
    {
        using (form = new PlayerForm(cfg, startWindowed: true))
        {
            try
            {
                form.Show();
                Assert.True(Sandbox.Pump(() => Log.Contains("WebView2 gotowy")));
                test();
            }
            finally { StopTimers(); }
        }
    });

    // In the player the message loop ends with the form; here the thread goes on, so the form's
    // timers must not.
    private void StopTimers()
    {
        // Takes every private instance field whose declared type is exactly the Windows Forms
        // Timer and disposes the timer it holds.
        foreach (var timer in typeof(PlayerForm).GetFields(Private).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer)))
            ((IDisposable)timer.GetValue(form)).Dispose();
    }

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private static string Log => Sandbox.LogText(AppConfig.BaseDir);
    private WebView2 Web => form.Controls.OfType<WebView2>().Single();
    /// <summary>
    /// The offline notice is told apart from the form's other labels only by filling the form.
    /// </summary>
    private Label Offline => form.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Fill);
    private T Field<T>(string name) => (T)typeof(PlayerForm).GetField(name, Private)!.GetValue(form);
    private System.Windows.Forms.Timer Retry => Field<System.Windows.Forms.Timer>("retry");

    // Without a condition, it gives the message half a second to be handled.
    private void Message(string text, Func<bool>? until = null)
    {
        Web.CoreWebView2.PostMessageFromPage(text);
        // With no condition the pump runs out its half second and returns false, which is not
        // asserted; a condition gets up to 3 seconds and must hold.
        bool done = Sandbox.Pump(until ?? (() => false), until == null ? 0.5 : 3);
        if (until != null) Assert.True(done, "after " + text);
    }

    [Fact]
    public void Page_keys_switch_between_window_and_full_screen() => Run(() =>
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        // Example: a 1920×1040 working area at 0,0 gives w = 1280 and h = 760, so the window is
        // centred at (320, 140).
        int w = Math.Min(1280, area.Width - 80), h = Math.Min(760, area.Height - 80);
        var window = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        Assert.Equal((window, FormBorderStyle.Sizable), (form.Bounds, form.FormBorderStyle));

        Message("key::F11", () => form.FormBorderStyle == FormBorderStyle.None);
        Assert.Equal(Screen.PrimaryScreen.Bounds, form.Bounds);
        Message("key::Escape", () => form.FormBorderStyle == FormBorderStyle.Sizable);
        Assert.Equal(window, form.Bounds);

        // Escape only leaves full screen: a window the user has moved stays where it is.
        var moved = new Rectangle(window.X + 10, window.Y + 10, w - 20, h - 20);
        form.Bounds = moved;
        Message("key::Escape");
        Assert.Equal((moved, FormBorderStyle.Sizable), (form.Bounds, form.FormBorderStyle));
    });

    [Fact]
    public void Ctrl_Shift_Q_from_the_page_closes_and_other_messages_do_nothing() => Run(() =>
    {
        bool closing = false;
        // Kept open, so that its timers find a live form until the test ends.
        form.FormClosing += (_, e) => { closing = true; e.Cancel = true; };
        // Only the "key" prefix acts: this message names F11 yet leaves the form windowed and
        // open.
        Message("note::F11");
        Assert.Equal((false, FormBorderStyle.Sizable), (closing, form.FormBorderStyle));
        // Per the test name, "cs" between the colons marks Ctrl+Shift; the form's attempt to close
        // is cancelled by the handler above.
        Message("key:cs:Q", () => closing);
    });

    [Fact]
    public void About_blank_loads_without_the_offline_notice() => Run(() =>
    {
        Assert.True(Sandbox.Pump(() => Field<bool>("everLoaded")));
        Assert.False(Offline.Visible);
    });

    [Fact]
    public void Another_host_is_refused_without_notice_or_retry()
    {
        cfg.Url = "https://other.example/";
        Run(() =>
        {
            // A cancelled NavigationStarting makes the control report OperationCanceled, so both
            // the blocked line and that status must reach the log.
            Assert.True(Sandbox.Pump(() => Log.Contains("zablokowana nawigacja: https://other.example/") && Log.Contains("OperationCanceled")));
            Assert.False(Offline.Visible);
            Assert.False(Retry.Enabled);
        });
    }

    [Fact]
    public void The_default_url_without_network_shows_the_notice_and_retries()
    {
        // This real address gets a real fetch, which fails without a network and so brings up the
        // notice and the retry timer.
        cfg.Url = new AppConfig().Url;
        Run(() =>
        {
            Assert.True(Sandbox.Pump(() => Offline.Visible));
            Assert.True(Retry.Enabled);
        });
    }

    [Fact]
    public void The_autostart_button_flips_setting_run_value_file_and_text() => Run(() =>
    {
        var button = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text.Contains("Autostart"));
        // Two clicks: the first flips the setting, and the second restores its starting value, so
        // the sandboxed run key ends as it began.
        foreach (bool expected in new[] { !cfg.Autostart, cfg.Autostart })
        {
            button.PerformClick();
            Assert.Equal(expected, cfg.Autostart);
            Assert.Equal(expected, Autostart.IsSet());
            Assert.Equal(expected, AppConfig.Load().Autostart);
            Assert.EndsWith(expected ? "włączony" : "wyłączony", button.Text);
        }
    });

    [Fact]
    public void A_renderer_exit_reloads_the_same_control() => Run(() =>
    {
        var web = Web;
        bool reloaded = false;
        // A new NavigationStarting on the same control is the sign that the page reloaded.
        web.CoreWebView2.NavigationStarting += (_, _) => reloaded = true;
        web.CoreWebView2.ReportProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited);
        Assert.True(Sandbox.Pump(() => reloaded, 8));
        Assert.Same(web, Web);
    });

    [Fact]
    public void A_browser_exit_replaces_the_control() => Run(() =>
    {
        var old = Web;
        old.CoreWebView2.ReportProcessFailed(CoreWebView2ProcessFailedKind.BrowserProcessExited);
        // The replacement counts only once its CoreWebView2 exists, which means its initialization
        // has finished.
        Assert.True(Sandbox.Pump(() => form.Controls.OfType<WebView2>().Any(w => w != old && w.CoreWebView2 != null), 10));
        Assert.True(old.IsDisposed);
        Assert.Contains("odtworzenie WebView2: awaria BrowserProcessExited", Log);
    });

    [Fact]
    public void A_recreation_whose_browser_fails_to_start_tries_again() => Sandbox.OnUiThread(() =>
    {
        // A file where the browser's data folder goes makes creation fail, as a missing runtime does.
        string data = Path.Combine(AppConfig.BaseDir, "WebView2");
        // Creating the control's data folder now throws, so the control cannot be created.
        File.WriteAllText(data, "");
        using (form = new PlayerForm(cfg, startWindowed: true))
        {
            try
            {
                // RecreateWeb is private, and here the form's own startup is bypassed; the string
                // is the reason it logs.
                typeof(PlayerForm).GetMethod("RecreateWeb", Private)!.Invoke(form, ["awaria"]);
                Assert.True(Sandbox.Pump(() => Log.Contains("błąd tworzenia —")));
                File.Delete(data);
                // Nothing calls RecreateWeb again, so the later success must come from the form
                // retrying on its own.
                Assert.True(Sandbox.Pump(() => Log.Contains("WebView2 gotowy"), 40));
            }
            finally { StopTimers(); }
        }
    });
}
