using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Stubs;
using Microsoft.AspNetCore.Builder;
using System.Text.Json;

namespace Misadex.IntegrationHub.Tests
{
    // The stand-in on a free port, with temporary data and share folders; the arm's
    // configuration is made from the share's path.
    public sealed class Orchestrator : IAsyncDisposable
    {
        public string Data { get; } = Directory.CreateTempSubdirectory().FullName;
        public string Share { get; } = Directory.CreateTempSubdirectory().FullName;
        public WebApplication App { get; }

        private Orchestrator(Func<string, object> config)
        {
            Directory.CreateDirectory(Path.Combine(Data, "arms"));
            // The anonymous object's property names are written as given, so tests spell
            // configuration keys in camelCase; without a config the arm gets {}.
            File.WriteAllText(Path.Combine(Data, "arms", "arm.json"), JsonSerializer.Serialize(new { apiKey = "key", config = config(Share) }));
            App = OrchestratorStub.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", Data });
        }

        public static async Task<Orchestrator> Start(Func<string, object>? config = null)
        {
            var orchestrator = new Orchestrator(config ?? (share => new { }));
            await orchestrator.App.StartAsync();
            return orchestrator;
        }

        public ArmStaticConfiguration Arm() => new ArmStaticConfiguration
        {
            ArmId = "arm",
            ApiKey = "key",
            OrchestratorApiBaseUrl = App.Urls.First(),
            MonitorUrl = App.Urls.First() + "/monitor/heartbeats"
        };

        public string Write(string path, string text)
        {
            path = Path.Combine(Share, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string path) => File.ReadAllText(Path.Combine(Data, path));

        /// <summary>
        /// An absent bucket gives an empty array, so polling before the first upload works; names
        /// are sorted for comparison with literal arrays.
        /// </summary>
        public string[] Bucket(string bucket) => Directory.Exists(Path.Combine(Data, "buckets", bucket))
            ? Directory.GetFiles(Path.Combine(Data, "buckets", bucket)).Select(f => Path.GetFileName(f)).Order().ToArray()
            : Array.Empty<string>();

        public ValueTask DisposeAsync() => App.DisposeAsync();
    }
}
