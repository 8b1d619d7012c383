using Microsoft.Win32;

namespace ZaltaFen;

/// <summary>
/// Start with the user's sign-in, through the current user's Run key.
/// </summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "ZaltaFen";
    // Quoted, since the path may hold spaces.
    private static string Command => "\"" + Application.ExecutablePath + "\"";

    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(Name, Command);
        else key.DeleteValue(Name, false);
    }

    public static bool IsSet()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(Name) as string == Command;
    }
}
