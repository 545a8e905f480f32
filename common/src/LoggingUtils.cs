using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Configuration;

namespace common
{
	public static class LoggingUtils
	{
		// Logging serilog level switch (allows the log level to be changed at runtime)
		static LoggingLevelSwitch ServiceLevelSwitch;
		static LoggingLevelSwitch StackLevelSwitch;

		// Serilog logger for the application and stack
		public static ILoggerFactory Factory = NullLoggerFactory.Instance;

		// LogEventLevel affects which messages Serilog sees and records.
		// Logging Extensions File() has optional LoggingLevelSwitch,
		// which affects which messages actually get written.

		internal static void InitializeLogging(in string serviceLogFilePath,
													in string stackLogFilePath,
													in SupportConfiguration supportConfiguration)
		{
			Utilities.GetUAGatewayVersion();
			// Service logging
			LogEventLevel serviceMinLevel = ToSerilogMinimumLevel(supportConfiguration.traceServiceLevel);
			// The same switch sets the logger minimum and the file sink's level, so changing it at
			// runtime changes what is written.
			ServiceLevelSwitch = new LoggingLevelSwitch { MinimumLevel = serviceMinLevel };
			// Becomes the global Serilog logger for service messages. Daily rolling inserts the
			// date before the extension of "uag_.log". Old files are deleted by age only, because
			// the count limit is null. Without MultiFile, writing stops once the size limit is
			// reached.
			Log.Logger = new LoggerConfiguration()
				.MinimumLevel.ControlledBy(ServiceLevelSwitch)
				.WriteTo.File(
					path: serviceLogFilePath,
					restrictedToMinimumLevel: LogEventLevel.Verbose,
					outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
					fileSizeLimitBytes: supportConfiguration.traceServiceSize_nBytes,
					levelSwitch: ServiceLevelSwitch, // Application controlled Minimum level.
					buffered: false,
					shared: false,
					rollingInterval: RollingInterval.Day,
					rollOnFileSizeLimit: supportConfiguration.traceServicePersistenceMode == ISupportConfiguration.PersistenceMode.MultiFile, // Overflow causes a new file
					retainedFileCountLimit: null, // Unlimited
					encoding: null,
					hooks: null,
					retainedFileTimeLimit: TimeSpan.FromDays(supportConfiguration.traceServiceMinDaysToPreserve))
				.CreateLogger();

			// Stack logging
			LogEventLevel stackMinLevel = ToSerilogMinimumLevel(supportConfiguration.traceStackLevel);

			StackLevelSwitch = new LoggingLevelSwitch { MinimumLevel = stackMinLevel };

			// The stack logger is never global and is reachable only through Factory.
			// Enrich.FromLogContext supplies the SourceContext shown in its template. The
			// factory's Trace minimum leaves all filtering to StackLevelSwitch, and false means
			// disposing the factory does not dispose this logger.
			var stackLogger = new LoggerConfiguration()
				.MinimumLevel.ControlledBy(StackLevelSwitch)
				.Enrich.FromLogContext()
				.WriteTo.File(
					path: stackLogFilePath,
					restrictedToMinimumLevel: LogEventLevel.Verbose,
					outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext:l} {Message:l}{NewLine}{Exception}",
					fileSizeLimitBytes: supportConfiguration.traceStackSize_nBytes,
					levelSwitch: StackLevelSwitch, // Application controlled Minimum level.
					buffered: false,
					shared: false,
					rollingInterval: RollingInterval.Day,
					rollOnFileSizeLimit: supportConfiguration.traceStackPersistenceMode == ISupportConfiguration.PersistenceMode.MultiFile,
					retainedFileCountLimit: null, // Unlimited
					encoding: null,
					hooks: null,
					retainedFileTimeLimit: TimeSpan.FromDays(supportConfiguration.traceStackMinDaysToPreserve))
				.CreateLogger();

			// Set the factory and logger for Opc.Ua.Utils
			Opc.Ua.Utils.SetLogger((Factory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Trace))
				.AddSerilog(stackLogger, false)).CreateLogger("Opc.Ua.Stack"));
		}

		// Seriously, how are these not 1:1 on the enum values...?
		public static LogEventLevel ToSerilogMinimumLevel(ISupportConfiguration.TraceLevel traceLevel)
		{
			// None maps above Fatal, so no event passes the switch. Values not listed fall back to
			// Information.
			return traceLevel switch
			{
				ISupportConfiguration.TraceLevel.Trace => LogEventLevel.Verbose,
				ISupportConfiguration.TraceLevel.Debug => LogEventLevel.Debug,
				ISupportConfiguration.TraceLevel.Informational => LogEventLevel.Information,
				ISupportConfiguration.TraceLevel.Warning => LogEventLevel.Warning,
				ISupportConfiguration.TraceLevel.Error => LogEventLevel.Error,
				ISupportConfiguration.TraceLevel.Critical => LogEventLevel.Fatal,
				ISupportConfiguration.TraceLevel.None => LogEventLevel.Fatal + 1, // Silence ALL logging messages
				_ => LogEventLevel.Information// Default
			};
		}
	}

	/// <summary>
	/// Relative folder names in which {0} is replaced by OEM. CreateProgramDataPath roots them
	/// under installedAppDataPath.
	/// </summary>
	public static class ProductStrings
	{
		private const string OEM_Name = "Fenvovo Server";
		private const string OEM_Version = "V7";


		/// <summary>
		/// 	Client and server interface instance certificate paths per each example of the application data root format:
		/// <br/>
		/// 		Windows: %ProgramData%\PTC\{0}\V7\UA Gateway\{1}\pki\own\certs, %ProgramData%\PTC\{0}\V7\UA\Server\cert\
		/// <br/>
		/// 		Linux (Debian): /usr/local/etc/VALBEZA/{0}/V7/UA Gateway/{1}/pki/own/certs, /usr/local/etc/VALBEZA/{0}/V7/UA/Server/cert/
		/// </summary>
		internal static readonly string ApplicationDataRootPathFormat = Path.Combine("VALBEZA", "{0}", "V7");
		internal static readonly string ApplicationDataPathFormat = Path.Combine(ApplicationDataRootPathFormat, "UA Gateway");
		/// <summary>
		/// Null parts become empty, and Path.Combine skips empty parts. If a later part is rooted,
		/// the earlier parts are dropped. Before Utilities.Initialize, installedAppDataPath is null
		/// and the result is relative.
		/// </summary>
		public static string CreateProgramDataPath(in string appPath = "", in string fileName = "") => Path.Combine(Utilities.installedAppDataPath ?? string.Empty, appPath ?? string.Empty, fileName ?? string.Empty);
		/// <summary>
		/// Expands to the "logs" folder beneath ConfigurationsPath.
		/// </summary>
		private static readonly string LogsPathFormat = Path.Combine("VALBEZA", "{0}", "V7", "UA Gateway", "logs");

		/// <summary>
		/// 	Replace {0} wildcard with OEM string only.
		/// </summary>
		public static string LogsPath => string.Format(LogsPathFormat, OEM);
		public static string ServiceLogName => "uag_.log";
		public static string StackLogName => "opc-ua-stack_.log";

		public static string ConfigurationsPath => string.Format(ApplicationDataPathFormat, OEM);
		public static string SupportConfigurationFileName => "support_configuration.ini";
		public static string ServerConfigurationFileName => "server_configuration.xml";
		public static string NamespaceURICacheFileName => "namespace_uri_cache.json";

		public static string OEM => OEM_Name;
		public static string OEMVersion => OEM_Version;
	}
}
