using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RxLicenseManager.LicenseManagerService.Utils;
using TimeZoneConverter;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RxLicenseManager.LicenseManagerService
{
    /// <summary>
    /// Service to manage and monitor the Ranorex SubscriptionLicenceManager Java application.
    /// </summary>
    internal class RxWebApp : IRxService
    {
        private readonly RxPortsMonitor rxPortsMonitor;
        private readonly ILogger<RxWebApp> logger;
        private Process? javaAppProcess;

        private readonly string wslPassword;
        private const string WslDistroName = "RanorexSubscriptionLicenseManager";
        private int[] servicePorts = [];

        /// <summary>
        /// Priority for service startup order. Lower values indicate higher priority.
        /// </summary>
        public int Priority => 2;

        /// <summary>
        /// Constructor for RxWebApp service.
        /// </summary>
        /// <param name="rxPortsMonitor">Utility to monitor application ports.</param>
        /// <param name="logger">Logger for logging information, warnings, and errors.</param>
        public RxWebApp(RxPortsMonitor rxPortsMonitor, ILogger<RxWebApp> logger)
        {
            this.rxPortsMonitor = rxPortsMonitor;
            this.logger = logger;
            // The password is fetched once at construction and reused for every read-env call.
            wslPassword = FetchPasswordHelper.GetWslPassword(logger);
        }


        /// <summary>
        /// Starts the Java application process.
        /// </summary>
        public void Start()
        {
            logger.LogInformation("Starting the Java application.");
            
            var systemTimeZone = TimeZoneInfo.Local;

            // On Windows the zone id is mapped to an IANA name, because the JVM's user.timezone
            // property takes IANA ids.
            var ianaId = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? TZConvert.WindowsToIana(systemTimeZone.Id)
                : systemTimeZone.Id; // on WSL it already returns an IANA-style TimeZone ID.

            string javaAppLocation = GetJavaApplicationLocation();
            // A null or blank location throws out of Start. In StartAsync, that ends startup of
            // the remaining services.
            if (string.IsNullOrWhiteSpace(javaAppLocation))
            {
                string errorMessage = "Failed to retrieve the Java app location.";
                logger.LogError(errorMessage);
                throw new Exception(errorMessage);
            }

            // Ports
            string? lmPort = null;
            string? postgresPort = null;
            string? nginxPort = null;

            // ---- Read port-config.json and publish LM_PORT to monitor and nginx_port UI ----
            try
            {
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "port-config.json");

                if (!File.Exists(cfgPath))
                {
                    logger.LogWarning("port-config.json not found at: {ConfigPath}", cfgPath);
                }
                else
                {
                    var json = File.ReadAllText(cfgPath);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // Each key is parsed on its own. A missing or invalid one leaves that port
                    // null, so its -D flag is left out while the others are still passed.
                    lmPort       = ReadPortFromConfig(root, "LM_PORT",       out _);
                    postgresPort = ReadPortFromConfig(root, "POSTGRES_PORT",  out _);
                    nginxPort    = ReadPortFromConfig(root, "NGINX_PORT",     out _);

                    if (int.TryParse(lmPort, out int lmPortValue))
                    {
                        // Only LM_PORT is used for readiness and restart checks. POSTGRES_PORT and
                        // NGINX_PORT are only passed to the JVM.
                        servicePorts = new[] { lmPortValue };
                    }
                    else
                    {
                        logger.LogWarning("Could not set service port monitoring value due to invalid or missing LM_PORT.");
                    }

                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to read or parse port-config.json.");
            }

            // ---- Read PG env from WSL via secure_wsl_entry + wsl.exe -e (no tty) ----
            Dictionary<string, string>? envMap = null;
            try
            {
                // A failure here does not stop the launch. The JVM then starts without the
                // POSTGRES_USER and POSTGRES_PASSWORD properties.
                envMap = ReadWslEnvVars();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read WSL env via secure wrapper. PG_* vars will be skipped.");
            }

            string? pgUser = null;
            string? pgPass = null;
            if (envMap != null)
            {
                envMap.TryGetValue("POSTGRES_USER", out pgUser);
                envMap.TryGetValue("POSTGRES_PASSWORD", out pgPass);
            }

            // === Build -D flags dynamically ===
            var dFlags = new List<string>();
            
            // systemProps: k=v from port-config + env. Skip missing/empty.
            var systemProps = new Dictionary<string, string?>
            {
                ["UI_PORT"]           = lmPort,
                ["POSTGRES_PORT"]     = postgresPort,
                ["NGINX_PORT"]        = nginxPort,
                ["user.timezone"]     = ianaId,
                ["POSTGRES_USER"]     = pgUser,
                ["POSTGRES_PASSWORD"] = pgPass,
            };

            foreach (var kvp in systemProps)
            {
                // Each flag is one argument, so a value holding spaces or quotes stays whole. For
                // example, UI_PORT 8080 gives -DUI_PORT=8080 before -jar.
                if (string.IsNullOrWhiteSpace(kvp.Value)) continue; // skip null/empty/whitespace
                dFlags.Add($"-D{kvp.Key}={kvp.Value}");
            }

            string javaExePath = Path.Combine(AppContext.BaseDirectory, "openjdk-17", "bin", "java.exe");

            // Final arguments: put -D flags before -jar so the JVM reads them as system properties
            List<string> arguments = [.. dFlags, "-jar", javaAppLocation];

            var startInfo = new ProcessStartInfo(javaExePath, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Verb = "runas",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                // Output redirection requires UseShellExecute to be false.
                javaAppProcess?.Dispose();
                javaAppProcess = Process.Start(startInfo);
                if (javaAppProcess == null)
                {
                    throw new Exception("Failed to start the Java application.");
                }

                // Set up event handlers for reading output
                javaAppProcess.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            logger.LogDebug("Java app output: " + e.Data + ".");
                        }
                    };

                javaAppProcess.ErrorDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            logger.LogDebug("Java app error: " + e.Data + ".");
                        }
                    };

                // Begin asynchronous read of output
                javaAppProcess.BeginOutputReadLine();
                javaAppProcess.BeginErrorReadLine();

                logger.LogInformation("Started the Java application.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error starting the Java application: " + e.Message + ".");
            }
        }

        /// <summary>
        /// Stops the Java application process.
        /// </summary>
        public void Stop()
        {
            logger.LogInformation("Stopping the Java application.");
            try
            {
                if (!javaAppProcess!.HasExited)
                {
                    // Kill(true) ends the whole process tree, not just java.exe.
                    javaAppProcess.Kill(true);
                    logger.LogInformation("Java application has been stopped.");
                }
                else
                {
                    logger.LogInformation("Java application has already exited.");
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error killing the Java application: " + e.Message + ".");
            }
        }

        /// <summary>
        /// Checks if the Java application is ready by verifying its ports are open.
        /// </summary>
        /// <param name="cancellationToken">Token for canceling the operation.</param>
        /// <returns>True if the application is ready; otherwise, false.</returns>
        public async Task<bool> IsReadyAsync(CancellationToken cancellationToken = default)
        {
            var periodicReadyCheck = rxPortsMonitor.CheckPorts(servicePorts);

            if (periodicReadyCheck)
            {
                logger.LogDebug("The Java application is up and listening on port(s): {Ports}", string.Join(", ", servicePorts));
            }
            else
            {
                logger.LogDebug("The Java application is not ready yet. Port(s) not listening: {Ports}", string.Join(", ", servicePorts));
            }
            
            return periodicReadyCheck;
        }

        /// <summary>
        /// Restarts the Java application if its ports are not listening.
        /// </summary>
        public void RestartIfNeeded()
        {
            logger.LogDebug("Checking if Java application is running.");
            
            // Readiness here means the LM_PORT accepts a TCP connection. A running process that
            // does not listen is still stopped and started again.
            if (!rxPortsMonitor.CheckPorts(servicePorts))
            {
                logger.LogWarning("The Java application is not running or the service port is not listening. Restarting.");
                
                Stop();
                Start();
                logger.LogDebug("Restarted the Java application.");
            }
            else
            {
                logger.LogDebug("The Java application is up and listening.");
            }
        }

        /// <summary>
        /// Retrieves the location of the Java application from the registry.
        /// </summary>
        /// <returns>The file path to the Java application.</returns>
        private string GetJavaApplicationLocation()
        {
            try
            {
                // The 32-bit registry view is checked first. A key found there returns its value,
                // even a null one, without checking the 64-bit view.
                var registryKey32 =  RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                var subKey32 = registryKey32.OpenSubKey(@"SOFTWARE\WOW6432Node\Ranorex\SubscriptionLicenseManager\");
                if (subKey32 != null)
                {
                    var subscriptionLicenceManagerWebAppLocation = subKey32.GetValue("ServerWebAppPath")?.ToString();
                    subKey32.Close();
                    return subscriptionLicenceManagerWebAppLocation;
                }

                var registryKey64 =  RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                var subKey64 = registryKey64.OpenSubKey(@"SOFTWARE\Ranorex\SubscriptionLicenseManager\");
                if (subKey64 != null)
                {
                    var subscriptionLicenceManagerWebAppLocation = subKey64.GetValue("ServerWebAppPath")?.ToString();
                    subKey64.Close();
                    return subscriptionLicenceManagerWebAppLocation;
                }
                logger.LogWarning("Registry path is empty");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error reading registry path: " + e.Message + ".");
            }

            // Every failure path returns null. Start treats null the same as a blank path.
            return null;

        }

        /// <summary>
        /// Reads a port value from port-config.json (handles int or string).
        /// </summary>
        private string? ReadPortFromConfig(JsonElement root, string key, out bool found)
        {
            found = false;
            if (root.TryGetProperty(key, out var el))
            {
                // Accept both Number and String-with-digits
                if ((el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v))
                    || (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out v)))
                {
                    logger.LogInformation("Loaded {Key} from port-config.json: {Port}", key, v);
                    found = true;
                    return v.ToString();
                }
                logger.LogWarning("{Key} in port-config.json is not a valid integer.", key);
            }
            else
            {
                logger.LogWarning("{Key} not found in port-config.json.", key);
            }
            return null;
        }

        /// <summary>
        /// Reads simple KEY=VALUE lines from the environment within WSL
        /// using the secure entry and wsl.exe -e (no tty, no auth prompt).
        /// </summary>
        private Dictionary<string, string> ReadWslEnvVars()
        {
            // Execute: wsl.exe -d <distro> -u wsladmin -e /usr/local/bin/secure_wsl_entry WSL_PASSWORD=<password> read-env
            var psi = new ProcessStartInfo
            {
                FileName = "wsl",
                Arguments = $"-d {WslDistroName} -u wsladmin -e /usr/local/bin/secure_wsl_entry WSL_PASSWORD={wslPassword} read-env",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // The distro name and password are placed unquoted into the argument string.
            using var p = Process.Start(psi);
            if (p is null) throw new Exception("Failed to start WSL read-env.");

            // Standard output is read fully, then standard error, then the process is awaited, so
            // exit is only checked once both streams have closed.
            string output = p.StandardOutput.ReadToEnd();
            string err    = p.StandardError.ReadToEnd();
            p.WaitForExit();

            // A non-zero exit throws with the stderr text. Start catches this and goes on without
            // the PG values.
            if (p.ExitCode != 0)
            {
                throw new Exception($"read-env failed (exit {p.ExitCode}). Stderr: {err}");
            }

            // Be tolerant: ignore comments/empty lines, trim quotes, accept both KEY=VALUE and export KEY=VALUE
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys must start with a letter or underscore. The value is taken lazily with
            // surrounding whitespace dropped. For example, "A = 'x y'" gives key A and value 'x
            // y', and the quotes are removed below.
            var re = new Regex(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(.+?)\s*$");

            // Splits on both CRLF and LF, so output with either line ending parses the same way.
            foreach (var line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                if (trimmed.StartsWith("#")) continue;

                // handle optional 'export ' prefix
                if (trimmed.StartsWith("export ")) trimmed = trimmed.Substring(7).Trim();

                // Lines that do not match KEY=VALUE, including ones with an empty value, are
                // skipped silently.
                var m = re.Match(trimmed);
                if (!m.Success) continue;

                var key = m.Groups[1].Value;
                var val = m.Groups[2].Value;

                // Strip surrounding single/double quotes if present
                if ((val.StartsWith('"') && val.EndsWith('"')) || (val.StartsWith('\'') && val.EndsWith('\'')))
                    val = val.Substring(1, val.Length - 2);

                // Keys are case-insensitive. When a key repeats, the later line wins.
                map[key] = val;
            }

            return map;
        }
    }
}
