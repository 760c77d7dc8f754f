/*
 * Holds the settings that ConfigManager reads from and writes to JSON; the plaintext token fields
 * are excluded from serialization, so only the protected form reaches disk.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace PelreFen
{
    public class AppConfig
    {
        [JsonIgnore]
        public string ApiKey { get; set; } = "";

        [JsonIgnore]
        public string IngestionToken { get; set; } = "";

        [JsonPropertyName("ProtectedToken")]
        public string? ProtectedToken { get; set; }

        /// <summary>
        /// Bound to the old "IngestionToken" JSON key so older plaintext files can still be read
        /// and then migrated.
        /// </summary>
        [JsonPropertyName("IngestionToken")]
        public string? LegacyIngestionToken { get; set; }

        public string ApiBaseUrl { get; set; } = "https://api.solvevia.example";

        /// <summary>
        /// UploadFileAsync picks its auth path from the token prefix and does not consult this
        /// value.
        /// </summary>
        public string AuthMode { get; set; } = "auto";

        public string ScannerStationName { get; set; } = "Office Scanner";

        public string WatchFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Scans",
            "Inbox");

        public string ArchiveFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Scans",
            "Processed");

        public bool AutoArchive { get; set; } = true;

        public bool PrinterEnabled { get; set; } = true;
        public string PrinterName { get; set; } = "Solvevia";
        public bool AutoStart { get; set; } = true;
    }
}
