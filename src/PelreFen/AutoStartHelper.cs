/*
 * Turns launch-at-logon on or off through a value in the current user's Run registry key; registry
 * failures are swallowed, so callers only see the check return false or the change not happen.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace PelreFen
{
    public static class AutoStartHelper
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "PelreFen";

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                // Only the value's presence counts; its stored path is not compared with the
                // running executable.
                return key?.GetValue(AppName) != null;
            }
            catch { return false; }
        }

        public static void SetAutoStart(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                // The key is opened, not created, so if it is missing nothing is written.
                if (key == null) return;

                if (enable)
                {
                    // Get the current executable path
                    string? exePath = Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath;
                    // The stored value ends up as the quoted executable path followed by
                    // --minimized.
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        // Wrap in quotes to handle spaces, and add --minimized for silent tray start
                        key.SetValue(AppName, $"\"{exePath}\" --minimized");
                    }
                }
                else
                {
                    // Passing false makes removing an absent value a no-op instead of an
                    // exception.
                    key.DeleteValue(AppName, false);
                }
            }
            catch
            {
                // Fail silently
            }
        }
    }
}
