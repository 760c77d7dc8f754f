/*
 * Watches the configured folder, not its subfolders, for PDF and image files and uploads each one
 * once it is fully written. An event passes the extension filter and a per-path in-progress set,
 * then waits until the file can be opened exclusively. The file is then added to the shared
 * History as uploading and uploaded, and its record is updated with the result. On success with
 * AutoArchive set, the file is moved to the archive folder. Start replaces any running watcher.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace PelreFen
{
    public static class WatcherManager
    {
        private static readonly string[] supportedExtensions = { ".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff" };
        /// <summary>
        /// Holds the paths being handled now. Created, changed and renamed events for one file can
        /// arrive together on different threads, so access is locked and a second event for a busy
        /// path is dropped.
        /// </summary>
        private static readonly HashSet<string> filesInProgress = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static FileSystemWatcher? watcher;

        public static ObservableCollection<UploadRecord> History { get; } = new ObservableCollection<UploadRecord>();

        public static void Start()
        {
            // Stopping first keeps at most one watcher raising events.
            Stop();
            try
            {
                string folder = ConfigManager.Config.WatchFolder;
                Directory.CreateDirectory(folder);

                watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                watcher.Created += OnFileArrived;
                watcher.Renamed += OnFileArrived;
                watcher.Changed += OnFileArrived;
                watcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        public static void Stop()
        {
            if (watcher == null) return;
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
            watcher = null;
        }

        private static async void OnFileArrived(object sender, FileSystemEventArgs e)
        {
            string filePath = e.FullPath;
            // Lower-casing makes the check ignore case, so "SCAN.PDF" passes; for a rename,
            // FullPath is the new name.
            if (Array.IndexOf(supportedExtensions, Path.GetExtension(filePath).ToLowerInvariant()) < 0) return;

            lock (filesInProgress)
            {
                if (!filesInProgress.Add(filePath)) return;
            }

            try
            {
                if (!await WaitUntilWrittenAsync(filePath)) return;

                var record = new UploadRecord
                {
                    FileName = Path.GetFileName(filePath),
                    FileSize = new FileInfo(filePath).Length,
                    Source = "Folder Watcher",
                    Status = "Uploading..."
                };
                HistoryManager.AddOrUpdateRecord(record, History);

                var (success, docId, _) = await Uploader.UploadFileAsync(filePath);

                record.Status = success ? "Success" : "Failed";
                record.DocumentId = docId;
                HistoryManager.AddOrUpdateRecord(record, History);

                if (success && ConfigManager.Config.AutoArchive)
                {
                    ArchiveFile(filePath);
                }
            }
            catch { }
            finally
            {
                lock (filesInProgress)
                {
                    filesInProgress.Remove(filePath);
                }
            }
        }

        private static async Task<bool> WaitUntilWrittenAsync(string filePath)
        {
            // Up to 60 tries 500 ms apart, about 30 seconds, before giving up with false.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                try
                {
                    // Opening with FileShare.None fails with IOException while the writer still
                    // holds the file; FileNotFoundException, caught first because it derives from
                    // IOException, ends the wait at once.
                    using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        return true;
                    }
                }
                catch (FileNotFoundException) { return false; }
                catch (IOException) { }

                await Task.Delay(500);
            }
            return false;
        }

        private static void ArchiveFile(string filePath)
        {
            string archiveFolder = ConfigManager.Config.ArchiveFolder;
            Directory.CreateDirectory(archiveFolder);

            string name = Path.GetFileNameWithoutExtension(filePath);
            string ext = Path.GetExtension(filePath);
            string target = Path.Combine(archiveFolder, Path.GetFileName(filePath));
            // Picks the first free name: if scan.pdf and scan_1.pdf are already archived, the file
            // becomes scan_2.pdf.
            for (int i = 1; File.Exists(target); i++)
            {
                target = Path.Combine(archiveFolder, $"{name}_{i}{ext}");
            }
            File.Move(filePath, target);
        }
    }
}
