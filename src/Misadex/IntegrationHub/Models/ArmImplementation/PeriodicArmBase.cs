/*
 * Gives periodic arms their run loop. Run builds the orchestrator client and heartbeat tracker
 * from the static configuration, then loads and checks the typed configuration. It then repeats
 * work, heartbeat and wait until the token is cancelled. Config, ApiClient and HeartbeatTracker
 * are set only in Run, so subclasses can use them in ConfigurationError and DoWork but not before
 * Run.
 */
using Serilog;

namespace Misadex.IntegrationHub.Models.ArmImplementation
{
    /// <summary>
    /// Loads the arm's configuration from the orchestrator, then does its work every IntervalSeconds.
    /// </summary>
    public abstract class PeriodicArmBase<TConfig> : ArmBase where TConfig : PeriodicArmBaseConfig
    {
        protected TConfig Config { get; private set; } = default!;
        protected OrkApiClient ApiClient { get; private set; } = default!;
        protected ArmHeartbeatTracker HeartbeatTracker { get; private set; } = default!;

        /// <summary>
        /// Returns null when Config is valid, else the message that is logged; it is called only
        /// after Config is loaded.
        /// </summary>
        protected abstract string? ConfigurationError();
        protected abstract Task DoWork();

        public override async Task<int> Run(ArmStaticConfiguration configuration, CancellationToken cancellationToken)
        {
            ApiClient = new OrkApiClient(configuration);
            HeartbeatTracker = new ArmHeartbeatTracker(configuration);
            // A failed request throws out of Run before any work, and ArmEntryPoint logs it and
            // exits with 1.
            Config = await ApiClient.GetConfig<TConfig>();

            var error = ConfigurationError();
            if (error != null)
            {
                Log.Error("The configuration is not valid: {Error}", error);
                return 1;
            }

            while (true)
            {
                // A failed run is only logged: the next one goes on as planned.
                try
                {
                    await DoWork();
                }
                catch (Exception e)
                {
                    Log.Error(e, "The run failed");
                }

                try
                {
                    await HeartbeatTracker.SendHeartbeat();
                }
                catch (Exception e)
                {
                    Log.Warning(e, "The heartbeat could not be sent");
                }

                try
                {
                    // The token is watched only here, so a stop during DoWork or the heartbeat
                    // takes effect once both finish, and Run returns 0; an IntervalSeconds of 0
                    // runs the work back to back.
                    await Task.Delay(TimeSpan.FromSeconds(Config.IntervalSeconds), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return 0;
                }
            }
        }
    }
}
