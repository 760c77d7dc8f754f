/*
 * Runs the main settings window of a tray-resident uploader: it shows the ingestion token, the
 * watch folder, the virtual printer state and the upload history, and saves changes through
 * ConfigManager. UpdateStatusUI is the one place that rebuilds the token panels, the header pill
 * and the printer texts from the saved config, so every handler that changes settings calls it
 * afterwards. Closing only hides the window unless IsExplicitExit is set, so the process keeps
 * running from the tray. Window title bar colors are pushed to DWM once the native handle exists.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelreFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Limits the tray balloon to the first hide of this window instance, so later closes stay
        /// silent.
        /// </summary>
        private bool hasShownTrayTip = false;

        /// <summary>
        /// While false, OnClosing cancels the close and hides the window instead; set it to true
        /// before Close() for a real shutdown.
        /// </summary>
        public bool IsExplicitExit { get; set; } = false;

        /// <summary>
        /// DWM window attribute ids passed as the attr argument of DwmSetWindowAttribute; the
        /// dark-mode flag is sent under both ids 19 and 20.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        /// <summary>
        /// Each attribute value is passed by reference as a 4-byte int, matching the sizeof(int)
        /// size argument.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public MainWindow()
        {
            InitializeComponent();

            // SourceInitialized fires once the HWND exists; before that WindowInteropHelper
            // returns IntPtr.Zero and the color calls would be skipped.
            this.SourceInitialized += (s, e) =>
            {
                ApplyTitleBarColors();
            };

            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// The int return codes are ignored and any exception is swallowed, so an unsupported
        /// attribute leaves the default title bar without stopping startup.
        /// </summary>
        private void ApplyTitleBarColors()
        {
            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero) return;

                int trueVal = 1;
                DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref trueVal, sizeof(int));
                DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref trueVal, sizeof(int));

                // Brand blue header with Crisp White title text
                int captionColor = (216 << 16) | (78 << 8) | 29; // #1d4ed8 in BGR
                DwmSetWindowAttribute(handle, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));

                int textColor = (255 << 16) | (255 << 8) | 255; // #ffffff in BGR
                DwmSetWindowAttribute(handle, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// The window is hidden rather than destroyed, so its state and the bound history list are
        /// still there when it is shown again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!IsExplicitExit)
            {
                e.Cancel = true;
                this.Hide();
                
                // The tip is skipped when App.TrayIcon is null, and the flag is not set in that
                // case, so a later close can still show it; 3000 is the timeout in milliseconds.
                if (!hasShownTrayTip && App.TrayIcon != null)
                {
                    hasShownTrayTip = true;
                    App.TrayIcon.ShowBalloonTip(3000, "PelreFen", "The app is running in your system tray to monitor scans.", System.Windows.Forms.ToolTipIcon.Info);
                }
            }
            else
            {
                base.OnClosing(e);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Applied again here in case the handle was not ready when SourceInitialized ran.
            ApplyTitleBarColors();

            TxtWatchFolder.Text = ConfigManager.Config.WatchFolder;
            ChkAutoStart.IsChecked = AutoStartHelper.IsAutoStartEnabled();
            // Binds directly to WatcherManager.History, so records added by the watcher or by a
            // manual upload appear without refreshing.
            LvActivity.ItemsSource = WatcherManager.History;
            UpdateStatusUI();
        }

        /// <summary>
        /// Writes the choice to the saved config and to the system auto-start setting, in that
        /// order.
        /// </summary>
        private void ChkAutoStart_Changed(object sender, RoutedEventArgs e)
        {
            bool isEnabled = ChkAutoStart.IsChecked == true;
            ConfigManager.Config.AutoStart = isEnabled;
            ConfigManager.Save();
            AutoStartHelper.SetAutoStart(isEnabled);
        }

        /// <summary>
        /// Masks by length: blank input gives "", up to 6 characters is returned unmasked, 7–10
        /// keeps 2 characters at each end with 6 bullets, and 11–16 keeps 4 at each end with 8
        /// bullets. Longer tokens keep a prefix sized to their known prefix plus the last 4
        /// characters around 12 bullets. For example, a 20-character "sk-…" token keeps its first 7
        /// and last 4 characters.
        /// </summary>
        private string FormatMaskedToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return "";
            token = token.Trim();

            if (token.Length <= 6) return token;
            if (token.Length <= 10) return token.Substring(0, 2) + "••••••" + token.Substring(token.Length - 2);
            if (token.Length <= 16) return token.Substring(0, 4) + "••••••••" + token.Substring(token.Length - 4);

            int prefixLen = 8;
            // Prefixes are matched case-insensitively, and "intel_live_"/"intel_test_" must be
            // tested before the shorter "intel_" or they would get only 6 prefix characters.
            if (token.StartsWith("intel_live_", StringComparison.OrdinalIgnoreCase) || token.StartsWith("intel_test_", StringComparison.OrdinalIgnoreCase)) prefixLen = 11;
            else if (token.StartsWith("intel_", StringComparison.OrdinalIgnoreCase)) prefixLen = 6;
            else if (token.StartsWith("loc_tok_", StringComparison.OrdinalIgnoreCase)) prefixLen = 8;
            else if (token.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)) prefixLen = 7;

            int suffixLen = 4;
            if (prefixLen + suffixLen >= token.Length) prefixLen = Math.Max(3, token.Length - 5);

            string pref = token.Substring(0, prefixLen);
            string suf = token.Substring(token.Length - suffixLen);
            return $"{pref}••••••••••••{suf}";
        }

        /// <summary>
        /// Shows the cancel button, which makes Escape in the input box available while a saved
        /// token exists.
        /// </summary>
        private void BtnEditToken_Click(object sender, RoutedEventArgs e)
        {
            PanelTokenConfigured.Visibility = Visibility.Collapsed;
            PanelTokenEdit.Visibility = Visibility.Visible;
            BtnCancelEditToken.Visibility = Visibility.Visible;
            TxtInputToken.Password = "";
            TxtInputToken.Focus();
        }

        /// <summary>
        /// No reset of the panels is needed here: UpdateStatusUI picks them from the saved token,
        /// so with a token present the configured panel returns.
        /// </summary>
        private void BtnCancelEditToken_Click(object sender, RoutedEventArgs e)
        {
            TxtInputToken.Password = "";
            UpdateStatusUI();
        }

        private void TxtInputToken_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter goes through the same save path as the button, including the removal prompt
            // when the box is empty.
            if (e.Key == Key.Enter)
            {
                BtnSaveToken_Click(sender, e);
            }
            else if (e.Key == Key.Escape && BtnCancelEditToken.Visibility == Visibility.Visible)
            {
                BtnCancelEditToken_Click(sender, e);
            }
        }

        /// <summary>
        /// Reads only ConfigManager.Config and the printer check, so it can be called after any
        /// change and always redraws from the saved state.
        /// </summary>
        private void UpdateStatusUI()
        {
            var config = ConfigManager.Config;
            string token = (config.IngestionToken ?? "").Trim();

            if (!string.IsNullOrWhiteSpace(token))
            {
                string masked = FormatMaskedToken(token);
                TxtMaskedTokenDisplay.Text = masked;

                PanelTokenConfigured.Visibility = Visibility.Visible;
                PanelTokenEdit.Visibility = Visibility.Collapsed;

                // The header shows raw characters, not the mask: a 20-character token shows its
                // first 10 followed by "...", while a token of 12 or fewer is shown whole.
                string shortTokenDisplay = token.Length > 12 ? token.Substring(0, 10) + "..." : token;
                string typeName = (token.StartsWith("intel_live_", StringComparison.OrdinalIgnoreCase) ||
                                   token.StartsWith("intel_test_", StringComparison.OrdinalIgnoreCase) ||
                                   token.StartsWith("intel_", StringComparison.OrdinalIgnoreCase) ||
                                   token.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)) 
                                   ? "API Key" : "Location Token";

                TxtHeaderStatus.Text = $"Connected ({shortTokenDisplay})";
                TxtHeaderStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                DotHeaderStatus.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                // Alpha values 30 and 60 out of 255 give the pill a faint tinted fill and a
                // slightly stronger border in the same color as the text.
                PillHeaderStatus.Background = new SolidColorBrush(Color.FromArgb(30, 16, 185, 129));
                PillHeaderStatus.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 16, 185, 129));

                TxtAuthFeedback.Text = $"✅ {typeName} configured and active: {masked}";
                TxtAuthFeedback.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            else
            {
                PanelTokenConfigured.Visibility = Visibility.Collapsed;
                PanelTokenEdit.Visibility = Visibility.Visible;
                // With no saved token there is nothing to go back to, so cancel is hidden and
                // Escape does nothing.
                BtnCancelEditToken.Visibility = Visibility.Collapsed;

                TxtHeaderStatus.Text = "Authentication Required";
                TxtHeaderStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                DotHeaderStatus.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                PillHeaderStatus.Background = new SolidColorBrush(Color.FromArgb(30, 245, 158, 11));
                PillHeaderStatus.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 245, 158, 11));

                TxtAuthFeedback.Text = "⚠️ Token or API Key required before document uploads can proceed.";
                TxtAuthFeedback.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            }

            TxtWatcherFeedback.Text = $"👀 Monitoring Folder: {config.WatchFolder}";

            // The printer button text and style are set here on every refresh, which also
            // overwrites the "Installing..." label set during install.
            bool installed = PrinterHelper.IsPrinterInstalled();
            if (installed)
            {
                TxtPrinterStatus.Text = "✅ 'Solvevia' Virtual Printer is active. Prints save silently to your Watcher folder & upload automatically.";
                TxtPrinterStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                BtnInstallPrinter.Content = "Configure / Repair";
                BtnInstallPrinter.Style = (Style)FindResource("SecondaryButtonStyle");
            }
            else
            {
                TxtPrinterStatus.Text = "⚠️ Virtual printer not configured. Click 'Install Virtual Printer' for zero-prompt Print → Solvevia.";
                TxtPrinterStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                BtnInstallPrinter.Content = "Install Virtual Printer";
                BtnInstallPrinter.Style = (Style)FindResource("BrandButtonStyle");
            }
        }

        private void BtnSaveToken_Click(object sender, RoutedEventArgs e)
        {
            // The input is trimmed first, so whitespace alone counts as empty and starts the
            // remove-or-warn path instead of saving.
            string tokenVal = TxtInputToken.Password.Trim();
            string currentToken = (ConfigManager.Config.IngestionToken ?? "").Trim();

            if (string.IsNullOrWhiteSpace(tokenVal))
            {
                if (!string.IsNullOrWhiteSpace(currentToken))
                {
                    var confirmResult = MessageBox.Show("Are you sure you want to remove the currently configured token?", 
                        "Remove Token Confirmation", 
                        MessageBoxButton.YesNo, 
                        MessageBoxImage.Question);

                    if (confirmResult == MessageBoxResult.Yes)
                    {
                        // Removal clears both IngestionToken and ApiKey, then redraws before the
                        // confirmation message.
                        ConfigManager.Config.IngestionToken = "";
                        ConfigManager.Config.ApiKey = "";
                        ConfigManager.Save();
                        UpdateStatusUI();
                        MessageBox.Show("Authentication token removed.", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    MessageBox.Show("Please enter a valid Location Ingestion Token or API Key.", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            ConfigManager.Config.IngestionToken = tokenVal;
            // Every non-empty value is stored as IngestionToken; only the "intel_live_",
            // "intel_test_" and "sk-" prefixes also copy it into ApiKey, and otherwise ApiKey
            // keeps its earlier value.
            if (tokenVal.StartsWith("intel_live_", StringComparison.OrdinalIgnoreCase) || 
                tokenVal.StartsWith("intel_test_", StringComparison.OrdinalIgnoreCase) || 
                tokenVal.StartsWith("sk-", StringComparison.OrdinalIgnoreCase))
            {
                ConfigManager.Config.ApiKey = tokenVal;
            }
            ConfigManager.Save();
            
            // The password box is cleared before redrawing so the entered secret does not stay in
            // the control.
            TxtInputToken.Password = "";
            UpdateStatusUI();
            MessageBox.Show("Authentication token saved and activated successfully!", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes if the dialog is cancelled; on OK the folder is saved to config
            // before WatcherManager.Start is called.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TxtWatchFolder.Text = dialog.SelectedPath;
                ConfigManager.Config.WatchFolder = dialog.SelectedPath;
                ConfigManager.Save();
                
                WatcherManager.Start();
                UpdateStatusUI();
            }
        }

        private void BtnRestartWatcher_Click(object sender, RoutedEventArgs e)
        {
            // Restarts with the folder already in the config; the message reads it from the same
            // place.
            WatcherManager.Start();
            UpdateStatusUI();
            MessageBox.Show($"Scanner folder watcher restarted and monitoring: {ConfigManager.Config.WatchFolder}", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnInstallPrinter_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the call so a second click cannot start another install;
            // UpdateStatusUI afterwards restores the button text from the printer check.
            BtnInstallPrinter.IsEnabled = false;
            BtnInstallPrinter.Content = "Installing...";

            bool success = PrinterHelper.InstallVirtualPrinter();
            
            BtnInstallPrinter.IsEnabled = true;
            UpdateStatusUI();

            if (success)
            {
                MessageBox.Show("Virtual Printer 'Solvevia' configured successfully in Windows!", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Could not configure virtual printer. Make sure to accept the Windows Administrator prompt.", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// async void as an event handler: the button stays disabled while the await runs, and the
        /// record is shown as "Uploading..." first.
        /// </summary>
        private async void BtnManualUpload_Click(object sender, RoutedEventArgs e)
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PDF & Scans (*.pdf;*.tif;*.tiff;*.png;*.jpg;*.jpeg)|*.pdf;*.tif;*.tiff;*.png;*.jpg;*.jpeg|All Files (*.*)|*.*",
                Title = "Select Document or Scan to Ingest"
            };

            if (openDialog.ShowDialog() == true)
            {
                BtnManualUpload.IsEnabled = false;
                BtnManualUpload.Content = "Uploading...";

                var f = new FileInfo(openDialog.FileName);
                var record = new UploadRecord
                {
                    FileName = f.Name,
                    FileSize = f.Length,
                    Source = "Manual Ingest",
                    Status = "Uploading..."
                };
                // The same record instance is passed before and after the upload, with its Status
                // and DocumentId filled in between the two calls.
                HistoryManager.AddOrUpdateRecord(record, WatcherManager.History);

                // The tuple gives the outcome: docId is kept on the record and error is shown only
                // on failure.
                var (success, docId, error) = await Uploader.UploadFileAsync(openDialog.FileName, "manual_upload");

                BtnManualUpload.IsEnabled = true;
                BtnManualUpload.Content = "📤 Ingest File Manually...";
                record.Status = success ? "Success" : "Failed";
                record.DocumentId = docId;
                HistoryManager.AddOrUpdateRecord(record, WatcherManager.History);

                if (success)
                {
                    MessageBox.Show($"Document successfully uploaded!\nDocument ID: {docId}", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Upload failed: {error}", "PelreFen", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show("Are you sure you want to clear the recent ingestion history?", "Clear History", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                // Asks first, because the clear cannot be undone from this window.
                HistoryManager.Clear(WatcherManager.History);
            }
        }

        private void BtnOpenInbox_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it
            // Process.Start tries to run it as a file.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://app.docs-portal.example/documents",
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
    }
}
