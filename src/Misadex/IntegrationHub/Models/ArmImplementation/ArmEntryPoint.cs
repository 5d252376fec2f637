/*
 * Runs an arm and turns its outcome into the process exit code. Main sets up console logging and
 * ties SIGINT and SIGTERM to one cancellation token. It builds the static configuration from the
 * arm in debug mode, or from environment variables otherwise, and returns what Run returns. Any
 * exception thrown before or by Run is logged as fatal and gives 1.
 */
using Serilog;
using Serilog.Events;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Misadex.IntegrationHub.Models.ArmImplementation
{
    // Starts an arm: logging, its static configuration, and a stop on Ctrl+C or SIGTERM.
    public static class ArmEntryPoint<TArm> where TArm : ArmBase, new()
    {
        public static async Task<int> Main(string[] args)
        {
            // --debug anywhere in args lowers the log level to Verbose and takes the configuration
            // from the arm instead of the environment.
            var debug = args.Contains("--debug");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Is(debug ? LogEventLevel.Verbose : LogEventLevel.Information)
                .WriteTo.Console()
                .CreateLogger();

            // Declared before the signal registrations, so it is disposed after them and a late
            // signal can't reach Cancel on a disposed source.
            using var stop = new CancellationTokenSource();
            Action<PosixSignalContext> onSignal = context =>
            {
                // Without this the runtime's default handling would end the process; instead Run
                // sees the token and returns its own code.
                context.Cancel = true;
                stop.Cancel();
            };
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);

            try
            {
                var arm = new TArm();
                var type = typeof(TArm).GetCustomAttribute<ArmTypeAttribute>();
                Log.Information("Starting arm {Key} ({Name} by {Author})", type?.Key, type?.Name, type?.Author);

                var configuration = debug ? arm.GetDebugConfiguration() : new ArmStaticConfiguration
                {
                    ArmId = required("ArmId"),
                    ApiKey = required("ApiKey"),
                    OrchestratorApiBaseUrl = required("OrchestratorApiBaseUrl"),
                    MonitorUrl = Environment.GetEnvironmentVariable("MonitorUrl"),
                    MonitorSystemName = Environment.GetEnvironmentVariable("MonitorSystemName")
                };
                return await arm.Run(configuration, stop.Token);
            }
            catch (Exception e)
            {
                Log.Fatal(e, "The arm could not start");
                return 1;
            }
            finally
            {
                await Log.CloseAndFlushAsync();
            }
        }

        /// <summary>
        /// An unset or empty variable throws, while the two Monitor variables are optional and stay
        /// null when unset.
        /// </summary>
        private static string required(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"The environment variable {name} is not set.");
    }
}
