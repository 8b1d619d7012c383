// Stand-in for the Microsoft.Web.WebView2 package, built in its place off Windows, where the Edge
// WebView2 Runtime (a browser) can't run. It holds only what ZaltaFen calls, under the package's
// names. Pages are fetched for real and painted as plain text; there is no script engine.
using System.Drawing;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
        RedirectFailed, UnexpectedError, ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited,
        UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited,
        PpapiBrokerProcessExited, UnknownProcessExited
    }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory, ProfileDeleted }

    public class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
        {
            // Like the real runtime, a browser folder named but not there means no runtime is found.
            string? folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                throw new FileNotFoundException("No WebView2 Runtime in " + folder);
            // This gives this assembly's version, not the version of an installed runtime as the
            // package does.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
            => Task.Run(() => { Directory.CreateDirectory(userDataFolder!); return new CoreWebView2Environment(); });
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        /// <summary>
        /// This default differs from the package, whose user agent is the Edge browser's.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus? error) : EventArgs
    {
        public bool IsSuccess { get; } = error == null;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = error ?? CoreWebView2WebErrorStatus.Unknown;
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
    {
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
        /// <summary>
        /// Reason and ExitCode are fixed here, whereas the package reports the failed process's
        /// actual reason and exit code.
        /// </summary>
        public CoreWebView2ProcessFailedReason Reason => CoreWebView2ProcessFailedReason.Unexpected;
        public int ExitCode => 1;
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new();
        private readonly WinForms.WebView2 view;
        private readonly List<string> scripts = [];
        private string current = "about:blank";

        internal CoreWebView2(WinForms.WebView2 view) => this.view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067 // ZaltaFen subscribes; the stand-in has no page that asks for these.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        // Kept, never run: the stand-in has no script engine.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void Navigate(string uri) => view.Post(() => Load(uri));

        public void Reload() => view.Post(() => Load(current));

        /// <summary>
        /// Stand-in only: what the page's window.chrome.webview.postMessage(message) would deliver.
        /// </summary>
        public void PostMessageFromPage(string message) => view.Post(() => WebMessageReceived?.Invoke(this, new(message)));

        /// <summary>
        /// Stand-in only: what the browser reports when one of its processes fails.
        /// </summary>
        public void ReportProcessFailed(CoreWebView2ProcessFailedKind kind) => view.Post(() => ProcessFailed?.Invoke(this, new(kind)));

        private async void Load(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new(CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            current = uri;
            var (error, text) = uri == "about:blank" ? (null, "") : await Fetch(uri);
            if (view.IsDisposed) return;
            view.Show(text);
            NavigationCompleted?.Invoke(this, new(error));
        }

        private async Task<(CoreWebView2WebErrorStatus? error, string text)> Fetch(string uri)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using var response = await Http.SendAsync(request);
                string body = await response.Content.ReadAsStringAsync();
                var title = Regex.Match(body, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                // Where the package renders the page, this keeps only the title text, or else the
                // body with its tags replaced by spaces.
                string text = title.Success ? title.Groups[1].Value : Regex.Replace(body, "<[^>]*>", " ");
                return (response.IsSuccessStatusCode ? null : CoreWebView2WebErrorStatus.Unknown, text.Trim());
            }
            catch (Exception ex)
            {
                return (ex.GetBaseException() switch
                {
                    SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData } => CoreWebView2WebErrorStatus.HostNameNotResolved,
                    SocketException { SocketErrorCode: SocketError.TimedOut } or TaskCanceledException => CoreWebView2WebErrorStatus.Timeout,
                    SocketException { SocketErrorCode: SocketError.ConnectionReset } => CoreWebView2WebErrorStatus.ConnectionReset,
                    SocketException { SocketErrorCode: SocketError.ConnectionAborted } => CoreWebView2WebErrorStatus.ConnectionAborted,
                    SocketException => CoreWebView2WebErrorStatus.CannotConnect,
                    AuthenticationException => CoreWebView2WebErrorStatus.CertificateIsInvalid,
                    IOException => CoreWebView2WebErrorStatus.Disconnected,
                    _ => CoreWebView2WebErrorStatus.Unknown,
                }, "");
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private SynchronizationContext? ui;
        private string page = "";

        public WebView2()
        {
            // Keys go to the form, as they do once the page passes them on.
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            TabStop = false;
            Font = new Font(FontFamily.GenericSansSerif, 18f);
        }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        // Null until EnsureCoreWebView2Async has completed; unannotated, as in the package.
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // Events are raised later on this (the UI) thread, as the real control raises them.
            ui = SynchronizationContext.Current;
            // The environment argument is ignored and the task is already complete, whereas the
            // package sets up the browser from that environment.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        // No script engine: the answer only tells that the UI thread is alive.
        public Task<string> ExecuteScriptAsync(string script)
        {
            var done = new TaskCompletionSource<string>();
            Post(() => done.SetResult("null"));
            return done.Task;
        }

        // A disposed control raises nothing more.
        internal void Post(Action action) => ui!.Post(_ => { if (!IsDisposed) action(); }, null);

        internal void Show(string text)
        {
            page = text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, page, Font, ClientRectangle, Color.Silver, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
