/*
 * Runs the app as a single tray-resident instance: a named mutex blocks a second copy, then
 * configuration, upload history and the folder watcher are started, the main window is created and
 * a notification-area icon is attached. Closing the window does not end the process; the tray
 * menu's exit entry stops the watcher and shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Text.Json;
using System.Security.Cryptography;

namespace PelreFen
{
    public partial class App : System.Windows.Application
    {
        private static System.Windows.Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced for the whole process; if it
        /// were collected, its handle would close and a second instance could start.
        /// </summary>
        private static System.Threading.Mutex? appMutex;

        public static System.Windows.Forms.NotifyIcon? TrayIcon => _trayIcon;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The Global\ prefix puts the name in the machine-wide namespace, so a copy started in
            // another user session also sees it; isNewInstance is false when the mutex already
            // existed.
            appMutex = new System.Threading.Mutex(true, "Global\\PelreFen_SingleInstance_Mutex", out bool isNewInstance);
            if (!isNewInstance)
            {
                System.Windows.MessageBox.Show("PelreFen is already running in your system tray.\nDouble-click the tray icon to open.", "PelreFen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // With explicit shutdown, closing or hiding the main window leaves the process alive
            // in the tray; only a Shutdown call ends it.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            // Initialize Configuration
            ConfigManager.Load();

            // Load Logs History
            HistoryManager.Load(WatcherManager.History);

            // Start Folder Watcher Engine
            WatcherManager.Start();

            // Check AutoStart on first launch or if missing registry key
            if (ConfigManager.Config.AutoStart && !AutoStartHelper.IsAutoStartEnabled())
            {
                AutoStartHelper.SetAutoStart(true);
            }

            // Check if launching silently in background (started by Windows startup or --minimized argument)
            bool startMinimized = false;
            // Matching is case-insensitive, so "--MINIMIZED" also counts; the Run-key entry
            // written by AutoStartHelper passes --minimized.
            foreach (var arg in e.Args)
            {
                if (arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                {
                    startMinimized = true;
                    break;
                }
            }

            // Open main window
            var mainWindow = new MainWindow();
            // The window is still constructed when starting minimized, because the tray handlers
            // below show and activate this same instance.
            if (!startMinimized)
            {
                mainWindow.Show();
            }

            // Setup system tray icon
            SetupTrayIcon(mainWindow);
        }

        private void SetupTrayIcon(MainWindow mainWindow)
        {
            // Try to load custom icon
            System.Drawing.Icon? trayIconGraphic = null;
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Tries the namespaced resource name first, then the bare name; a missing resource
                // or any load error leaves trayIconGraphic null, and the stock application icon is
                // used.
                using (var stream = assembly.GetManifestResourceStream("PelreFen.app.ico") ?? 
                                    assembly.GetManifestResourceStream("app.ico"))
                {
                    if (stream != null)
                    {
                        trayIconGraphic = new System.Drawing.Icon(stream);
                    }
                }
            }
            catch { }

            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "PelreFen (Running)",
                Icon = trayIconGraphic ?? System.Drawing.SystemIcons.Application,
                Visible = true
            };

            // Tray context menu
            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            
            contextMenu.Items.Add("Open Dashboard", null, (s, e) =>
            {
                // Show alone would leave a minimized window minimized, so the state is reset to
                // Normal before Activate brings it to the front.
                mainWindow.Show();
                mainWindow.WindowState = System.Windows.WindowState.Normal;
                mainWindow.Activate();
            });

            contextMenu.Items.Add("Open Web Inbox", null, (s, e) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://app.solvevia.example/documents") { UseShellExecute = true });
            });

            contextMenu.Items.Add("-");

            contextMenu.Items.Add("Exit PelreFen", null, (s, e) =>
            {
                // The window flag is raised first, then the icon is hidden and disposed so it does
                // not linger in the notification area, and the watcher is stopped before the
                // application shuts down.
                mainWindow.IsExplicitExit = true;
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                }
                WatcherManager.Stop();
                System.Windows.Application.Current.Shutdown();
            });

            _trayIcon.ContextMenuStrip = contextMenu;
            _trayIcon.DoubleClick += (s, e) =>
            {
                mainWindow.Show();
                mainWindow.WindowState = System.Windows.WindowState.Normal;
                mainWindow.Activate();
            };
        }
    }
}
