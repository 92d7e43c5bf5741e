/*
 * Manages the current user's Windows Run registry entry so the executable starts at sign-in:
 * Enable writes the quoted process path, Disable removes the entry, and IsEnabled checks whether
 * it exists.
 */
namespace ElviNo;

using Microsoft.Win32;

public static class AutoStartHelper
{
    private const string AppName = "ElviNo";
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    public static void Enable()
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath)) return;

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        // The path is quoted so a path with spaces stays one command; if the key is missing,
        // nothing is written.
        key?.SetValue(AppName, $"\"{exePath}\"");
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        key?.DeleteValue(AppName, false);
    }

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(AppName) != null;
    }
}
