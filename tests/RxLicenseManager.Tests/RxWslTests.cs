using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using RxLicenseManager.LicenseManagerService;

namespace RxLicenseManager.Tests
{
	/// <summary>Runs against the stand-ins of stubs/, which the test command puts first on PATH.</summary>
	[Collection("Stack")] // The tests of this collection share the stand-in stack's ports, so they run one at a time.
	public class RxWslTests
	{
		private static async Task<bool> BecomesReady(RxWsl wsl)
		{
			for (var stopAt = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < stopAt; await Task.Delay(1000))
			{
				if (await wsl.IsReadyAsync()) return true;
			}
			return false;
		}

		[Fact]
		public async Task StartRecoverAndStop()
		{
			var wsl = new RxWsl(new RxPortsMonitor(NullLogger<RxPortsMonitor>.Instance), NullLogger<RxWsl>.Instance);
			try
			{
				wsl.Start();
				Assert.True(await BecomesReady(wsl));
				Assert.All(Ports.Wsl(), port => Assert.True(Ports.Listening(port)));

				Process.Start("wsl", "--shutdown").WaitForExit();
				Assert.False(await wsl.IsReadyAsync());
				wsl.RestartIfNeeded();
				Assert.True(await BecomesReady(wsl));

				var script = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "rxwsl_script.pid"))));
				wsl.Stop();
				Assert.True(script.HasExited);
				Assert.All(Ports.Wsl(), port => Assert.False(Ports.Listening(port)));
			}
			finally
			{
				wsl.Stop();
			}
		}
	}
}
