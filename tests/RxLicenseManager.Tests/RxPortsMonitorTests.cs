/*
 * Checks that RxPortsMonitor.CheckPorts is true only when every given port accepts connections,
 * using one live loopback listener and one freed port.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using RxLicenseManager.LicenseManagerService;

namespace RxLicenseManager.Tests
{
	public class RxPortsMonitorTests
	{
		[Fact]
		public void CheckPorts_IsTrueOnlyWhenEveryPortListens()
		{
			var monitor = new RxPortsMonitor(NullLogger<RxPortsMonitor>.Instance);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int open = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Port 0 lets the system pick a free port; stopping this listener at once leaves that
			// port with nothing listening.
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();

			try
			{
				Assert.True(monitor.CheckPorts([open]));
				Assert.False(monitor.CheckPorts([closedPort]));
				Assert.False(monitor.CheckPorts([open, closedPort]));
				// An empty list is expected to pass, since no port in it can fail.
				Assert.True(monitor.CheckPorts([]));
			}
			finally
			{
				listener.Stop();
			}
		}
	}
}
