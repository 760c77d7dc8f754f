/*
 * Loads and saves the single shared AppConfig as JSON in a per-user application data folder,
 * keeping the ingestion token encrypted with Windows DPAPI on disk and in plaintext only in
 * memory. Load decrypts the stored token or migrates an older plaintext one, then copies it into
 * ApiKey when its prefix marks it as an API key. Save encrypts the in-memory token back before
 * writing. Every I/O or parse error is swallowed, leaving Config at its defaults or at whatever
 * was assigned before the failure.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace PelreFen
{
    public static class ConfigManager
    {
        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelreFen");

        private static readonly string ConfigFile = Path.Combine(ConfigDir, "config.json");

        public static AppConfig Config { get; private set; } = new AppConfig();

        public static void Load()
        {
            try
            {
                if (!Directory.Exists(ConfigDir))
                {
                    Directory.CreateDirectory(ConfigDir);
                }

                // With no file yet, Config keeps its defaults and nothing is written until Save is
                // called.
                if (File.Exists(ConfigFile))
                {
                    string json = File.ReadAllText(ConfigFile);
                    // A file holding just the JSON null yields null here, so defaults are
                    // substituted.
                    Config = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();

                    // Decrypt ingestion token
                    if (!string.IsNullOrEmpty(Config.ProtectedToken))
                    {
                        // The protected value wins over a legacy plaintext value when both are
                        // present.
                        Config.IngestionToken = DecryptToken(Config.ProtectedToken);
                    }
                    else if (!string.IsNullOrEmpty(Config.LegacyIngestionToken))
                    {
                        // Migrate legacy plaintext
                        Config.IngestionToken = Config.LegacyIngestionToken;
                        Config.LegacyIngestionToken = null;
                        // Save re-encrypts IngestionToken into ProtectedToken and writes the file
                        // without the plaintext key.
                        Save();
                    }

                    // Auto-detect: if token looks like a prod API key (intel_live_ / intel_test_), treat as ApiKey mode
                    if ((Config.IngestionToken.StartsWith("intel_live_", StringComparison.OrdinalIgnoreCase) ||
                         Config.IngestionToken.StartsWith("intel_test_", StringComparison.OrdinalIgnoreCase) ||
                         Config.IngestionToken.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)))
                    {
                        // For example, a token "sk-abc" ends up in both IngestionToken and ApiKey;
                        // any other token leaves ApiKey at its default empty value.
                        Config.ApiKey = Config.IngestionToken;
                    }
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                if (!Directory.Exists(ConfigDir))
                {
                    Directory.CreateDirectory(ConfigDir);
                }

                // Protect ingestion token using Windows DPAPI
                if (!string.IsNullOrEmpty(Config.IngestionToken))
                {
                    Config.ProtectedToken = EncryptToken(Config.IngestionToken);
                }
                else
                {
                    Config.ProtectedToken = null;
                }
                Config.LegacyIngestionToken = null;

                string json = JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigFile, json);
            }
            catch { }
        }

        private static string EncryptToken(string plainText)
        {
            try
            {
                if (string.IsNullOrEmpty(plainText)) return "";
                byte[] utf8Bytes = Encoding.UTF8.GetBytes(plainText);
                // CurrentUser scope ties the ciphertext to this Windows user, so only the same
                // account can decrypt it; no extra entropy is supplied.
                byte[] encryptedBytes = ProtectedData.Protect(utf8Bytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encryptedBytes);
            }
            catch
            {
                return plainText; // Fallback to raw if encryption fails
            }
        }

        private static string DecryptToken(string cipherText)
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText)) return "";
                byte[] encryptedBytes = Convert.FromBase64String(cipherText);
                byte[] utf8Bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(utf8Bytes);
            }
            catch
            {
                // Text that is not Base64 or cannot be unprotected comes back unchanged, so a
                // plain value found in ProtectedToken is used as the token itself.
                return cipherText; // Fallback to raw if decryption fails
            }
        }
    }
}
