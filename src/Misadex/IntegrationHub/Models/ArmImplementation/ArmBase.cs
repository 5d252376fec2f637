namespace Misadex.IntegrationHub.Models.ArmImplementation
{
    // Lets the entry point start any arm.
    public abstract class ArmBase
    {
        public abstract ArmStaticConfiguration GetDebugConfiguration();

        // Runs until cancelled and returns the exit code.
        public abstract Task<int> Run(ArmStaticConfiguration configuration, CancellationToken cancellationToken);
    }
}
