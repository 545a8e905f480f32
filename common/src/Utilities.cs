/*
 * Resolves the base data folder and starts logging. Initialize sets installedAppDataPath first,
 * and ProductStrings.CreateProgramDataPath prefixes that value to every path it builds. It then
 * loads the support configuration file into a SupportConfiguration and passes it, together with
 * both log file paths, to LoggingUtils. The class also reports the service assembly's file version
 * and the host's DNS name.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;
using Microsoft.Extensions.FileProviders;
using Serilog;
using System.Net;
using System.IO;

namespace common
{
	public static class Utilities
	{
		public static string installedAppDataPath { get; private set; }

		public static void Initialize()
		{
			// This must run before the paths are built. If installedAppDataPath were still null,
			// CreateProgramDataPath would treat it as empty and return relative paths.
			SetCustomInstalledProgramDataPath();

			string supportConfigPath = ProductStrings.CreateProgramDataPath(
				ProductStrings.ConfigurationsPath, ProductStrings.SupportConfigurationFileName);
			string serviceLogFilePath = ProductStrings.CreateProgramDataPath(
				ProductStrings.LogsPath, ProductStrings.ServiceLogName);
			string stackLogFilePath = ProductStrings.CreateProgramDataPath(
				ProductStrings.LogsPath, ProductStrings.StackLogName);
			var supportConfiguration = new SupportConfiguration();

			// The manager creates the configuration file if it is missing. Load then overwrites
			// only the settings the file supplies, and each validator returns its default for the
			// rest.
			var manager = new SupportConfigurationManager(supportConfigPath);
			manager.Load(supportConfiguration);

			LoggingUtils.InitializeLogging(
				serviceLogFilePath: serviceLogFilePath,
				stackLogFilePath: stackLogFilePath,
				supportConfiguration: supportConfiguration);
		}

		internal static void SetCustomInstalledProgramDataPath()
		{
			string customPath = null;
			string baseDirectory = AppContext.BaseDirectory;
			var filesInBaseDir = Directory.GetFiles(baseDirectory);

			// expected to be in the service directory to enable custom installed program path
			if (filesInBaseDir.Contains(Path.Combine(baseDirectory, "product.ini")))
			{
				var iniConfigurationSource = new IniConfigurationSource
				{
					Path = "product.ini",
					FileProvider = new PhysicalFileProvider(baseDirectory),
					Optional = true
				};

				var iniProvider = new IniConfigurationProvider(iniConfigurationSource);

				iniProvider.Load();

				// The key AppData is read from the [Paths] section. If it is absent, customPath
				// stays null and the common application data folder is used.
				if (iniProvider.TryGet("Paths:AppData", out string path))
				{
					customPath = path;
					installedAppDataPath = path;
				}
			}

			if (customPath == null)
			{
				customPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			}

			// The value assigned above is overwritten here in every case. The base folder is used
			// only when both the ini value and the special folder lookup are null.
			installedAppDataPath = customPath ?? baseDirectory;
		}
		public static string GetUAGatewayVersion()
		{
			Assembly assembly;
			try
			{
				// First throws when no loaded assembly has this name, and the catch then falls
				// back to the assembly containing this class.
				assembly = AppDomain.CurrentDomain.GetAssemblies().First(e => e.GetName().Name == "opc_ua_gateway_service");
			} catch (Exception)
			{
				assembly = typeof(Utilities).GetTypeInfo().Assembly;
			}
			return assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
		}

		public static string GetHostFullyQualifiedDomainName()
		{
			// An empty host name makes Dns.GetHostEntry resolve the local machine, so this returns
			// the local host's resolved name.
			return Dns.GetHostEntry("").HostName;
		}
	}
}
