/*
 * Checks that stopping RxServiceWorker ends its keep-alive loop before it stops services, using a
 * fake service whose Stop blocks until RestartIfNeeded is called.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RxLicenseManager.LicenseManagerService;

namespace RxLicenseManager.Tests
{
	public class RxServiceWorkerTests
	{
		/// <summary>Ready at once; its Stop lasts until a keep-alive round reaches it, or 70 s.</summary>
		private class SlowStoppingService : IRxService
		{
			public readonly ManualResetEventSlim Restarted = new();
			public int Priority => 1;
			public void Start() { }
			public void Stop() => Restarted.Wait(TimeSpan.FromSeconds(70));
			public void RestartIfNeeded() => Restarted.Set();
			public Task<bool> IsReadyAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
		}

		[Fact]
		public async Task StopAsync_EndsTheKeepAliveLoopBeforeStoppingServices()
		{
			var service = new SlowStoppingService();
			var worker = new RxServiceWorker([service], NullLogger<RxServiceWorker>.Instance);
			await worker.StartAsync(CancellationToken.None);
			await worker.StopAsync(CancellationToken.None);
			// Restarted stays unset only if no keep-alive round called RestartIfNeeded while Stop
			// was waiting, so the loop had already ended when Stop ran.
			Assert.False(service.Restarted.IsSet);
		}
	}
}
