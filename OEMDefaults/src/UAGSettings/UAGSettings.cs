using System;
using System.IO;
using System.Text.Json;
using Serilog;
using OEMDefaults;

namespace UAGSettings
{
    // define the ua gateway settings POCO classes
    // these serve as datatype classes used in settings file
    // interpretaion. Default values are taken from OEMDefaultValues.

    public class UAGatewaySettings
    {
        /// <summary>
        /// Property names must match the JSON keys exactly, because System.Text.Json matches names
        /// case-sensitively by default.
        /// </summary>
        public UAGPlugin uagPlugin { get; set; } = new UAGPlugin();
        public UAGService uagService { get; set; } = new UAGService();

    } // UAGatewaySettings

    /// <summary>
    /// Settings stay at the defaults unless the whole file is read and parsed without an exception.
    /// </summary>
    public class UAGatewaySettingsFile
    {
        // a private member containing the full path and name of the file containing 
        // the UA gateway settings

        private readonly String settingsFilePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="UAGatewaySettingsFile"/> class.
        /// 
        /// This class attempts to read the settings file.If it fails, the file access 
        /// will be reported AND the default settings will be used.The default settings
        /// are taken from the hard-coded values OEMDefaults.OEMDefaultValues (file OEMDefaults.cs).
        /// </summary>
        /// <param name="settingsFilePath">The settings file path.</param>

        public UAGatewaySettings settings { get; set; } = new UAGatewaySettings();

        /// <summary>
        /// Never throws for a missing or malformed file, so callers always get an object back.
        /// </summary>
        public UAGatewaySettingsFile( String settingsFilePath )
        {
            this.settingsFilePath = settingsFilePath;

            // If ReadAllText or Deserialize throws, settings is never assigned and keeps the
            // default instance.
            try
            {
                // note, that the path and file name to the settings file is contained in 
                // the private member 'settingsFilePath'

                ReadSettings();
            }
            catch( Exception ex )
            {
                // Only the message is logged, not the stack trace.
                Log.Error( $"Failure reading uag settings from file '{settingsFilePath}': reason = '{ex.Message}'" );
                Log.Error( "Using the default uag settings" );

                // accept the (hard coded) default settings instantiated above

                return;

            } // try

        } // ctor

        /// <summary>
        /// Keys missing from the file keep their initializer defaults, because the deserializer
        /// builds each object before filling in the keys it finds.
        /// </summary>
        private void ReadSettings( )
        {
            // get the content of the json settings file
            string jsonSettings = File.ReadAllText( settingsFilePath );

            // interpret the content into the data classes defined above
            settings = JsonSerializer.Deserialize<UAGatewaySettings>( jsonSettings );

        } // ReadSettings

    } // UAGatewaySettingsFile

    // the inner classes of 'UAGSettings' reflect the internal structure of the json settings file.

    public class UAGPlugin
    {
        // # uagPlugin
        // gRPC port number for the communication between the UA Gateway (Java part) and the
        // UA Gateway plugin. This port must be a free port on the computer that is running the UA Gateway.        
        // Plugin and UA Gateway must be configured to use the same port.
        public int grpcPort { get; set; } = OEMDefaultValues.uagPluginGRPCPort;

    } // class uagPlugin

    public class UAGService
    {
        /// <summary>
        /// Falls back to the OEM default when the file has no uagService.grpcPort key.
        /// </summary>
        public int grpcPort { get; set; } = OEMDefaultValues.uagServiceGRPCPort;

    } // class UAGService

} // namespace UAGSettings
