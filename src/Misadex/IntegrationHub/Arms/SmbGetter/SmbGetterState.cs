/*
 * Server-stored state of the SMB getter, where LastExecution stays null until a run finds files.
 */
namespace Misadex.IntegrationHub.Arms.SmbGetter
{
    public class SmbGetterState
    {
        public DateTimeOffset? LastExecution { get; set; }
    }
}
