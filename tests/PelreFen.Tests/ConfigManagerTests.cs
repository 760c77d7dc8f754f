/*
 * Checks that ConfigManager round-trips settings through its config file and turns an old
 * plaintext IngestionToken into a protected one. Both tests share the static Config and this file.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace PelreFen.Tests
{
    public class ConfigManagerTests
    {
        /// <summary>
        /// Where .NET takes ApplicationData from XDG_CONFIG_HOME, as on Linux, this resolves inside
        /// the temporary profile set up by TestEnvironment.
        /// </summary>
        private static readonly string configFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelreFen", "config.json");

        [Fact]
        public void SaveThenLoadKeepsTokenAndSettings()
        {
            ConfigManager.Config.IngestionToken = "loc_tok_saved";
            ConfigManager.Config.ScannerStationName = "Front Desk";
            ConfigManager.Config.WatchFolder = "/scans/in";
            ConfigManager.Config.AutoArchive = false;
            ConfigManager.Save();
            // Changing the value after saving proves that Load reads it back from the file.
            ConfigManager.Config.IngestionToken = "changed";

            ConfigManager.Load();

            Assert.Equal("loc_tok_saved", ConfigManager.Config.IngestionToken);
            Assert.Equal("Front Desk", ConfigManager.Config.ScannerStationName);
            Assert.Equal("/scans/in", ConfigManager.Config.WatchFolder);
            Assert.False(ConfigManager.Config.AutoArchive);
        }

        [Fact]
        public void LoadMigratesLegacyPlaintextToken()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
            File.WriteAllText(configFile, "{\"IngestionToken\": \"intel_live_legacy123\"}");

            ConfigManager.Load();

            Assert.Equal("intel_live_legacy123", ConfigManager.Config.IngestionToken);
            Assert.Equal("intel_live_legacy123", ConfigManager.Config.ApiKey);
            using var saved = JsonDocument.Parse(File.ReadAllText(configFile));
            // The test expects Load to rewrite the file, storing ProtectedToken and nulling the
            // plaintext field, while IngestionToken and ApiKey both hold the old value in memory.
            Assert.False(string.IsNullOrEmpty(saved.RootElement.GetProperty("ProtectedToken").GetString()));
            Assert.Equal(JsonValueKind.Null, saved.RootElement.GetProperty("IngestionToken").ValueKind);
        }
    }
}
