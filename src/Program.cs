/*
 * Builds a generic host that runs as a Windows service and registers the worker that starts and
 * watches the IRxService implementations. It sends logs to the configured providers and to files
 * under the application's base directory, then blocks in Run until shutdown.
 */
using Karambolo.Extensions.Logging.File;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RxLicenseManager.LicenseManagerService;

internal class Program
{
    private static void Main(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService();
        builder.Services.AddHostedService<RxServiceWorker>();

        builder.Services.Configure<HostOptions>(options =>
        {
            options.ShutdownTimeout = TimeSpan.FromMinutes(2);
        });

        // Both implementations share the IRxService key, so the worker receives them as one
        // sequence and sorts them by Priority. Registration order does not set startup order.
        builder.Services.AddSingleton<IRxService, RxWsl>();
        builder.Services.AddSingleton<IRxService, RxWebApp>();
        builder.Services.AddSingleton<RxPortsMonitor>();

        builder.Logging.AddConfiguration(builder.Configuration.GetSection("Logging"));
        builder.Logging.AddFile(o => o.RootPath = AppContext.BaseDirectory);

        IHost host = builder.Build();

        ILoggerFactory loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
        // Resolved from the built host so the startup message goes through the same providers as
        // the rest, including the file log.
        ILogger startupLogger = loggerFactory.CreateLogger("Startup");
        startupLogger.LogInformation(
            "LicenseManager starting with DOTNET_ENVIRONMENT={Env}",
            builder.Environment.EnvironmentName);

        try
        {
            host.Run();
        }
        catch (OperationCanceledException ex)
        {
            startupLogger.LogWarning(ex,
                "Shutdown did not complete within the configured timeout; exiting.");
        }
    }
}
