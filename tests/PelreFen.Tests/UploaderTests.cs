/*
 * Runs PelreFen's Uploader against the stub ingestion API hosted in-process, checking
 * location-token and API-key uploads and the errors for an empty or unknown token. Each test gets
 * a fresh storage folder, a 5000-byte scan file and an ApiBaseUrl pointing at the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace PelreFen.Tests
{
    public class UploaderTests : IAsyncLifetime
    {
        private readonly string storage = Path.Combine(Path.GetTempPath(), "PelreFen.Tests", Guid.NewGuid().ToString("N"));
        private WebApplication? api;
        private string scanPath = "";

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port, so the real address is read from api.Urls
            // after StartAsync.
            api = SolveviaApi.Program.Build(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--ApiKeys", "intel_test_demo,plainkey123",
                "--LocationTokens", "loc_tok_demo",
                "--Storage", storage
            });
            await api.StartAsync();

            // The scan sits in a sibling folder, so Directory.GetFiles(storage) sees only what the
            // server stored, which Assert.Single relies on.
            scanPath = Path.Combine(storage + "_scans", "scan.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(scanPath)!);
            File.WriteAllBytes(scanPath, Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
            ConfigManager.Config.ApiBaseUrl = api.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await api!.DisposeAsync();
        }

        [Fact]
        public async Task LocationTokenUploadStoresTheScanUnderTheReturnedId()
        {
            ConfigManager.Config.IngestionToken = "loc_tok_demo";

            var (success, documentId, error) = await Uploader.UploadFileAsync(scanPath);

            Assert.True(success, error);
            string stored = Assert.Single(Directory.GetFiles(storage));
            Assert.Contains(documentId, Path.GetFileName(stored));
            Assert.Equal(File.ReadAllBytes(scanPath), File.ReadAllBytes(stored));
        }

        [Theory]
        [InlineData("intel_test_demo")]
        [InlineData("plainkey123")]
        public async Task ApiKeyUploadSucceedsDirectlyOrThroughTheFallback(string apiKey)
        {
            ConfigManager.Config.IngestionToken = apiKey;

            var (success, documentId, error) = await Uploader.UploadFileAsync(scanPath, "manual_upload");

            Assert.True(success, error);
            // Both values are listed in ApiKeys, and the stub builds IDs as doc_ plus a GUID, so
            // the prefix shows that the ID came from the server.
            Assert.StartsWith("doc_", documentId);
        }

        [Fact]
        public async Task MissingOrRejectedTokenFails()
        {
            ConfigManager.Config.IngestionToken = "";
            var missing = await Uploader.UploadFileAsync(scanPath);
            Assert.False(missing.success);
            Assert.Contains("token or API Key is required", missing.error);

            // This value is in neither list given to the stub, and the test expects the error text
            // to mention Unauthorized.
            ConfigManager.Config.IngestionToken = "intel_test_unknown";
            var rejected = await Uploader.UploadFileAsync(scanPath);
            Assert.False(rejected.success);
            Assert.Contains("Unauthorized", rejected.error);
        }
    }
}
