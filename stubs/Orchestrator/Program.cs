// A stand-in for the hub's orchestrator server, which commands the arms and can't be had here.
// It serves the routes of shared/orchestrator-api.md from a data folder (--data):
// arms/<armId>.json, written by the user, holds {"apiKey": "...", "config": {...}}; state,
// uploaded files, topic messages and heartbeats are written beside it.
using System.IO.Compression;
using System.Text.Json.Nodes;

await Misadex.IntegrationHub.Stubs.OrchestratorStub.Build(args).RunAsync();

namespace Misadex.IntegrationHub.Stubs
{
    public static class OrchestratorStub
    {
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var data = Path.GetFullPath(app.Configuration["data"] ?? "data");
            string armFile(string armId) => Path.Combine(data, "arms", armId + ".json");
            JsonNode arm(string armId) => JsonNode.Parse(File.ReadAllText(armFile(armId)))!;
            string stateFile(string armId) => Path.Combine(data, "arms", armId + ".state.json");

            var arms = app.MapGroup("/api/arms/{armId}").AddEndpointFilter(async (context, next) =>
            {
                var armId = (string)context.HttpContext.Request.RouteValues["armId"]!;
                if (!File.Exists(armFile(armId))) return Results.NotFound();
                if (context.HttpContext.Request.Headers["X-Api-Key"] != (string?)arm(armId)["apiKey"]) return Results.Unauthorized();
                return await next(context);
            });

            arms.MapGet("/config", (string armId) => Results.Json(arm(armId)["config"]));

            arms.MapGet("/state", (string armId) =>
                File.Exists(stateFile(armId)) ? Results.File(stateFile(armId), "application/json") : Results.NoContent());

            arms.MapPut("/state", async (string armId, HttpRequest request) =>
            {
                await save(request.Body, stateFile(armId));
                return Results.NoContent();
            });

            arms.MapPut("/buckets/{bucket}/{fileName}", async (string bucket, string fileName, HttpRequest request) =>
            {
                // Stored as the original bytes, whatever the transfer encoding.
                var body = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
                await save(body, Path.Combine(data, "buckets", bucket, fileName));
                return Results.NoContent();
            });

            arms.MapPost("/topics/{topic}/messages", async (string armId, string topic, JsonObject message) =>
            {
                message["armId"] = armId;
                await append(Path.Combine(data, "topics", topic + ".jsonl"), message);
                return Results.NoContent();
            });

            app.MapPost("/monitor/heartbeats", async (JsonObject heartbeat) =>
            {
                await append(Path.Combine(data, "heartbeats.jsonl"), heartbeat);
                return Results.NoContent();
            });

            return app;
        }

        private static async Task save(Stream body, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var file = File.Create(path);
            await body.CopyToAsync(file);
        }

        private static async Task append(string path, JsonObject line)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.AppendAllTextAsync(path, line.ToJsonString() + Environment.NewLine);
        }
    }
}
