/*
 * Adds or removes a per-user Run entry that launches the current executable with --tray; IsEnabled
 * reports whether that entry exists.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using TaltaVio.Core;

namespace TaltaVio.Desktop.Services;

/// <summary>
/// Starts TALTAVIO with the user's Windows session through the HKCU Run key, in the tray.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsStartupManager : IStartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TALTAVIO";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // Only a string value counts as enabled; a missing key or a value of another type
            // reads as off.
            return key?.GetValue(ValueName) is string;
        }
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The path is quoted so a path containing spaces stays one command-line argument.
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --tray");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
