using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace common
{
	/// <summary>
	/// The manager handl the loading for the support configuration.
	/// </summary>
	internal sealed class SupportConfigurationManager
	{
		private const int InputLengthMax_nChars = 16;

		private readonly IConfigurationRoot configurationRoot;

		/// <summary>
		/// Creates a manager with a given configuration file path.
		/// </summary>
		/// <param name="configurationFilePath">Path to configuration ini file.</param>
		/// <param name="configurationBuilder">Optional, Provides a configuration root from this builder</param>
		public SupportConfigurationManager(in string configurationFilePath, IConfigurationBuilder configurationBuilder = null)
		{
			CreateConfigurationFile(in configurationFilePath);

			if (configurationBuilder is null)
			{
				configurationBuilder = new ConfigurationBuilder();
			}

			try
			{
				if (!string.IsNullOrEmpty(configurationFilePath) && File.Exists(configurationFilePath))
				{
					configurationBuilder.AddIniFile(configurationFilePath, optional: true, reloadOnChange: false);
				}

				configurationRoot = configurationBuilder.Build();
			}
			catch
			{
				configurationRoot = null;
			}
		}

		/// <summary>
		/// Loads the config with custom configuration file if it exists.
		/// </summary>
		/// <param name="supportConfiguration"></param>
		public void Load(ISupportConfiguration supportConfiguration)
		{
			if (configurationRoot != null)
			{
				var configServiceSection = configurationRoot.GetSection("trace:service");
				supportConfiguration.setTraceServiceLevel(validateInput(configServiceSection["Trace Level"] ?? configServiceSection["level"]));
				supportConfiguration.setTraceServiceSize(validateInput(configServiceSection["Trace Log KB"] ?? configServiceSection["size"]));
				supportConfiguration.setTraceServicePersistenceMode(validateInput(configServiceSection["Trace Log Persistence"]));
				supportConfiguration.setTraceServiceMinDaysToPreserve(validateInput(configServiceSection["Trace Log Days"]));

				var configStackSection = configurationRoot.GetSection("trace:stack");
				supportConfiguration.setTraceStackLevel(validateInput(configStackSection["Trace Level"] ?? configStackSection["level"]));
				supportConfiguration.setTraceStackSize(validateInput(configStackSection["Trace Log KB"] ?? configStackSection["size"]));
				supportConfiguration.setTraceStackPersistenceMode(validateInput(configStackSection["Trace Log Persistence"]));
				supportConfiguration.setTraceStackMinDaysToPreserve(validateInput(configStackSection["Trace Log Days"]));
			}
		}

		/// <summary>
		///  Checks if the configuration file with path exists.
		///  If it does not exist, then the default resource file is used to create the file.
		/// </summary>
		/// <param name="configurationFilePath"></param>
		private static void CreateConfigurationFile(in string configurationFilePath)
		{
			try
			{
				if (configurationFilePath is not null && !File.Exists(configurationFilePath))
				{
					var assembly = Assembly.GetExecutingAssembly();
					var resourceString = $"{typeof(SupportConfigurationManager).Namespace}.{ProductStrings.SupportConfigurationFileName}";
					using (var configIniStream = assembly.GetManifestResourceStream(resourceString))
					using (var file = File.Create(configurationFilePath))
					{
						configIniStream.CopyTo(file);
					}
				}
			}
			catch
			{
				// On failure, any configuration value will result in a default configuration.
			}
		}

		private static string validateInput(string input)
		{
			// Ensure the input is not empty, match max character threshold and validate if ASCII alpha-numeric only.
			if (input is null || InputLengthMax_nChars < input.Length || !Regex.IsMatch(input, @"^[a-zA-Z0-9\s]*$"))
			{
				return null;
			}

			return input;
		}
	}
}
