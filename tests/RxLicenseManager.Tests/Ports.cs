/*
 * Reads the four RxWsl ports from port-config.json beside the test binaries, and probes whether a
 * loopback port accepts TCP connections.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace RxLicenseManager.Tests
{
	internal static class Ports
	{
		/// <summary>The four ports that port-config.json gives RxWsl.</summary>
		public static int[] Wsl()
		{
			using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "port-config.json")));
			// GetProperty throws if a key is missing, so an incomplete config fails the test
			// instead of giving a default port.
			return [.. new[] { "POSTGRES_PORT", "REDIS_PORT", "KEYGEN_PORT", "NGINX_PORT" }.Select(key => doc.RootElement.GetProperty(key).GetInt32())];
		}

		public static bool Listening(int port)
		{
			try
			{
				using var client = new TcpClient("127.0.0.1", port);
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
