namespace common
{
	/// <summary>
	/// Provides support configuration access.
	/// </summary>
	public interface ISupportConfiguration
	{
		/// <summary>
		/// Options for what types of Log Levels to have.
		/// </summary>
		public enum TraceLevel
		{
			/// <summary>
			/// Set Stack and Service to log very detailed report info. (Only for troubleshooting)
			/// </summary>
			Trace,
			/// <summary>
			/// Set Stack and Service to log debug info.
			/// </summary>
			Debug,
			/// <summary>
			/// Set Stack and Service to log informational statuses.
			/// </summary>
			Informational,
			/// <summary>
			/// Set Stack and Service to log warning messages.
			/// </summary>
			Warning,
			/// <summary>
			/// Set Stack and Service to log non-critical errors.
			/// </summary>
			Error,
			/// <summary>
			/// Set Stack and Service to log crtical error messages.
			/// </summary>
			Critical,
			/// <summary>
			/// No logs are generated from Stack or Service.
			/// </summary>
			None,
		}

		/// <summary>
		/// Use Single or Multiple logging files, organized by time stamps.
		/// </summary>
		public enum PersistenceMode
		{
			SingleFile,
			MultiFile
		}


		/// <summary>
		/// Defaults for sizes in bytes.
		/// </summary>
		public const long KB = 1024;
		public const long MB = KB * 1024;
		public const long GB = MB * 1024;
		public const long DefaultTraceSize_nBytes = 10 * MB;
		public const long MaxTraceSize_nBytes = 100 * MB;
		public const long MinTraceSize_nBytes = 1 * MB;

		/// <summary>
		/// Persistance mode described in fenvovo documentation.
		/// </summary>
		public const PersistenceMode DefaultPersistenceMode = PersistenceMode.SingleFile;

		/// <summary>
		/// Minimum required days to keep old log files.
		/// Min and Max are enforced by fenvovo documentation. 
		/// </summary>
		public const long DefaultMinDaysToPreserve = 30;
		public const long MaxMinDaysToPreserve_nDays = 90;
		public const long MinMinDaysToPreserve_nDays = 1;


		/// <summary>
		/// Logging messages greater than or equal to this level are reported.
		/// </summary>
		public const TraceLevel DefaultTraceLevel = TraceLevel.None;


		/// <summary>
		/// Reported log messages greater than or equal to this level are reported.
		/// </summary>
		TraceLevel traceServiceLevel { get; }

		/// <summary>
		/// Begins new file every size limit. 
		/// </summary>
		long traceServiceSize_nBytes { get; }

		/// <summary>
		/// Persistence mode determines how many old files are preserved.
		/// </summary>
		PersistenceMode traceServicePersistenceMode { get; }

		/// <summary>
		/// Desired minimum amount of days to preserve log data.
		/// </summary>
		long traceServiceMinDaysToPreserve { get; }

		/// <summary>
		/// Reported log messages greater than or equal to this level are reported.
		/// </summary>
		TraceLevel traceStackLevel { get; }

		/// <summary>
		/// Begins new file every size limit. 
		/// </summary>
		long traceStackSize_nBytes { get; }

		/// <summary>
		/// Persistence mode determines how many old files are preserved.
		/// </summary>
		PersistenceMode traceStackPersistenceMode { get; }

		/// <summary>
		/// Desired minimum amount of days to preserve log data.
		/// </summary>
		long traceStackMinDaysToPreserve { get; }

		void setTraceServiceLevel(string traceServiceLevel);

		void setTraceServiceSize(string traceServiceSize_nBytes);

		void setTraceServicePersistenceMode(string traceServicePersistenceMode);

		void setTraceServiceMinDaysToPreserve(string traceServiceMinDaysToPreserve);

		void setTraceStackLevel(string traceStackLevel);

		void setTraceStackSize(string traceStackSize_nBytes);

		void setTraceStackPersistenceMode(string traceStackPersistenceMode);

		void setTraceStackMinDaysToPreserve(string traceStackMinDaysToPreserve);
	}
}
