/*
 * Registers the SMB getter as a periodic arm that checks its settings through SmbGetterConfig and
 * runs a fresh SmbGetter on each scheduled pass.
 */
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Arms.SmbGetter
{
    [ArmType("smb-getter", Name = "SMB Getter", Description = "Fetches files from an SMB share into a bucket", Author = "MISADEX")]
    public class SmbGetterArm : PeriodicArmBase<SmbGetterConfig>
    {
        protected override string? ConfigurationError()
        {
            return Config.ConfigurationError();
        }

        protected override async Task DoWork()
        {
            // A new instance per pass reloads the saved state, so each pass continues from the
            // last saved run time.
            var smbGetter = new SmbGetter(Config, ApiClient, HeartbeatTracker);
            await smbGetter.Execute();
        }

        public override ArmStaticConfiguration GetDebugConfiguration()
        {
            // Fixed local values used for debugging.
            return new ArmStaticConfiguration()
            {
                ArmId = "SmbGetterArmDebug",
                ApiKey = "SmbGetterArmDebug",
                OrchestratorApiBaseUrl = "http://localhost:5000",
                MonitorUrl = null,
                MonitorSystemName = null
            };
        }
    }
}
