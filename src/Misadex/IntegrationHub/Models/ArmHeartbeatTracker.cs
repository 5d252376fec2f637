using System.Net.Http.Json;

namespace Misadex.IntegrationHub.Models
{
    // Counts the messages an arm sends and reports them to the monitor.
    public class ArmHeartbeatTracker
    {
        private static readonly HttpClient _http = new HttpClient();
        private readonly ArmStaticConfiguration _configuration;
        private int _messagesSent;

        public ArmHeartbeatTracker(ArmStaticConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void TrackMessageSent() => Interlocked.Increment(ref _messagesSent);

        public async Task SendHeartbeat()
        {
            if (_configuration.MonitorUrl == null) return;

            var messagesSent = _messagesSent;
            using var response = await _http.PostAsJsonAsync(_configuration.MonitorUrl,
                new { systemName = _configuration.MonitorSystemName, armId = _configuration.ArmId, messagesSent });
            response.EnsureSuccessStatusCode();

            // Only what was reported is taken off, so a failed post and messages sent meanwhile
            // count in the next heartbeat.
            Interlocked.Add(ref _messagesSent, -messagesSent);
        }
    }
}
