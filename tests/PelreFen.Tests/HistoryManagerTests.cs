/*
 * Checks that HistoryManager caps the saved list at one hundred entries and that Clear empties
 * both the collection and the file.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Xunit;

namespace PelreFen.Tests
{
    public class HistoryManagerTests
    {
        [Fact]
        public void SaveThenLoadKeepsTheNewestHundredInOrder()
        {
            var history = new ObservableCollection<UploadRecord>(
                Enumerable.Range(0, 105).Select(i => new UploadRecord { FileName = $"scan{i}.pdf", Status = "Success", DocumentId = $"doc_{i}" }));
            HistoryManager.Save(history);

            var loaded = new ObservableCollection<UploadRecord>();
            HistoryManager.Load(loaded);

            // Of 105 records, the test expects indexes 0 to 99 back in order and 100 to 104
            // dropped, so the front of the list counts as newest.
            Assert.Equal(100, loaded.Count);
            Assert.Equal(history.Take(100).Select(r => r.FileName), loaded.Select(r => r.FileName));
            Assert.Equal("doc_0", loaded[0].DocumentId);
        }

        [Fact]
        public void ClearEmptiesTheListAndTheFile()
        {
            var history = new ObservableCollection<UploadRecord> { new UploadRecord { FileName = "scan.pdf" } };
            HistoryManager.Save(history);

            HistoryManager.Clear(history);
            var loaded = new ObservableCollection<UploadRecord> { new UploadRecord { FileName = "stale.pdf" } };
            // Seeding loaded with a stale entry shows that Load replaces the collection's contents
            // instead of appending.
            HistoryManager.Load(loaded);

            Assert.Empty(history);
            Assert.Empty(loaded);
        }
    }
}
