using Microsoft.Extensions.Logging;
using System.Security.Principal;
using System.Text;
using System.Security.Cryptography;

namespace RxLicenseManager.LicenseManagerService.Utils
{
	public static class FetchPasswordHelper
	{
		private const string WslDistroName = "RanorexSubscriptionLicenseManager";

		/// <summary>
		/// Returns an empty string instead of throwing on any failure, including a missing file or
		/// decryption error.
		/// </summary>
		public static string GetWslPassword(ILogger logger)
		{
			try
			{
				// Log the effective identity first; the password file is looked up under this account's profile
				var effectiveIdentity = WindowsIdentity.GetCurrent()?.Name; // DOMAIN\User or SYSTEM
				logger?.LogInformation("[FetchPw] Effective identity: {Identity}", effectiveIdentity);

				if (string.IsNullOrWhiteSpace(effectiveIdentity) || !effectiveIdentity.Contains('\\'))
				{
					throw new InvalidOperationException("Null/empty or Invalid domain and username found - " + effectiveIdentity);
				}

				// DOMAIN\USERNAME or LOCALCOMPUTERNAME\USERNAME
				var slashIdx = effectiveIdentity.IndexOf('\\');
				if (slashIdx < 0 || slashIdx == effectiveIdentity.Length - 1)
				{
					throw new InvalidOperationException($"Invalid UserAccount '{effectiveIdentity}', expected 'DOMAIN\\USERNAME'.");
				}

				// The local application data folder of the account the service runs as, wherever
				// its profile is stored, including the system account's.
				string baseStorageFolder = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), WslDistroName);
				string rxFilePath = Path.Combine(baseStorageFolder, "RanorexSubscriptionLicenseManager-wsl.rx");

				if (!File.Exists(rxFilePath))
				{
					throw new FileNotFoundException("Encrypted password file not found: " + rxFilePath);
				}

				byte[] encryptedData = File.ReadAllBytes(rxFilePath);
				byte[] entropy = Encoding.UTF8.GetBytes("WslPasswordEntropy");

				// LocalMachine scope lets any account on this machine decrypt the file; the
				// entropy must match the value used when it was encrypted.
				byte[] decryptedData = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.LocalMachine);

				return Encoding.UTF8.GetString(decryptedData);
			}
			catch (Exception ex)
			{
				logger?.LogError(ex, "[FetchPasswordHelper] Failed to retrieve WSL password.");
				return string.Empty;
			}
		}
	}
}
