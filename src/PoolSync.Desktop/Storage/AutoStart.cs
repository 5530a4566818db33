/*
 * Turns start-at-logon on or off by writing or deleting a named string value under a per-user
 * registry key, which defaults to the current user's Run key.
 */
using Microsoft.Win32;

namespace PoolSync.Desktop.Storage;

public sealed class AutoStart
{
    private string _keyPath;
    private string _valueName;

    public AutoStart(string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Run",
        string valueName = "PoolSyncLibrary")
    {
        _keyPath = keyPath;
        _valueName = valueName;
    }

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            // Only a string value counts as enabled, so a missing key or a value of another type
            // reads as off.
            return key?.GetValue(_valueName) is string;
        }
    }

    public void Enable(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
        key!.SetValue(_valueName, "\"" + exePath + "\" --background");
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath, writable: true);
        if (key == null) return;
        key.DeleteValue(_valueName, throwOnMissingValue: false);
    }
}
