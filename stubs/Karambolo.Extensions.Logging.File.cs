// Stand-in for the Karambolo.Extensions.Logging.File package, which the NuGet registry here does
// not serve: only what Program.cs calls. It hands on to Serilog.Extensions.Logging.File, so every
// log line also lands in a daily log file under RootPath.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace Karambolo.Extensions.Logging.File
{
	public class FileLoggerOptions
	{
		public string RootPath { get; set; } = "";
	}

	public static class FileLoggerBuilderExtensions
	{
		public static ILoggingBuilder AddFile(this ILoggingBuilder builder, Action<FileLoggerOptions> configure)
		{
			var options = new FileLoggerOptions();
			configure(options);
			builder.AddFile(Path.Combine(options.RootPath, "RxLicenseManager-{Date}.log"), LogLevel.Trace,
				outputTemplate: "{Timestamp:o} [{Level:u3}] {SourceContext:l}: {Message:l}{NewLine}{Exception}");
			// AddFile lets every level through to its provider; without that rule the Logging
			// configuration picks the file's levels, as it does the console's.
			builder.Services.Configure<LoggerFilterOptions>(o =>
				o.Rules.Remove(o.Rules.Last(r => r.ProviderName == typeof(SerilogLoggerProvider).FullName)));
			return builder;
		}
	}
}
