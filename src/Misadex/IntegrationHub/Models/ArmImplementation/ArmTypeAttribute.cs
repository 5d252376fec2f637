namespace Misadex.IntegrationHub.Models.ArmImplementation
{
    /// <summary>
    /// The type key an arm is registered under, with how it is shown.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ArmTypeAttribute(string key) : Attribute
    {
        public string Key { get; } = key;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Author { get; set; }
    }
}
