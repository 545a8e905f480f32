using System.IO;
using static common.Utilities;

namespace OEMDefaults
{
    public class OEMDefaultValues
    {
        // # uagPlugin
        // gRPC port number for the communication between the UA Gateway (Java part) and the
        // UA Gateway plugin. This port must be a free port on the computer that is running the UA Gateway.        
        // Plugin and UA Gateway must be configured to use the same port.
        public static int uagPluginGRPCPort { get; } = 57912;

        /// <summary>
        /// Service port default, used when the settings file gives no value.
        /// </summary>
        public static int uagServiceGRPCPort { get; } = 58012;

        /// <summary>
        /// The path is computed once, the first time any member of this class is used, from
        /// installedAppDataPath.
        /// </summary>
        public static string uagSettingsFilePath { get; } = Path.Combine(installedAppDataPath, "VALBEZA", "Fenvovo Server", "V7", "ua_gateway.json");

    } // class OEMDefaultValues

} // namespace OEMDefaults
