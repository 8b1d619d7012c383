/*
 * Shows one configured web page in a WebView2 browser, either borderless full screen or in a
 * window, with a dark offline notice and a mouse-triggered control bar layered above it. The
 * constructor builds the overlays and timers, and the Load event starts CreateWebAsync, which
 * creates the browser, locks down its settings and navigation, and starts the watchdog and nightly
 * timers. A failed navigation shows the notice and arms a one-shot 30-second retry. Process
 * failures, three failed liveness probes in a row, or the nightly restart time lead to
 * RecreateWeb, which disposes the control and builds a new one. The recreating flag keeps these
 * paths from overlapping.
 */
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace ZaltaFen;

public sealed class PlayerForm : Form
{
    private readonly AppConfig cfg;
    private bool fullscreen;

    private readonly Label offline;
    private readonly FlowLayoutPanel bar;
    private readonly Button btnMin, btnMode, btnAuto, btnClose;
    private readonly Label hint;
    private CoreWebView2Environment? env;
    private WebView2? web;
    /// <summary>
    /// Deadline after which PollMouse may hide the bar; ShowBar pushes it forward.
    /// </summary>
    private DateTime barUntil;
    /// <summary>
    /// Last cursor position seen by PollMouse, so the bar is shown only when the mouse actually
    /// moves.
    /// </summary>
    private Point lastMouse;
    /// <summary>
    /// Set by the first successful navigation; until then the watchdog does not probe, so a start
    /// without network is not taken for a hang.
    /// </summary>
    private bool everLoaded;
    private bool recreating;
    /// <summary>
    /// Consecutive failed liveness probes; any successful probe or a new browser resets it to zero.
    /// </summary>
    private int hangs;
    private readonly System.Windows.Forms.Timer watchdog = new() { Interval = 60_000 };
    /// <summary>
    /// Ticks every 30 s so that each clock minute gets at least one tick for the HH:mm comparison
    /// in NightlyCheck.
    /// </summary>
    private readonly System.Windows.Forms.Timer nightly = new() { Interval = 30_000 };
    private readonly System.Windows.Forms.Timer retry = new() { Interval = 30_000 };
    private readonly System.Windows.Forms.Timer mouse = new() { Interval = 250 };
    /// <summary>
    /// Times of recent browser process failures, trimmed to the last 10 minutes by OnProcessFailed.
    /// </summary>
    private readonly Queue<DateTime> crashes = new();
    /// <summary>
    /// Time the current browser was created; NightlyCheck requires it to be over an hour old.
    /// </summary>
    private DateTime webCreated = DateTime.Now;

    public PlayerForm(AppConfig cfg, bool startWindowed)
    {
        this.cfg = cfg;
        Text = "ZaltaFen";
        BackColor = Color.Black;
        StartPosition = FormStartPosition.Manual;
        // Lets the form see key presses before its child controls do.
        KeyPreview = true;
        // If the icon cannot be extracted, the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // komunikat offline (tło pozostaje czarne/ciemne, nie widać błędów)
        offline = new Label
        {
            Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 18, 42),
            ForeColor = Color.FromArgb(243, 241, 255), Font = new Font("Segoe UI", 24f),
            TextAlign = ContentAlignment.MiddleCenter, Visible = false,
            Text = "ZaltaFen\n\nBrak połączenia z Brivitra — ponawiam co 30 s…\n\n(Zamknij: Alt+F4)"
        };
        Controls.Add(offline);

        // pasek sterowania (pojawia się po ruchu myszą)
        bar = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.FromArgb(30, 26, 58), Padding = new Padding(6), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnMin   = Btn("—  Zmniejsz",   (_, _) => WindowState = FormWindowState.Minimized);
        btnMode  = Btn("",              (_, _) => SetFullscreen(!fullscreen));
        btnAuto  = Btn("",              (_, _) => ToggleAutostart());
        btnClose = Btn("✕  Zamknij",    (_, _) => Close());
        btnClose.BackColor = Color.FromArgb(180, 35, 24);
        bar.Controls.AddRange([btnMin, btnMode, btnAuto, btnClose]);
        Controls.Add(bar);
        hint = new Label
        {
            AutoSize = true, BackColor = Color.FromArgb(30, 26, 58), ForeColor = Color.FromArgb(233, 207, 133),
            Font = new Font("Segoe UI", 11f), Padding = new Padding(10, 6, 10, 6),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Text = "Ruch myszą pokazuje ten pasek  •  Esc lub F11: okno / pełny ekran  •  Alt+F4: zamknij"
        };
        Controls.Add(hint);

        // tryb startowy (manual bounds, żeby nie zwracało 0 w konstruktorze)
        SetFullscreen(!startWindowed, true);
        ShowBar(10);

        // SystemEvents is static, so this handler is detached again in OnFormClosed.
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        watchdog.Tick += async (_, _) => await CheckAlive();
        nightly.Tick += async (_, _) => await NightlyCheck();
        // The timer stops itself, so each failed navigation produces exactly one retry.
        retry.Tick += (_, _) => { retry.Stop(); Log.Write("ponawiam otwarcie strony"); web?.CoreWebView2?.Navigate(cfg.Url); };
        mouse.Tick += (_, _) => PollMouse();
        mouse.Start();
        Resize += (_, _) => PlaceBar();
        KeyDown += (_, e) => HandleKey(e.KeyCode, e.Control, e.Shift, e.Alt);

        // Browser creation waits for Load, when the window handle and its final bounds exist.
        Load += async (_, _) => await CreateWebAsync();
        FormClosing += (_, e) => Log.Write("zamykanie okna (" + e.CloseReason + ")");
    }

    /// <summary>
    /// Builds a flat, non-tabbable bar button whose click runs the given action and then keeps the
    /// bar visible for another 4 seconds.
    /// </summary>
    private Button Btn(string text, EventHandler click)
    {
        var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(102, 88, 215), ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Margin = new Padding(4), Padding = new Padding(10, 4, 10, 4), Cursor = Cursors.Hand, TabStop = false };
        b.FlatAppearance.BorderSize = 0;
        b.Click += click;
        b.Click += (_, _) => ShowBar(4);
        return b;
    }

    /// <summary>
    /// Button labels follow the current mode and autostart flag; called after each change to
    /// either.
    /// </summary>
    private void UpdateButtons()
    {
        btnMode.Text = fullscreen ? "▢  Okno" : "⛶  Pełny ekran";
        btnAuto.Text = cfg.Autostart ? "☑  Autostart: włączony" : "☐  Autostart: wyłączony";
    }

    /// <summary>
    /// Orders screens primary first, then clamps the configured index to the last screen. With two
    /// screens, Monitor 0 is the primary and Monitor 5 falls back to index 1.
    /// </summary>
    private Screen TargetScreen()
    {
        var screens = Screen.AllScreens.OrderByDescending(s => s.Primary).ToArray();
        return screens[Math.Min(cfg.Monitor, screens.Length - 1)];
    }

    /// <summary>
    /// Full screen is borderless over the whole target screen; windowed mode is a sizable window of
    /// at most 1280×760, centred in the working area.
    /// </summary>
    private void SetFullscreen(bool on, bool initial = false)
    {
        fullscreen = on;
        var s = TargetScreen();
        if (on)
        {
            FormBorderStyle = FormBorderStyle.None;
            // Normal state is set before Bounds so the explicit bounds apply instead of a
            // maximized size.
            WindowState = FormWindowState.Normal;
            Bounds = s.Bounds;
            TopMost = cfg.TopMost;
        }
        else
        {
            TopMost = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Normal;
            // Leaves at least 40 px on each side. A 1366×728 working area gives 1280×648 at offset
            // (43, 40).
            int w = Math.Min(1280, s.WorkingArea.Width - 80), h = Math.Min(760, s.WorkingArea.Height - 80);
            Bounds = new Rectangle(s.WorkingArea.X + (s.WorkingArea.Width - w) / 2, s.WorkingArea.Y + (s.WorkingArea.Height - h) / 2, w, h);
        }
        // The screen and system are kept awake only while in full screen.
        Program.KeepAwake(on);
        UpdateButtons();
        PlaceBar();
        if (!initial) { Log.Write(on ? "pełny ekran" : "okno"); ShowBar(4); }
    }

    /// <summary>
    /// If the Run key update throws, the flag and saved file keep their old value; the labels are
    /// refreshed either way.
    /// </summary>
    private void ToggleAutostart()
    {
        try
        {
            // The flag flips only once the Run key has taken the change.
            Autostart.Set(!cfg.Autostart);
            cfg.Autostart = !cfg.Autostart;
            cfg.Save();
        }
        catch (Exception ex) { Log.Write("autostart: błąd " + ex.Message); }
        UpdateButtons();
    }

    private void PlaceBar()
    {
        // Places the bar 16 px from the top-right corner and the hint 6 px below it; Max(0) pins
        // both to the left edge when the window is narrower than they are.
        bar.Location = new Point(Math.Max(0, ClientSize.Width - bar.Width - 16), 16);
        hint.Location = new Point(Math.Max(0, ClientSize.Width - hint.Width - 16), 16 + bar.Height + 6);
    }

    /// <summary>
    /// Extends the visibility deadline and raises both overlays, since a browser control added
    /// later would otherwise cover them.
    /// </summary>
    private void ShowBar(int seconds)
    {
        barUntil = DateTime.Now.AddSeconds(seconds);
        if (!bar.Visible) { bar.Visible = true; hint.Visible = true; }
        PlaceBar();
        bar.BringToFront();
        hint.BringToFront();
    }

    /// <summary>
    /// Reads the screen cursor position on a timer, because mouse movement over the browser child
    /// control does not raise the form's own mouse events.
    /// </summary>
    private void PollMouse()
    {
        Point p = Cursor.Position;
        if (p != lastMouse)
        {
            lastMouse = p;
            if (Bounds.Contains(p) && WindowState != FormWindowState.Minimized) ShowBar(4);
        }
        // The bar hides only after its deadline has passed and while the cursor is not over it, so
        // hovering keeps it open.
        if (bar.Visible && DateTime.Now > barUntil && !bar.Bounds.Contains(PointToClient(p)))
        {
            bar.Visible = false; hint.Visible = false;
        }
    }

    private void HandleKey(Keys k, bool ctrl, bool shift, bool alt)
    {
        // Escape only leaves full screen; in windowed mode it falls through and does nothing.
        if (k == Keys.Escape && fullscreen) { SetFullscreen(false); return; }
        if (k == Keys.F11) { SetFullscreen(!fullscreen); return; }
        if (ctrl && shift && k == Keys.Q) { Log.Write("wyjście: Ctrl+Shift+Q"); Close(); return; }
        if (ctrl && shift && k == Keys.R) { Log.Write("przeładowanie: Ctrl+Shift+R"); web?.CoreWebView2?.Reload(); return; }
    }

    private void OnDisplayChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, so the work is marshalled with BeginInvoke,
        // which needs an existing window handle.
        if (IsHandleCreated) BeginInvoke(new Action(() =>
        {
            Log.Write("zmiana ekranu — dopasowanie");
            if (fullscreen) Bounds = TargetScreen().Bounds;
            PlaceBar();
        }));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        Program.KeepAwake(false);
        base.OnFormClosed(e);
    }

    // ---------------------------------------------------------------- WebView2
    private async Task CreateWebAsync()
    {
        WebView2? w = null;
        try
        {
            // The environment is created once and reused by every recreation. Its user data folder
            // sits under BaseDir, and the flag lets media autoplay without a click.
            env ??= await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(AppConfig.BaseDir, "WebView2"),
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            w = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            Controls.Add(w);
            w.BringToFront();
            // The new control is added on top, so the bar and hint are raised again above it.
            bar.BringToFront();
            hint.BringToFront();
            await w.EnsureCoreWebView2Async(env);
            var c = w.CoreWebView2;
            var s = c.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDevToolsEnabled = cfg.DevTools;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.UserAgent += " ZaltaFen/" + Program.Version;

            // skróty: WebView2 przechwytuje Esc/F11 zanim dotrą do okna
            await c.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.addEventListener('keydown',function(e){var k=e.key;if(k==='Escape'||k==='F11'||(e.ctrlKey&&e.shiftKey&&(k==='Q'||k==='q'||k==='R'||k==='r'))){e.preventDefault();try{window.chrome.webview.postMessage('key:'+(e.ctrlKey?'c':'')+(e.shiftKey?'s':'')+':'+k)}catch(x){}}},true);");
            // The injected script posts "key:" plus "c" for Ctrl and "s" for Shift, then ":" and
            // the key, so Ctrl+Shift+r arrives as "key:cs:r".
            c.WebMessageReceived += OnWebMessage;

            c.NavigationStarting += OnNavigationStarting;
            c.NavigationCompleted += OnNavigationCompleted;
            c.NewWindowRequested += (_, e) => { e.Handled = true; Log.Write("zablokowane nowe okno: " + e.Uri); };
            c.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            c.ProcessFailed += OnProcessFailed;
            w.KeyDown += (_, e) => HandleKey(e.KeyCode, e.Control, e.Shift, e.Alt);

            c.Navigate(cfg.Url);
            // web is assigned only after setup succeeded, so other handlers never see a
            // half-configured browser.
            web = w;
            webCreated = DateTime.Now;
            hangs = 0;
            watchdog.Start();
            nightly.Start();
            Log.Write("WebView2 gotowy → " + cfg.Url);
        }
        catch (Exception ex)
        {
            Log.Write("WebView2: błąd tworzenia — ponowię za 30 s: " + ex.Message);
            // A control that failed to start is taken out, so retries don't stack them up.
            if (w != null) { Controls.Remove(w); try { w.Dispose(); } catch { } }
            // The offline notice stays up until a later navigation succeeds.
            offline.Visible = true;
            offline.BringToFront();
            bar.BringToFront();
            // Shows the notice, then retries creation through RecreateWeb after 30 s. When this runs
            // inside a recreation, its guard is lifted first, or the retry would do nothing.
            await Task.Delay(30_000);
            recreating = false;
            await RecreateWeb("błąd tworzenia");
        }
    }

    /// <summary>
    /// Turns a posted key message back into a key press. "key:cs:r" splits into three parts and
    /// gives Keys.R with Ctrl and Shift, which reloads the page. Messages that are not strings are
    /// ignored, and Alt is always reported as not pressed.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        try { msg = e.TryGetWebMessageAsString() ?? ""; } catch { return; }
        if (!msg.StartsWith("key:")) return;
        var p = msg.Split(':');
        if (p.Length < 3) return;
        string mods = p[1], key = p[2];
        Keys k = key == "Escape" ? Keys.Escape : key == "F11" ? Keys.F11 : (key == "Q" || key == "q") ? Keys.Q : (key == "R" || key == "r") ? Keys.R : Keys.None;
        HandleKey(k, mods.Contains('c'), mods.Contains('s'), false);
    }

    // zniszczenie kontrolki i utworzenie nowej — na świeżym Chrome bez historii
    private async Task RecreateWeb(string reason)
    {
        // A second request during a recreation returns at once, so crash, watchdog and nightly
        // triggers never build two browsers.
        if (recreating) return;
        recreating = true;
        try
        {
            Log.Write("odtworzenie WebView2: " + reason);
            // The watchdog is stopped while no browser exists; CreateWebAsync starts it again.
            watchdog.Stop();
            var old = web;
            // web is cleared before disposal, so keys, the retry timer and the watchdog see no
            // browser instead of a disposed one.
            web = null;
            if (old != null)
            {
                Controls.Remove(old);
                try { old.Dispose(); } catch { }
            }
            await Task.Delay(1500);
            await CreateWebAsync();
        }
        finally { recreating = false; }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Relative or unparsable addresses are cancelled.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u)) { e.Cancel = true; return; }
        // && binds tighter than ||, so about:blank is allowed on its own while every other address
        // must be https on the one fixed host, compared without case.
        bool allowed = u.Scheme == Uri.UriSchemeHttps
            && u.Host.Equals("app.signage.example", StringComparison.OrdinalIgnoreCase)
            || e.Uri == "about:blank";
        if (!allowed) { e.Cancel = true; Log.Write("zablokowana nawigacja: " + e.Uri); }
    }

    /// <summary>
    /// Success hides the notice and cancels any pending retry.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            everLoaded = true;
            offline.Visible = false;
            retry.Stop();
        }
        else
        {
            Log.Write("strona nie otworzyła się: " + e.WebErrorStatus + (everLoaded ? "" : " (pierwszy start bez sieci?)"));
            // A cancelled navigation leaves the current page and notice as they are, with no
            // retry.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                return;
            }
            offline.Visible = true;
            offline.BringToFront();
            bar.BringToFront();
            hint.BringToFront();
            // Stop before Start restarts the 30-second countdown from the latest failure.
            retry.Stop();
            retry.Start();
        }
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Write("awaria WebView2: " + e.ProcessFailedKind + " / " + e.Reason + " (kod " + e.ExitCode + ")");
        var now = DateTime.Now;
        crashes.Enqueue(now);
        while (crashes.Count > 0 && now - crashes.Peek() > TimeSpan.FromMinutes(10)) crashes.Dequeue();
        int delay = crashes.Count > 5 ? 60_000 : 5_000; // pętla awarii → wyciszenie na minutę
        // Reacts on the UI thread after the wait. A render process exit or hang first tries a
        // reload; other failure kinds, or a reload that throws, rebuild the browser.
        BeginInvoke(new Action(async () =>
        {
            await Task.Delay(delay);
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                try { web?.CoreWebView2?.Reload(); return; } catch { }
            }
            await RecreateWeb("awaria " + e.ProcessFailedKind);
        }));
    }

    // watchdog: strona żyje, ale aplikacja nie odpowiada (blokada UI) → odtwórz
    private async Task CheckAlive()
    {
        var w = web;
        // Skipped when there is no browser, while a recreation runs, or before the page has ever
        // loaded.
        if (w?.CoreWebView2 == null || recreating || !everLoaded) return;
        var pending = w.ExecuteScriptAsync("1+1");
        // A probe counts as alive only if the script finishes within 10 seconds without a fault.
        // Three failing ticks, a minute apart, trigger a rebuild after about three minutes.
        if (await Task.WhenAny(pending, Task.Delay(10_000)) == pending && !pending.IsFaulted)
        {
            hangs = 0;
            return;
        }
        hangs++;
        Log.Write("strona nie odpowiada (" + hangs + "/3)");
        if (hangs >= 3) await RecreateWeb("strona nie odpowiada");
    }

    // nocne odświeżenie — żywotność Chrome bez pamięciowego wzrostu
    private async Task NightlyCheck()
    {
        // RestartAt is compared as text with the current time formatted as HH:mm, for example
        // "03:30". Because recreation resets webCreated, the hour condition stops a second rebuild
        // on the next tick in the same minute.
        if (DateTime.Now.ToString("HH:mm") == cfg.RestartAt && DateTime.Now - webCreated > TimeSpan.FromHours(1))
            await RecreateWeb("nocne odświeżenie " + cfg.RestartAt);
    }
}
