namespace RxLicenseManager.LicenseManagerService
{
	// Extend IRxService to support both sync Start/Stop and async IsReadyAsync
	internal interface IRxService
	{
		/// <summary>
		/// Exposes an ordering priority for the hosting code; this class uses 1.
		/// </summary>
		int Priority { get; }
		void Start();
		void Stop();
		void RestartIfNeeded();
		Task<bool> IsReadyAsync(CancellationToken cancellationToken = default);
	}
}
