using AggregationServer;

namespace AggregationServer
{
    /// <summary>
    /// Custom Opc Ua Namespazces for types in this application.
    /// </summary>
    public static class Namespaces
    {
#pragma warning disable RCS1110 // Declare type inside namespace.
        /// <summary>
        /// The base application namespace.
        /// </summary>
        public const string ValbezaGateway = "http://valbeza.com/UA_Gateway";

        /// <summary>
        /// The OPC UA diagnostics namespace.
        /// </summary>
        public const string OpcUaDiagnostics = "http://opcfoundation.org/UA/Diagnostics";
#pragma warning restore RCS1110 // Declare type inside namespace.
    }
}
