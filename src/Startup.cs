/*
 * Turns launch at sign-in on or off by writing or deleting a ClipPin value, holding the quoted
 * executable path, in the current user's Run key.
 */
using Microsoft.Win32;

namespace ClipPin;

/// <summary>Windows 시작 시 실행 — HKCU Run 키 (관리자 권한 불필요)</summary>
internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only checks that the value exists, not that its path matches.
            return key?.GetValue("ClipPin") != null;
        }
        set
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true)!;
            if (value)
                key.SetValue("ClipPin", $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue("ClipPin", false);
        }
    }
}
