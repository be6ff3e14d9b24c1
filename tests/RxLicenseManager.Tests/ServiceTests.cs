using System.Diagnostics;

namespace RxLicenseManager.Tests
{
	/// <summary>
	/// Starts the service from this folder as its own process, with the stand-ins of stubs/ first on
	/// PATH, and reads the log file that it writes beside the executable.
	/// </summary>
	[Collection("Stack")] // The tests of this collection share the stand-in stack's ports, so they run one at a time.
	public class ServiceTests
	{
		private static string ReadLog()
		{
			var file = Directory.GetFiles(AppContext.BaseDirectory, "RxLicenseManager-*.log").SingleOrDefault();
			if (file == null) return "";
			using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			return reader.ReadToEnd();
		}

		private static async Task<bool> Logs(string text, int seconds)
		{
			for (var stopAt = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < stopAt; await Task.Delay(1000))
			{
				if (ReadLog().Contains(text)) return true;
			}
			return false;
		}

		[Fact]
		public async Task StartsInOrderKeepsAliveAndStopsOnSigterm()
		{
			foreach (var old in Directory.GetFiles(AppContext.BaseDirectory, "RxLicenseManager-*.log")) File.Delete(old);
			var service = Process.Start(new ProcessStartInfo("dotnet", "RxLicenseManager.dll")
			{
				WorkingDirectory = AppContext.BaseDirectory,
				RedirectStandardOutput = true,
			})!;
			service.BeginOutputReadLine();
			try
			{
				Assert.True(await Logs("IP Helper service (iphlpsvc) is", 240), ReadLog());
				var log = ReadLog();
				int ready = log.IndexOf("Service RxWsl is ready.");
				Assert.InRange(ready, 0, log.IndexOf("Starting service: RxWebApp"));

				Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
				Assert.True(service.WaitForExit(60000));
				Assert.Contains("Service has been stopped.", ReadLog());
				Assert.All(Ports.Wsl(), port => Assert.False(Ports.Listening(port)));
			}
			finally
			{
				if (!service.HasExited) service.Kill(true);
			}
		}
	}
}
