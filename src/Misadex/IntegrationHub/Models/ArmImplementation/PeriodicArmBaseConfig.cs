namespace Misadex.IntegrationHub.Models.ArmImplementation
{
    public class PeriodicArmBaseConfig
    {
        public int IntervalSeconds { get; set; } = 60;

        // The orchestrator topic each result is announced on; none when empty.
        public string MessageToOrkTopic { get; set; } = string.Empty;
    }
}
