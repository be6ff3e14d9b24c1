using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace RxLicenseManager.LicenseManagerService
{
    /// <summary>
    /// Background service that orchestrates the startup and monitoring of all Jalrono services.
    /// </summary>
    internal class RxServiceWorker : BackgroundService
    {
        private readonly ILogger<RxServiceWorker> logger;
        private readonly IEnumerable<IRxService> services;

        /// <summary>
        /// Constructor for the RxServiceWorker.
        /// </summary>
        /// <param name="services">A list of Jalrono services to be managed.</param>
        /// <param name="logger">Logger for logging information, warnings, and errors.</param>
        public RxServiceWorker(IEnumerable<IRxService> services, ILogger<RxServiceWorker> logger)
        {
            this.logger = logger;
            // The sequence is materialised once and sorted ascending by Priority, so lower values
            // start first. StopAsync walks the same order.
            this.services = services.OrderBy(s => s.Priority).ToList();
        }

        private const int _maxServiceRestartAttempt = 3;
        private const string IpHelperServiceName = "iphlpsvc";
        // Last observed state of the Windows IP Helper service; null until the first check.
        private bool? _ipHelperRunning;

        /// <summary>
        /// Starts the background service, ensuring all Jalrono services are started and monitored.
        /// </summary>
        /// <param name="stoppingToken">Token to signal service stop requests.</param>
        public override async Task StartAsync(CancellationToken stoppingToken)
        {
            logger.LogInformation("Service is starting.");

            // Each start round waits a fixed minute before the first readiness poll, giving the
            // service time to bind its port.
            int initialDelayMs = 60000;

            try
            {
                foreach (var service in services)
                {
                    bool isReady = false;
                    int serviceRestartAttempt = 0;

                    logger.LogInformation("Starting service: {ServiceType}", service.GetType().Name);
                    // Start is called once per service. Later rounds go through RestartIfNeeded,
                    // which only restarts when the port check fails.
                    service.Start();

                    // With _maxServiceRestartAttempt at 3, a service gets at most three rounds,
                    // each a one-minute wait plus a backoff sequence. After that the loop moves on
                    // to the next service.
                    do
                    {
                        await Task.Delay(initialDelayMs, stoppingToken);
                        isReady = await WaitForServiceReadyAsync(
                            service,
                            stoppingToken,
                            serviceRestartAttempt,
                            initialDelayMs: 1000,
                            maxDelayMs: 60000,
                            backoffMultiplier: 2.0);

                        if (!isReady)
                        {
                            logger.LogError("Service {ServiceType} failed to become ready. Restarting the service startup.",
                                service.GetType().Name);
                            serviceRestartAttempt++;
                            // RestartIfNeeded re-checks the ports itself, so the service is
                            // restarted only if it is still down at this moment.
                            service.RestartIfNeeded();
                        }
                    } while (!isReady && serviceRestartAttempt < _maxServiceRestartAttempt);

                    if (!isReady)
                    {
                        logger.LogError("Service {ServiceType} is not ready. Proceeding to next service.",
                        service.GetType().Name);
                    }
                    else
                    {
                        logger.LogInformation("Service {ServiceType} is ready. Proceeding to next service.", service.GetType().Name);
                    }
                }

                logger.LogInformation("Services has been started.");
            }
            catch (Exception e)
            {
                // Any exception here, including a throw from Start or a cancelled delay, ends
                // startup for all remaining services. base.StartAsync below still runs.
                logger.LogError(e, "Error starting the service: " + e.Message + ".");
            }
            // The base start, and so the ExecuteAsync keep-alive loop, begins only after every
            // service has had its rounds. The loop therefore never restarts a service that is
            // still starting.
            await base.StartAsync(stoppingToken);
        }

        /// <summary>
        /// Waits for a service to become ready using exponential backoff with circuit breaker pattern.
        /// </summary>
        /// <param name="service">The service to check.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt the wait.</param>
        /// <param name="initialDelayMs">Initial delay in milliseconds (default: 1000ms = 1s).</param>
        /// <param name="maxDelayMs">Maximum delay between retries in milliseconds (default: 60000ms = 1min).</param>
        /// <param name="backoffMultiplier">Multiplier for exponential backoff (default: 2.0).</param>
        /// <returns>True if service becomes ready, false if circuit breaker triggers.</returns>
        private async Task<bool> WaitForServiceReadyAsync(
            IRxService service,
            CancellationToken cancellationToken,
            int serviceRestartAttempt,
            int initialDelayMs = 1000,
            int maxDelayMs = 60000,
            double backoffMultiplier = 2.0)
        {
            int currentDelayMs = initialDelayMs;
            int attempt = 0;
            int totalWaitMs = 1;

            // The limit grows by one per failed round: 6 checks in the first round, 7 in the
            // second, 8 in the third.
            int circuitBreakerThreshold = 6 + serviceRestartAttempt;

            while (attempt < circuitBreakerThreshold)
            {
                attempt++;

                try
                {
                    bool isReady = await service.IsReadyAsync(cancellationToken);
                    if (isReady)
                    {
                        logger.LogInformation("Service {ServiceType} is ready on attempt {Attempt} after {TotalSeconds}s",
                            service.GetType().Name, attempt, totalWaitMs / 1000);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Log but continue - service might not be ready yet
                    logger.LogDebug(ex, "Error checking service readiness on attempt {Attempt}", attempt);
                }

                // Calculate next delay with exponential backoff and cap
                int nextDelayMs = (int)Math.Min(currentDelayMs * backoffMultiplier, maxDelayMs);

                // With the defaults, the delays run 1, 2, 4, 8, 16, 32 s. A seventh delay would be
                // 64 s, capped to 60 s. Six failed checks add up to about 63 s on top of the
                // one-minute pre-wait.
                totalWaitMs += currentDelayMs;

                logger.LogDebug(
                    "Service {ServiceType} not ready yet. Waiting {DelaySeconds}s before retry (attempt {Attempt}, total wait: {TotalSeconds}s)",
                    service.GetType().Name,
                    currentDelayMs / 1000.0,
                    attempt,
                    totalWaitMs / 1000.0);

                try
                {
                    // A delay also follows the last failed check before the circuit breaker
                    // returns.
                    await Task.Delay(currentDelayMs, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    logger.LogWarning("Service readiness check cancelled for {ServiceType}",
                        service.GetType().Name);
                    // Rethrown, so a stop during startup is not taken for a failed round that
                    // restarts the service.
                    throw;
                }

                currentDelayMs = nextDelayMs;
            }

            logger.LogError(
                "Service {ServiceType} failed to become ready after {Attempts} attempts and {TotalSeconds}s total wait. Circuit breaker triggered.",
                service.GetType().Name,
                attempt,
                totalWaitMs / 1000);

            return false;
        }

        /// <summary>
        /// Stops the background service and gracefully stops all Jalrono services.
        /// </summary>
        /// <param name="stoppingToken">Token to signal service stop requests.</param>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            logger.LogInformation("Service is stopping.");

            // The keep-alive loop is cancelled and awaited first, so it cannot restart a service
            // that has just been stopped.
            await base.StopAsync(stoppingToken);

            try
            {
                foreach (var service in services)
                {
                    service.Stop();
                }

                logger.LogInformation("Service has been stopped.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error stopping the service: " + e.Message + ".");
            }
        }
        
        /// <summary>
        /// Main execution loop that periodically checks and restarts services if needed.
        /// </summary>
        /// <param name="stoppingToken">Token to signal service stop requests.</param>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                 try
                 {
                      // The delay comes first, so the first keep-alive check happens a minute
                      // after startup has finished.
                      await Task.Delay(60000, stoppingToken);

                      foreach (var service in services)
                      {
                          service.RestartIfNeeded();
                      }

                      // Runs after the restarts. It swallows its own failures, so it cannot skip a
                      // restart cycle.
                      CheckIpHelper();
                 }
                 catch (TaskCanceledException) when (stoppingToken.IsCancellationRequested)
                 {
                     // Service stop requested, exit gracefully
                     break;
                 }
                 catch (Exception e)
                 {
                     try
                     {
                         logger.LogError(e, "An error has occurred: " + e.Message + ".");
                     }
                     catch
                     {
                         // Logger might be disposed, ignore
                     }
                 }
            }
        }

        /// <summary>
        /// Detects stops/starts of the Windows IP Helper service (<c>iphlpsvc</c>), which WSL2's
        /// localhostForwarding relies on. A stop breaks Windows-&gt;WSL port forwarding, which can
        /// leave the license server unreachable with no error on this side. Runs on each poll cycle;
        /// logs only when the observed state changes. A query failure is non-fatal.
        /// </summary>
        private void CheckIpHelper()
        {
            try
            {
                bool running = IsIpHelperRunning();

                // The field starts as null, so the first check always logs. After that, only a
                // change of state is logged.
                if (_ipHelperRunning != running)
                {
                    if (running)
                    {
                        logger.LogInformation("IP Helper service ({ServiceName}) is running.", IpHelperServiceName);
                    }
                    else
                    {
                        logger.LogWarning(
                            "IP Helper service ({ServiceName}) is not running. Windows-to-WSL port forwarding may be down and the license server may be unreachable. Ask your system administrator to start the IP Helper service.",
                            IpHelperServiceName);
                    }

                    // Stored only on change, so a stopped service is warned about once, not once a
                    // minute.
                    _ipHelperRunning = running;
                }
            }
            catch (Exception ex)
            {
                // Best-effort monitoring; never break the keep-alive loop over it.
                try
                {
                    logger.LogDebug(ex, "Could not query IP Helper service status.");
                }
                catch
                {
                    // Logger might be disposed, ignore
                }
            }
        }

        /// <summary>
        /// Queries the running state of the IP Helper service via <c>sc query</c>.
        /// Defaults to "running" if the query process cannot be started, to avoid false alarms.
        /// </summary>
        private static bool IsIpHelperRunning()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "sc",
                Arguments = $"query {IpHelperServiceName}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using Process? process = Process.Start(startInfo);

            if (process == null)
            {
                // Treat as running: do not warn if we cannot check.
                return true;
            }

            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full pipe while this side waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Any output containing RUNNING counts as running. Output from a failed query without
            // that word counts as stopped.
            return output.Contains("RUNNING");
        }
    }
}
