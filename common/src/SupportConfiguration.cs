/*
 * Holds the logging settings for the service and for the stack, converting raw strings into typed
 * values. Each setter passes its text through a static validator, which falls back to a default
 * instead of throwing when the text is null, cannot be parsed or is out of range. Because of this,
 * one bad setting never affects the others. The parameterless constructor sets every default
 * directly. The string constructor runs all eight setters.
 */
namespace common
{
	/// <summary>
	/// Manages support configuration for tracing/logging values.
	/// </summary>
	internal sealed class SupportConfiguration : ISupportConfiguration
	{
		/// <summary>
		/// Default service constructor.
		/// </summary>
		public SupportConfiguration()
		{
			// TraceLevel.None silences logging, so the defaults log nothing until a configuration
			// value raises the level.
			traceServiceLevel = ISupportConfiguration.TraceLevel.None;
			traceServiceSize_nBytes = ISupportConfiguration.DefaultTraceSize_nBytes;
			// Set by name rather than through DefaultPersistenceMode; both are currently
			// SingleFile.
			traceServicePersistenceMode = ISupportConfiguration.PersistenceMode.SingleFile;
			traceServiceMinDaysToPreserve = ISupportConfiguration.DefaultMinDaysToPreserve;

			traceStackLevel = ISupportConfiguration.TraceLevel.None;
			traceStackSize_nBytes = ISupportConfiguration.DefaultTraceSize_nBytes;
			traceStackPersistenceMode = ISupportConfiguration.PersistenceMode.SingleFile;
			traceStackMinDaysToPreserve = ISupportConfiguration.DefaultMinDaysToPreserve;
		}

		/// <summary>
		/// Constructor for all available settings
		/// </summary>
		/// <param name="traceServiceLevel"></param>
		/// <param name="traceServiceSize_nBytes"></param>
		/// <param name="traceServicePersistenceMode"></param>
		/// <param name="traceServiceMinDaysToPreserve"></param>
		/// <param name="traceStackLevel"></param>
		/// <param name="traceStackSize_nBytes"></param>
		/// <param name="traceStackPersistenceMode"></param>
		/// <param name="traceStackMinDaysToPreserve"></param>
		internal SupportConfiguration(string traceServiceLevel,
										string traceServiceSize_nBytes,
										string traceServicePersistenceMode,
										string traceServiceMinDaysToPreserve,
										string traceStackLevel,
										string traceStackSize_nBytes,
										string traceStackPersistenceMode,
										string traceStackMinDaysToPreserve)
		{
			// A null argument is accepted and yields that setting's default, so callers can pass
			// values straight from a lookup that may not find them.
			setTraceServiceLevel(traceServiceLevel);
			setTraceServiceSize(traceServiceSize_nBytes);
			setTraceServicePersistenceMode(traceServicePersistenceMode);
			setTraceServiceMinDaysToPreserve(traceServiceMinDaysToPreserve);

			setTraceStackLevel(traceStackLevel);
			setTraceStackSize(traceStackSize_nBytes);
			setTraceStackPersistenceMode(traceStackPersistenceMode);
			setTraceStackMinDaysToPreserve(traceStackMinDaysToPreserve);
		}

		public ISupportConfiguration.TraceLevel traceServiceLevel { get; private set; }
		public long traceServiceSize_nBytes { get; private set; }
		public ISupportConfiguration.PersistenceMode traceServicePersistenceMode { get; private set; }
		public long traceServiceMinDaysToPreserve { get; private set; }

		public ISupportConfiguration.TraceLevel traceStackLevel { get; private set; }
		public long traceStackSize_nBytes { get; private set; }
		public ISupportConfiguration.PersistenceMode traceStackPersistenceMode { get; private set; }
		public long traceStackMinDaysToPreserve { get; private set; }

		public void setTraceServiceLevel(string traceLevel)
		{
			traceServiceLevel = validateTraceLevel(traceLevel);
		}

		public void setTraceServiceSize(string traceSize_nBytes)
		{
			traceServiceSize_nBytes = validateTraceSize(traceSize_nBytes);
		}

		public void setTraceServicePersistenceMode(string traceServicePersistenceMode)
		{
			this.traceServicePersistenceMode = validatePersistenceMode(traceServicePersistenceMode);
		}

		public void setTraceServiceMinDaysToPreserve(string traceServiceMinDaysToPreserve)
		{
			this.traceServiceMinDaysToPreserve = validateMinDaysToPreserve(traceServiceMinDaysToPreserve);
		}

		public void setTraceStackLevel(string traceLevel)
		{
			traceStackLevel = validateTraceLevel(traceLevel);
		}

		public void setTraceStackSize(string traceSize_nBytes)
		{
			traceStackSize_nBytes = validateTraceSize(traceSize_nBytes);
		}

		public void setTraceStackPersistenceMode(string traceStackPersistenceMode)
		{
			this.traceStackPersistenceMode = validatePersistenceMode(traceStackPersistenceMode);
		}

		public void setTraceStackMinDaysToPreserve(string traceStackMinDaysToPreserve)
		{
			this.traceStackMinDaysToPreserve = validateMinDaysToPreserve(traceStackMinDaysToPreserve);
		}

		private static long validateTraceSize(in string input)
		{
			// The value is a byte count, accepted only from 1 MB through 100 MB inclusive. For
			// example, "5242880" is kept as 5 MB, while "0", "200000000" or "abc" all return the
			// 10 MB default.
			if (input == null || !long.TryParse(input, out var result) || ISupportConfiguration.MaxTraceSize_nBytes < result || ISupportConfiguration.MinTraceSize_nBytes > result)
			{
				return ISupportConfiguration.DefaultTraceSize_nBytes;
			}

			return result;
		}

		private static ISupportConfiguration.TraceLevel validateTraceLevel(in string input)
		{
			// The parse ignores case and also accepts numeric text. For example, "debug" gives
			// Debug and "3" gives Warning, while "42" parses but fails IsDefined and returns the
			// default None.
			if (input == null || !System.Enum.TryParse(input, true, out ISupportConfiguration.TraceLevel level)
				|| !System.Enum.IsDefined(typeof(ISupportConfiguration.TraceLevel), level))
			{
				return ISupportConfiguration.DefaultTraceLevel;
			}

			return level;
		}

		private static ISupportConfiguration.PersistenceMode validatePersistenceMode(in string input)
		{
			// The same rules apply as for trace levels. For example, "multifile" or "1" gives
			// MultiFile, and anything unrecognized gives SingleFile.
			if (input == null || !System.Enum.TryParse(input, true, out ISupportConfiguration.PersistenceMode mode)
				|| !System.Enum.IsDefined(typeof(ISupportConfiguration.PersistenceMode), mode))
			{
				return ISupportConfiguration.PersistenceMode.SingleFile;
			}

			return mode;
		}

		private static long validateMinDaysToPreserve(in string input)
		{
			// The range is 1 to 90 days inclusive. For example, "0" or "365" falls back to 30.
			if (input == null || !long.TryParse(input, out var result) || ISupportConfiguration.MaxMinDaysToPreserve_nDays < result || ISupportConfiguration.MinMinDaysToPreserve_nDays > result)
			{
				return ISupportConfiguration.DefaultMinDaysToPreserve;
			}

			return result;
		}
	}
}
