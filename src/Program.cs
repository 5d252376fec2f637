/*
 * Starts the SMB getter arm and returns the entry point's exit code.
 */
using Misadex.IntegrationHub.Arms.SmbGetter;
using Misadex.IntegrationHub.Models.ArmImplementation;

internal class Program
{
    private static int Main(string[] args) => ArmEntryPoint<SmbGetterArm>.Main(args).GetAwaiter().GetResult();
}
