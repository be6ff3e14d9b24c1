namespace RxLicenseManager.LicenseManagerService
{
	internal interface IRxService
	{
		/// <summary>
		/// Exposes an ordering priority for the hosting code; lower values start first.
		/// </summary>
		int Priority { get; }
		void Start();
		void Stop();
		void RestartIfNeeded();
		Task<bool> IsReadyAsync(CancellationToken cancellationToken = default);
	}
}
