// Stands in for the Solvevia ingestion API: the two upload routes PelreFen calls, storing each upload in a local folder.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolveviaApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.Create(args);
            string[] apiKeys = SplitList(app.Configuration["ApiKeys"]);
            string[] locationTokens = SplitList(app.Configuration["LocationTokens"]);
            string storage = app.Configuration["Storage"] ?? "received";

            app.MapPost("/v1/scan/upload", async (HttpRequest request) =>
            {
                string authorization = request.Headers.Authorization.ToString();
                string key = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? authorization.Substring("Bearer ".Length).Trim()
                    : request.Headers["x-api-key"].ToString();
                return apiKeys.Contains(key)
                    ? await AcceptUpload(request, storage)
                    : Results.Json(new { error = "Invalid API key" }, statusCode: 401);
            });

            app.MapPost("/v1/scan/upload/{token}", async (string token, HttpRequest request) =>
                locationTokens.Contains(token)
                    ? await AcceptUpload(request, storage)
                    : Results.Json(new { error = "Invalid or inactive location ingestion token" }, statusCode: 404));

            return app;
        }

        private static string[] SplitList(string? value)
        {
            return (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        private static async Task<IResult> AcceptUpload(HttpRequest request, string storage)
        {
            IFormFile? file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file == null)
            {
                return Results.Json(new { error = "The form field 'file' is required" }, statusCode: 400);
            }

            string documentId = "doc_" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(storage);
            using (var stream = File.Create(Path.Combine(storage, $"{documentId}_{Path.GetFileName(file.FileName)}")))
            {
                await file.CopyToAsync(stream);
            }

            Console.WriteLine($"Stored {documentId}: {file.FileName} ({file.Length} bytes), stationName={request.Form["stationName"]}, deviceId={request.Form["deviceId"]}");
            return Results.Json(new { documentId });
        }
    }
}
