using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Xunit;

namespace ZaltaFen.Tests;

/// <summary>
/// Keeps the tests off the user's files: each test that reads AppConfig.BaseDir first points
/// XDG_DATA_HOME at a new folder. HOME, and so the registry, is set by test.runsettings.
/// </summary>
internal static class Sandbox
{
    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zaltafen-test-" + Guid.NewGuid().ToString("N"))).FullName;

    // A new, empty BaseDir.
    public static void FreshData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir());

    public static string LogText(string baseDir)
    {
        string file = Path.Combine(baseDir, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    // Runs this thread's message loop until the condition holds or the time is up.
    public static bool Pump(Func<bool> until, double seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        return until();
    }

    // Windows Forms (under Mono, its synchronization context too) wants one UI thread: every
    // form test runs on this one, one at a time.
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // The form's awaits and the stand-in's events come back to this thread's loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void OnUiThread(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() => { try { test(); } catch (Exception ex) { failure = ex; } done.Set(); });
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Starts the built ZaltaFen.exe with its own HOME, waits for the condition on that HOME,
    // then ends it (its message boxes would wait for a click).
    public static void Run(string home, string args, Func<bool> until, string? browserFolder = null)
    {
        var start = new ProcessStartInfo("mono", "ZaltaFen.exe " + args) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        if (browserFolder != null) start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = browserFolder;
        using var process = Process.Start(start)!;
        try { Assert.True(Pump(until, 30), "ZaltaFen " + args + " did not get there: " + LogText(Path.Combine(home, "ZaltaFen"))); }
        finally { if (!process.HasExited) process.Kill(); }
    }
}
