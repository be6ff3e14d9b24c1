/*
 * Checks whether local TCP ports accept connections, which the services use as a readiness and
 * liveness test.
 */
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RxLicenseManager.LicenseManagerService
{
    internal class RxPortsMonitor
    {
        private readonly ILogger<RxPortsMonitor> logger;
        public RxPortsMonitor(ILogger<RxPortsMonitor> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Stops at the first port that refuses, so later ports go unchecked, and an empty array
        /// returns true. For example, with ports 5432 and 8080 and 5432 down, it logs 5432 and
        /// returns false.
        /// </summary>
        public bool CheckPorts(int[] portsToCheck)
        {
            foreach (int port in portsToCheck)
            {
                if (!PingHost("localhost", port))
                {
                    logger.LogWarning($"Port {port} is down.");
                    return false;
                }
            }

            return true;
        }

        private bool PingHost(string hostUri, int portNumber)
        {
            // Any exception while connecting counts as down. A connection that succeeds is closed
            // right away by the using.
            try
            {
                using TcpClient client = new TcpClient(hostUri, portNumber);
                logger.LogDebug($"Pinged host port {portNumber} successfully.");
                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, $"Error pinging host port {portNumber}. Error: {ex.Message}.");
                return false;
            }
        }
    }
}
