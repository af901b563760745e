using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrivaNix;

/// <summary>
/// Run at startup: the current user's Run entry names this executable while
/// MainSettings.RunAtStartup is on, and is removed while it is off.
/// </summary>
internal static class StartupRegistration
{
    internal const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "UltimateShiftController";

    internal static void Apply(bool runAtStartup)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key == null) return;
            if (runAtStartup)
                key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            try { AppLogger.Warn("RunAtStartup: registry update failed: " + ex.Message); } catch { }
        }
    }
}
