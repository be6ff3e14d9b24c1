/*
 * Runs a WSL distribution that hosts Docker containers. It starts that distribution by launching
 * an embedded PowerShell startup script, then judges health with docker commands run inside the
 * distribution and with probes of four ports read from port-config.json. The constructor fetches
 * the distribution password and loads the ports, and it throws if the config is missing or
 * incomplete. RestartIfNeeded and IsReadyAsync check, in order, the Docker daemon, then that
 * exactly two containers are created or running, then the ports. RestartIfNeeded kills and
 * relaunches the script when any check fails. The script's PID is kept in a temp file so Stop and
 * recovery can kill it, and IsReadyAsync also waits until the script prints its stabilization
 * marker.
 */
using Microsoft.Extensions.Logging;
using RxLicenseManager.LicenseManagerService.Utils;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RxLicenseManager.LicenseManagerService
{
	internal class RxWsl : IRxService
	{
		/// <summary>
		/// Lower values start first, so this service starts ahead of any service with a higher
		/// number.
		/// </summary>
		public int Priority => 1;
		private enum ContainerStatus
		{
			Unknown,
			Paused,
			Restarting,
			Removing,
			Running,
			Dead,
			Created,
			Exited
		}
		/// <summary>
		/// LoadPortsFromConfigFile either sets all entries or rethrows, so this stays empty only
		/// when construction fails.
		/// </summary>
		private int[] servicePorts = [];	// 4 values will be populated from config file
		private readonly RxPortsMonitor rxPortsMonitor;
		private readonly ILogger<RxWsl> logger;
		private readonly string wslPassword;
		/// <summary>
		/// Written by the script's output handler on a background thread and read by IsReadyAsync,
		/// which reports not ready until the marker line appears.
		/// </summary>
		private bool _isScriptStabilized = false;
		private const int ExpectedContainersCount = 2;
		private readonly string stopWslDistroCmd = "wsl --shutdown";
		/// <summary>
		/// Readiness needs exactly ExpectedContainersCount status lines, and every one of them must
		/// be one of these two states.
		/// </summary>
		private readonly ContainerStatus[] startingOrRunningStatuses = [ContainerStatus.Created, ContainerStatus.Running];
		private const string WslDistroName = "RanorexSubscriptionLicenseManager";
		private const string PsResourceName = "RxLicenseManager.run-wsl-docker-startup.ps1";
		/// <summary>
		/// Held only so the previous Process object can be disposed before a relaunch; killing the
		/// script goes through the PID file instead.
		/// </summary>
		private Process? scriptProcess;
		/// <summary>
		/// Lets StopStartupScript find the script process by id through the file rather than
		/// through the scriptProcess field.
		/// </summary>
		private readonly string scriptPidFile = Path.Combine(Path.GetTempPath(), "rxwsl_script.pid");

		/// <summary>
		/// Rebuilt on each access and wrapped by SecureWsl, so the compose command runs inside the
		/// distribution.
		/// </summary>
		private string getDockerStatusCmd
		{
			get
			{
				// {{.State}} is the Go template Docker expects; the command prints one state per
				// container line.
				return SecureWsl("docker compose --env-file /opt/license-manager/.env --project-directory /opt/license-manager -f /opt/license-manager/docker-compose.yml ps --format \"{{.State}}\"");
			}
		}

		private string getDockerDaemonInfoCmd
		{
			get
			{
				return SecureWsl("docker info");
			}
		}

		public RxWsl(RxPortsMonitor rxPortsMonitor, ILogger<RxWsl> logger)
		{
			this.rxPortsMonitor = rxPortsMonitor;
			this.logger = logger;

			wslPassword = FetchPasswordHelper.GetWslPassword(this.logger);
			LoadPortsFromConfigFile();
		}

		/// <summary>
		/// Each docker command runs in the distribution as wsladmin through the entry wrapper,
		/// which gets the password as an argument; that is why ExecuteWslCommand passes commands
		/// and outputs through SanitizeCmd and RedactOutputs before logging.
		/// </summary>
		private string SecureWsl(string innerLinuxCommand)
			=> $"wsl -d {WslDistroName} -u wsladmin -e " +
			   $"/usr/local/bin/secure_wsl_entry WSL_PASSWORD={wslPassword} {innerLinuxCommand}";

		#region Public methods

		public void Start()
		{
			logger.LogInformation("Starting Wsl Docker from script");
			RunStartupScript();
		}

		public void Stop()
		{
			logger.LogInformation("Stopping the WSL distribution.");
			// Failures of either step are only logged, so Stop does not throw to its caller.
			try
			{
				ExecuteWslCommand(stopWslDistroCmd);
				StopStartupScript();
				logger.LogInformation("Stopped the WSL distribution.");
			}
			catch (Exception e)
			{
				logger.LogError(e, "Could not stop the WSL distribution. Error: " + e.Message + ".");
			}
		}

		public void RestartIfNeeded()
		{
			logger.LogDebug("Checking if the WSL distribution is up and listening on all ports.");
			// Worst case, the daemon check waits 5 × 2000 ms and the status check 3 × 2000 ms, on
			// top of the time the commands themselves take.
			bool isWslOk = IsWslStartingOrRunning(3, 2000);
			// Ports are probed only after the container check passes, which spares up to 5 × 2000
			// ms of waiting when WSL is already known to be down.
			bool arePortsUp = isWslOk && CheckPorts(5, 2000);

			if (isWslOk && arePortsUp)
			{
				logger.LogDebug("WSL and services are up and ready.");
				return;
			}

			logger.LogWarning("WSL or ports not healthy. Attempting recovery using PowerShell script.");
			// The old script is killed through its PID file before the relaunch, so two startup
			// scripts do not run side by side.
			StopStartupScript();
			RunStartupScript(); // PowerShell script is self-healing and idempotent
		}

		public async Task<bool> IsReadyAsync(CancellationToken cancellationToken = default)
		{
			try
			{
				logger.LogDebug("Checking if WSL service is ready...");

				if (_isScriptStabilized)
				{
					logger.LogDebug("Script is stabilized, checking WSL status and ports.");
					// If WSL is starting or running and ports are up, consider it ready
				}
				else
				{
					logger.LogDebug("Script is not yet stabilized.");
				}

				// Short-circuits before the marker, so no WSL command runs and the result is false
				// at once; two retries keep a readiness poll shorter than RestartIfNeeded.
				bool isWslOk = _isScriptStabilized && IsWslStartingOrRunning(2, 2000);
				bool arePortsUp = isWslOk && CheckPorts(maxAttempts: 2, delayMs: 2000);
				if (isWslOk && arePortsUp)
				{
					logger.LogDebug("WSL service is ready.");
					return true;
				}

				logger.LogDebug("WSL service is not yet ready.");
				return false;
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Error checking WSL service readiness");
				return false;
			}
		}
		#endregion Public methods

		#region Private helpers

		private void RunStartupScript()
		{
			// PowerShell single-quote escaping: ' -> ''
			static string PsQuote(string s) => "'" + s.Replace("'", "''") + "'";

			// PsQuote keeps injected values literal, e.g. C:\it's becomes 'C:\it''s'.
			try
			{
				var asm = Assembly.GetExecutingAssembly();
				using var stream = asm.GetManifestResourceStream(PsResourceName);
				// A missing resource is only logged; no process starts and callers are not told.
				if (stream == null)
				{
					logger.LogError("Embedded PS script not found");
					return;
				}

				// Insert our prolog right after the script's param block, or append it if there is none.
				using var sr = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
				var original = sr.ReadToEnd();
				// Trailing separators are trimmed, e.g. C:\app\ becomes C:\app, before the path is
				// quoted into the prolog as the working directory and script root.
				var baseDirectory = AppContext.BaseDirectory.TrimEnd('\\', '/');
				const string prolog = "\r\n# injected by service\r\nSet-StrictMode -Version Latest\r\n$ErrorActionPreference = 'Stop'\r\nSet-Location -LiteralPath {0};\r\n$script:PSScriptRoot = {0};\r\n$PSScriptRoot       = {0};\r\n$ScriptRoot = {0};\r\n\r\n# Provide param values explicitly:\r\n$script:Distro     = {1}\r\n$script:PGUserName = 'postgres'\r\n\r\nWrite-Output '[PS] prolog attached'\r\n";
				// {0} receives the quoted base directory and {1} the quoted distribution name.
				var injected = string.Format(prolog, PsQuote(baseDirectory), PsQuote(WslDistroName));

				// Without Multiline, ^ matches only the start of the text, so the match begins at
				// index 0 and m.Length is the end of the param block; PowerShell requires param to
				// come first, so the prolog goes after it.
				var m = Regex.Match(original, @"^\s*param\s*\([^\)]*\)\s*", RegexOptions.Singleline);
				var content = m.Success
					? original.Insert(m.Length, injected)
					: original + injected;

				// With -Command -, PowerShell reads the script from standard input and runs it
				// once that stream closes.
				var psi = new ProcessStartInfo
				{
					FileName = "powershell.exe",
					// IMPORTANT: run from STDIN, do NOT use -File
					Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -",
					WorkingDirectory = AppContext.BaseDirectory,
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					RedirectStandardInput = true,
					StandardOutputEncoding = Encoding.UTF8,
					StandardErrorEncoding = Encoding.UTF8
				};

				// Disposing only releases the old Process object; it does not stop the earlier
				// script.
				scriptProcess?.Dispose();
				// EnableRaisingEvents is required for the Exited handler to fire.
				scriptProcess = new Process { StartInfo = psi, EnableRaisingEvents = true };

				// Handle logs as they arrive
				scriptProcess.OutputDataReceived += (s, e) =>
				{
					if (!string.IsNullOrEmpty(e.Data))
					{
						logger.LogDebug("[Script] {Line}", e.Data);
						if (e.Data.Contains("Attaching docker logs to keep WSL alive..."))
						{
							_isScriptStabilized = true;
						}
					}
				};

				scriptProcess.ErrorDataReceived += (s, e) =>
				{
					if (!string.IsNullOrEmpty(e.Data)) logger.LogWarning("[Script ERR] {Line}", e.Data);
				};

				scriptProcess.Exited += (s, e) =>
				{
					// ExitCode is read only when HasExited is true; otherwise a null code is
					// logged.
					try { logger.LogDebug("Embedded PowerShell script exited with code {Code}", (s as Process)?.HasExited == true ? (s as Process)!.ExitCode : (int?)null); }
					catch(Exception ex) { logger.LogDebug(ex, "Could not read the exit code of the embedded PowerShell script."); }
				};

				logger.LogDebug("Launching embedded PowerShell startup script (STDIN via -Command -, long-running)...");
				scriptProcess.Start();
				// Asynchronous reading starts before the script is written, so both output pipes
				// drain while standard input is filled.
				scriptProcess.BeginOutputReadLine();
				scriptProcess.BeginErrorReadLine();

				// Write the whole script to STDIN and close it
				using (var stdin = scriptProcess.StandardInput)
				{
					// Leaving this using block disposes StandardInput and closes the pipe, which
					// PowerShell takes as the end of the script; the process itself keeps running.
					stdin.NewLine = Environment.NewLine;
					stdin.Write(content);
					stdin.Flush();
				}

				// Written only after a successful start; if launching throws, no PID file is
				// created.
				File.WriteAllText(scriptPidFile, scriptProcess.Id.ToString());
				logger.LogDebug("PowerShell script launched with PID {Pid}", scriptProcess.Id);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to launch embedded PowerShell script.");
			}
		}

		private void StopStartupScript()
		{
			try
			{
				if (File.Exists(scriptPidFile))
				{
					var pidStr = File.ReadAllText(scriptPidFile);
					if (int.TryParse(pidStr, out var pid))
					{
						// Searching the process list yields null for a vanished PID, where
						// GetProcessById would throw.
						var proc = Process.GetProcesses().FirstOrDefault(p => p.Id == pid);
						if (proc != null && !proc.HasExited)
						{
							logger.LogInformation("Killing PowerShell script process (PID: {0})", pid);
							// Kill(true) ends the whole process tree, including children the
							// script started.
							proc.Kill(true);
							proc.WaitForExit();
						}
					}
					// Deleted whether or not the PID parsed or the process was found, so a stale
					// file does not linger.
					File.Delete(scriptPidFile);
				}
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Failed to terminate PowerShell script process.");
			}
		}

		// Checks if Docker daemon is ready inside WSL
		private bool IsDockerDaemonRunning(int retries = 5, int delayMs = 2000)
		{
			for (var i = 0; i < retries; i++)
			{
				// The output includes stderr, and the daemon counts as ready whenever neither
				// error phrase appears in it.
				var output = ExecuteWslCommand(getDockerDaemonInfoCmd);
				// docker info returns an error if daemon is not ready
				if (!output.Contains("Cannot connect") && !output.Contains("Is the docker daemon running?"))
				{
					return true;
				}
				Thread.Sleep(delayMs);
			}
			return false;
		}

		// Checks Docker containers state and ports in WSL
		private bool IsWslStartingOrRunning(int retries = 3, int delayMs = 2000)
		{
			// 1. First wait for Docker daemon to be ready
			if (!IsDockerDaemonRunning())
				return false;

			// 2. Now check Docker container statuses
			for (var i = 1; i <= retries; i++)
			{
				// Any stderr text is part of this output and parses as an extra Unknown entry.
				var output = ExecuteWslCommand(getDockerStatusCmd);
				var statuses = ParseStatuses(output);

				// E.g. "running\ncreated" gives two accepted states and is ready,
				// "running\nexited" fails because of Exited, and a lone "running" fails because
				// the count is 1.
				var isReady = statuses.Count == ExpectedContainersCount
							  && statuses.All(s => startingOrRunningStatuses.Contains(s));

				if (isReady)
				{
					logger.LogDebug("Returning true from IsWslStartingOrRunning");
					return true;
				}

				Thread.Sleep(delayMs);
			}
			logger.LogDebug("Returning false from IsWslStartingOrRunning");
			return false;
		}

		private static List<ContainerStatus> ParseStatuses(string output)
		{
			// Empty output gives an empty list, whose count of 0 never matches the expected two.
			if (string.IsNullOrWhiteSpace(output))
				return [];

			// Each line has surrounding single or double quotes trimmed, e.g. 'created' maps to
			// Created; any unrecognized line maps to Unknown.
			return [.. output.Split(['\n'], StringSplitOptions.RemoveEmptyEntries)
					  .Select(s => s.Trim('\'', '"'))
					  .Select(statusString => statusString switch
					  {
						  "paused" => ContainerStatus.Paused,
						  "restarting" => ContainerStatus.Restarting,
						  "removing" => ContainerStatus.Removing,
						  "running" => ContainerStatus.Running,
						  "dead" => ContainerStatus.Dead,
						  "created" => ContainerStatus.Created,
						  "exited" => ContainerStatus.Exited,
						  _ => ContainerStatus.Unknown
					  })];
		}

		/// <summary>
		/// Attempts are spaced delayMs apart, including after the last failure, so 5 attempts at
		/// 2000 ms wait up to 10 s.
		/// </summary>
		private bool CheckPorts(int maxAttempts = 5, int delayMs = 2000, bool delayAfterSuccess = false)
		{
			logger.LogDebug("Checking ports now for WSL");
			for (var attempt = 0; attempt < maxAttempts; attempt++)
			{
				if (rxPortsMonitor.CheckPorts(servicePorts))
				{
					if (delayAfterSuccess)
					{
						Thread.Sleep(3000);
					}
					return true;
				}

				logger.LogDebug($"WSL services ports are not listening. Attempt {attempt + 1}/{maxAttempts}.");
				Thread.Sleep(delayMs);
			}

			logger.LogWarning("WSL ports did not become ready after all attempts.");
			return false;
		}

		private string ExecuteWslCommand(string wslCmd)
		{
			using var proc = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					FileName = "cmd.exe",
					Arguments = "/C " + wslCmd,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = false
				}
			};

			proc.Start();
			// NUL characters are removed so that the phrase matching and the status parsing work
			// on plain text.
			var output = proc.StandardOutput.ReadToEnd().Replace("\0", "").Trim();
			var error = proc.StandardError.ReadToEnd().Replace("\0", "").Trim();
			proc.WaitForExit();
			logger.LogDebug("Command: " + SanitizeCmd(wslCmd) + "\nOutput:\n" + RedactOutputs(output));
			if (!string.IsNullOrEmpty(error)) logger.LogDebug("Error Output:\n" + RedactOutputs(error));

			// Always return combined output and error for diagnostics
			return output + (string.IsNullOrEmpty(error) ? "" : "\n" + error);
		}

		private void LoadPortsFromConfigFile()
		{
			var configPath = Path.Combine(AppContext.BaseDirectory, "port-config.json");

			if (!File.Exists(configPath))
			{
				// Thrown outside the try, so it skips the error log below and propagates straight
				// out of the constructor.
				throw new FileNotFoundException("port-config.json not found at: " + configPath);
			}

			try
			{
				var json = File.ReadAllText(configPath);
				using var doc = JsonDocument.Parse(json);
				var root = doc.RootElement;

				string[] requiredKeys = ["POSTGRES_PORT", "REDIS_PORT", "KEYGEN_PORT", "NGINX_PORT"];
				var ports = new List<int>();

				foreach (var key in requiredKeys)
				{
					if (!root.TryGetProperty(key, out var portElement))
					{
						throw new InvalidOperationException($"Missing required port key '{key}' in port-config.json.");
					}

					// GetInt32 throws for a value that is not a 32-bit integer; the catch below
					// logs that error and rethrows it, which fails construction.
					ports.Add(portElement.GetInt32());
					logger.LogInformation("Loaded {Key} = {Port} from port-config.json", key, portElement.GetInt32());

				}

				servicePorts = [.. ports];
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to load ports from port-config.json");
				throw; // rethrow to allow service startup to fail with clear error
			}
		}

		/// <summary>
		/// The empty check is needed because string.Replace throws on an empty old value, and
		/// GetWslPassword returns an empty string when it fails.
		/// </summary>
		private string SanitizeCmd(string cmd) =>
			string.IsNullOrEmpty(wslPassword) ? cmd : cmd.Replace(wslPassword, "####");

		private string RedactOutputs(string text)
		{
			if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(wslPassword))
			{
				return text.Replace(wslPassword, "####");
			}
			return text;
		}
		#endregion Private helpers
	}
}
