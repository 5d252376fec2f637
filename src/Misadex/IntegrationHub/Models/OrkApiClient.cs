/*
 * Makes the HTTP calls an arm sends to the orchestrator, all on one HttpClient that carries the
 * key header, so each method passes only a relative route to send. send throws
 * HttpRequestException on any status outside 2xx, so a method returns its result only after a
 * success.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Misadex.IntegrationHub.Models
{
    /// <summary>
    /// The arm's calls to the orchestrator, each under /api/arms/{armId}/. The JSON helpers of
    /// HttpClient use the web defaults the orchestrator expects.
    /// </summary>
    public class OrkApiClient
    {
        private readonly HttpClient _http;

        public OrkApiClient(ArmStaticConfiguration configuration)
        {
            _http = new HttpClient
            {
                BaseAddress = new Uri($"{configuration.OrchestratorApiBaseUrl.TrimEnd('/')}/api/arms/{Uri.EscapeDataString(configuration.ArmId)}/")
            };
            _http.DefaultRequestHeaders.Add("X-Api-Key", configuration.ApiKey);
        }

        public async Task<T> GetConfig<T>()
        {
            using var response = await send(HttpMethod.Get, "config");
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }

        public async Task<T> GetState<T>() where T : new()
        {
            using var response = await send(HttpMethod.Get, "state");
            // No state is saved before the first run that saves one.
            if (response.StatusCode == HttpStatusCode.NoContent) return new T();
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }

        public Task SetState<T>(T state) => send(HttpMethod.Put, "state", JsonContent.Create(state));

        public async Task UploadFile(string bucketName, string filePath, string mimeType, Stream data, bool compress)
        {
            var body = data;
            if (compress)
            {
                // Compressing buffers the whole stream in memory. leaveOpen lets disposing the
                // GZipStream write its footer without closing the buffer, and resetting Position
                // makes the upload start at byte 0. Uncompressed data is sent from its current
                // position.
                body = new MemoryStream();
                await using (var gzip = new GZipStream(body, CompressionLevel.Optimal, leaveOpen: true))
                {
                    await data.CopyToAsync(gzip);
                }
                body.Position = 0;
            }

            var content = new StreamContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            if (compress) content.Headers.ContentEncoding.Add("gzip");

            // Only the file name of filePath is used, so sub/d.csv and d.csv get the same route in
            // a bucket.
            await send(HttpMethod.Put, $"buckets/{Uri.EscapeDataString(bucketName)}/{Uri.EscapeDataString(Path.GetFileName(filePath))}", content);
        }

        public Task SendMessage(Guid messageId, string topic, TopicType topicType, JsonObject payload, string payloadType) =>
            send(HttpMethod.Post, $"topics/{Uri.EscapeDataString(topic)}/messages",
                JsonContent.Create(new { id = messageId, topicType = topicType.ToString(), payloadType, payload }));

        private async Task<HttpResponseMessage> send(HttpMethod method, string route, HttpContent? content = null)
        {
            var response = await _http.SendAsync(new HttpRequestMessage(method, route) { Content = content });
            return response.EnsureSuccessStatusCode();
        }
    }
}
