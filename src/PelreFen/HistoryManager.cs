/*
 * Keeps a newest-first list of upload records in an observable collection and mirrors it to a JSON
 * file in the per-user application data folder. AddOrUpdateRecord applies each change on the UI
 * dispatcher thread and then saves, so bound views see it; Save takes a lock so concurrent writers
 * do not interleave file writes. The list is capped at 100 entries, and read or write errors are
 * swallowed.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Collections.Generic;

namespace PelreFen
{
    public class UploadRecord
    {
        public string FileName { get; set; } = "";
        public long FileSize { get; set; }
        public string Source { get; set; } = "";
        public string Status { get; set; } = "";
        public string DocumentId { get; set; } = "";
        public DateTime Timestamp { get; set; } = DateTime.Now;

        [System.Text.Json.Serialization.JsonIgnore]
        public string FormattedTime => Timestamp.Date == DateTime.Today
            ? Timestamp.ToString("HH:mm:ss")
            : Timestamp.ToString("MM/dd HH:mm");
    }

    public static class HistoryManager
    {
        private static readonly string HistoryFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelreFen",
            "history.json");

        private const int MaxHistoryCount = 100;
        private static readonly object fileLock = new object();

        public static void Load(ObservableCollection<UploadRecord> collection)
        {
            try
            {
                if (File.Exists(HistoryFile))
                {
                    string json = File.ReadAllText(HistoryFile);
                    var items = JsonSerializer.Deserialize<List<UploadRecord>>(json);
                    if (items != null)
                    {
                        // Clear runs only after a successful parse, so a missing or corrupt file
                        // leaves the collection as it was.
                        collection.Clear();
                        foreach (var item in items)
                        {
                            collection.Add(item);
                        }
                    }
                }
            }
            catch { }
        }

        public static void AddOrUpdateRecord(UploadRecord record, ObservableCollection<UploadRecord> collection)
        {
            // Runs the update inline when already on the dispatcher thread, otherwise marshals it
            // with a blocking Invoke; with no current Application, neither branch updates
            // anything.
            if (System.Windows.Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                UpdateCollection();
            }
            else
            {
                System.Windows.Application.Current?.Dispatcher?.Invoke(UpdateCollection);
            }

            void UpdateCollection()
            {
                // UploadRecord does not override Equals, so only the same instance is found;
                // passing that instance again replaces it in place and keeps its position.
                int existingIndex = collection.IndexOf(record);
                if (existingIndex >= 0)
                {
                    collection.RemoveAt(existingIndex);
                    collection.Insert(existingIndex, record);
                }
                else
                {
                    // New records go to the top, and the oldest at the end are dropped once the
                    // count passes 100.
                    collection.Insert(0, record);
                    while (collection.Count > MaxHistoryCount)
                    {
                        collection.RemoveAt(collection.Count - 1);
                    }
                }
                Save(collection);
            }
        }

        public static void Clear(ObservableCollection<UploadRecord> collection)
        {
            // Unlike AddOrUpdateRecord, this does not marshal to the dispatcher, so it must be
            // called on the thread that owns the collection.
            collection.Clear();
            Save(collection);
        }

        public static void Save(ObservableCollection<UploadRecord> collection)
        {
            try
            {
                lock (fileLock)
                {
                    string dir = Path.GetDirectoryName(HistoryFile)!;
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    
                    // The collection is copied inside the lock, and the copy is trimmed to its
                    // first 100 entries, which are the newest.
                    var list = new List<UploadRecord>(collection);
                    if (list.Count > MaxHistoryCount)
                    {
                        list = list.GetRange(0, MaxHistoryCount);
                    }
                    
                    string json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(HistoryFile, json);
                }
            }
            catch { }
        }
    }
}
