namespace ZaltaFen;

/// <summary>
/// One log file a day in BaseDir/logs, kept for 30 days.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();
    private static string Dir => Path.Combine(AppConfig.BaseDir, "logs");

    public static void Write(string text)
    {
        // Called from any thread, the crash handlers too, so a failed write is dropped.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                var now = DateTime.Now;
                File.AppendAllText(Path.Combine(Dir, now.ToString("yyyy-MM-dd") + ".log"), now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
        }
        catch { }
    }

    public static void Prune()
    {
        try
        {
            foreach (var file in new DirectoryInfo(Dir).GetFiles("*.log"))
                if (file.LastWriteTime < DateTime.Now.AddDays(-30)) file.Delete();
        }
        catch { }
    }
}
