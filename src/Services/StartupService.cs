/*
 * Turns starting with Windows on and off through the current user's Run key
 * (HKCU\Software\Microsoft\Windows\CurrentVersion\Run), under one fixed value name whose data is
 * the quoted executable path. Under Mono the same calls work against Mono's registry files in the
 * home folder.
 */
using System;
using Microsoft.Win32;

namespace ScanReceiver.Services;

public sealed class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ScanReceiver";

    /// <summary>
    /// True only when the value exists and points at this executable; an entry left by a copy in
    /// another folder counts as off.
    /// </summary>
    public bool IsEnabled(string exePath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        var command = key?.GetValue(ValueName) as string;
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        return string.Equals(command.Trim().Trim('"'), exePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Enabling writes "&lt;exePath&gt;" in quotes, so paths with spaces start correctly; disabling
    /// removes the value whichever executable it named.
    /// </summary>
    public void SetEnabled(bool enabled, string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            key.SetValue(ValueName, $"\"{exePath}\"", RegistryValueKind.String);
        }
        else
        {
            key.DeleteValue(ValueName, false);
        }
    }
}
