namespace Misadex.IntegrationHub.Models.ArmImplementation
{
    // Metadata: the arm writes to the data hub, and whether it changes what is there.
    [AttributeUsage(AttributeTargets.Class)]
    public class WritesToDataHubAttribute(bool MutatesData) : Attribute
    {
        public bool MutatesData { get; } = MutatesData;
    }
}
