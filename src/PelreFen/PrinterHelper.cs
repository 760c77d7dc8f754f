/*
 * Checks for, and installs, a printer named by the configured PrinterName that uses the Microsoft
 * Print To PDF driver, with a .pdf file inside the watch folder as its port, so printed jobs land
 * where the folder watcher looks. Installing runs a hidden, elevated PowerShell script and then
 * confirms the result through the installed-printer check.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Drawing.Printing;

namespace PelreFen
{
    public static class PrinterHelper
    {
        public static bool IsPrinterInstalled()
        {
            try
            {
                // Names match ignoring case, and any exception while listing printers counts as
                // not installed.
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    if (string.Equals(printer, ConfigManager.Config.PrinterName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch { return false; }
        }

        public static bool InstallVirtualPrinter()
        {
            try
            {
                var config = ConfigManager.Config;
                Directory.CreateDirectory(config.WatchFolder);
                string portName = Path.Combine(config.WatchFolder, config.PrinterName + ".pdf");

                // Doubling single quotes escapes them inside PowerShell single-quoted strings, and
                // removing an existing printer first lets a rerun reinstall it.
                string script =
                    "$ErrorActionPreference = 'Stop'\n" +
                    $"$name = '{config.PrinterName.Replace("'", "''")}'\n" +
                    $"$port = '{portName.Replace("'", "''")}'\n" +
                    "if (Get-Printer -Name $name -ErrorAction SilentlyContinue) { Remove-Printer -Name $name }\n" +
                    "if (-not (Get-PrinterPort -Name $port -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $port }\n" +
                    "Add-Printer -Name $name -DriverName 'Microsoft Print To PDF' -PortName $port\n";
                string encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

                // The runas verb asks for elevation, and a declined prompt throws, which the catch
                // turns into false.
                var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encodedScript}")
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var process = Process.Start(psi);
                if (process == null) return false;
                process.WaitForExit();
                // ErrorActionPreference Stop makes a failing cmdlet end the script with a nonzero
                // exit code.
                return process.ExitCode == 0 && IsPrinterInstalled();
            }
            catch { return false; }
        }
    }
}
