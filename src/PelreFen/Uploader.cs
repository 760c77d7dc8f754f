/*
 * Sends one scanned file to the ingestion API as a multipart POST and reports success, a document
 * id and an error message as a tuple, catching every exception instead of throwing.
 * UploadFileAsync reads the token from ConfigManager.Config, guesses from its prefix whether it is
 * an API key or a location token, and calls SendUploadRequestAsync; on a not-found style failure
 * it retries once with the other scheme. SendUploadRequestAsync builds the URL and headers for the
 * chosen scheme, attaches the file with a MIME type taken from its extension, and extracts
 * documentId from the response.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace PelreFen
{
    public static class Uploader
    {
        /// <summary>
        /// One shared client serves all uploads; a request exceeding 90 seconds throws, and the
        /// catch in SendUploadRequestAsync turns that into an error message.
        /// </summary>
        private static readonly HttpClient client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(90)
        };

        public static async Task<(bool success, string documentId, string error)> UploadFileAsync(string filePath, string source = "folder_watcher")
        {
            try
            {
                var cfg = ConfigManager.Config;
                string token = (cfg.IngestionToken ?? "").Trim();
                if (string.IsNullOrWhiteSpace(token))
                {
                    return (false, "", "Authentication token or API Key is required. Please save a valid token.");
                }

                // Always auto-detect token type from prefix, regardless of AuthMode setting.
                bool looksLikeApiKey = token.StartsWith("intel_live_", StringComparison.OrdinalIgnoreCase) ||
                                       token.StartsWith("intel_test_", StringComparison.OrdinalIgnoreCase) ||
                                       token.StartsWith("intel_", StringComparison.OrdinalIgnoreCase) ||
                                       token.StartsWith("doc_live_", StringComparison.OrdinalIgnoreCase) ||
                                       token.StartsWith("doc_test_", StringComparison.OrdinalIgnoreCase) ||
                                       token.StartsWith("sk-", StringComparison.OrdinalIgnoreCase) ||
                                       token.StartsWith("df_", StringComparison.OrdinalIgnoreCase);

                var result = await SendUploadRequestAsync(cfg.ApiBaseUrl, token, filePath, source, looksLikeApiKey);

                // Smart fallback: if auth fails or route not found, try the other auth path automatically
                if (!result.success)
                {
                    // SendUploadRequestAsync formats failures as "Server error (StatusCode):
                    // body", so a 404 shows up as "NotFound"; failures matching none of these
                    // texts return the first result with no retry.
                    bool authFailed = result.error.Contains("NotFound") || result.error.Contains("Invalid or inactive location ingestion token") || result.error.Contains("404");
                    if (authFailed)
                    {
                        // Example: token "abc123" is first posted to /v1/scan/upload/abc123; after
                        // a 404 it is posted to /v1/scan/upload with a Bearer header instead. If
                        // the retry also fails, the first attempt's error is returned.
                        var fallbackResult = await SendUploadRequestAsync(cfg.ApiBaseUrl, token, filePath, source, !looksLikeApiKey);
                        if (fallbackResult.success)
                        {
                            return fallbackResult;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                return (false, "", ex.Message);
            }
        }

        private static async Task<(bool success, string documentId, string error)> SendUploadRequestAsync(string apiBaseUrl, string token, string filePath, string source, bool asApiKey)
        {
            try
            {
                var cfg = ConfigManager.Config;
                string baseUrl = (apiBaseUrl ?? "https://api.solvevia.example").TrimEnd('/');
                // API keys go in headers against a fixed path; any other token is placed in the
                // URL path itself, and no auth header is sent.
                string url = asApiKey
                    ? $"{baseUrl}/v1/scan/upload"
                    : $"{baseUrl}/v1/scan/upload/{token}";

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                if (asApiKey)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Headers.TryAddWithoutValidation("x-api-key", token);
                }

                using var content = new MultipartFormDataContent();
                // The whole file is read into memory before sending; a locked or missing file
                // throws and becomes the error result.
                var fileBytes = await File.ReadAllBytesAsync(filePath);
                var fileContent = new ByteArrayContent(fileBytes);
                
                string ext = Path.GetExtension(filePath).ToLower();
                // Any extension not listed, such as ".bmp", is labeled application/pdf.
                string mimeType = ext switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".tif" or ".tiff" => "image/tiff",
                    _ => "application/pdf"
                };

                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
                content.Add(fileContent, "file", Path.GetFileName(filePath));
                content.Add(new StringContent(cfg.ScannerStationName ?? "Office Scanner"), "stationName");
                // The source argument, "folder_watcher" by default, is sent in the deviceId field.
                content.Add(new StringContent(source ?? "solvevia_win_companion"), "deviceId");

                request.Content = content;

                using var response = await client.SendAsync(request);
                var respString = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // Fallback id built from local clock ticks; it is kept when the body is not
                    // JSON, has no documentId, or documentId is null or not a string.
                    string docId = "doc_" + DateTime.Now.Ticks.ToString();
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(respString);
                        if (doc.RootElement.TryGetProperty("documentId", out var id))
                        {
                            docId = id.GetString() ?? docId;
                        }
                    }
                    catch { }
                    return (true, docId, "");
                }
                else
                {
                    return (false, "", $"Server error ({response.StatusCode}): {respString}");
                }
            }
            catch (Exception ex)
            {
                return (false, "", ex.Message);
            }
        }
    }
}
