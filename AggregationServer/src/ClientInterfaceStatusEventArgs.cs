using System;

namespace AggregationServer
{
    /// <summary>
    /// Arguments for the ClientInterface status event.
    /// </summary>
    public sealed class ClientInterfaceStatusEventArgs : EventArgs
    {
#pragma warning disable RCS1110 // Declare type inside namespace.
        /// <summary>
        /// A message, providing additional detail, for the event.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The endpoint the message is related ot.
        /// </summary>
        public Uri EndpointUrl { get; set; }

        /// <summary>
        /// The name of the client the message is related to.
        /// </summary>
        public string ConnectionName { get; set; }

        /// <summary>
        /// The status of the event.
        /// </summary>
        public StatusType Type { get; set; }

        /// <summary>
        /// The status code the message is related to, if available.
        /// </summary>
        public uint StatusCode { get; set; } = StatusCodeNotAvailable;

        /// <summary>
        /// The value to report for an unavailable status code: no status code has it, Good (0)
        /// included.
        /// </summary>
        public const uint StatusCodeNotAvailable = uint.MaxValue;
#pragma warning restore RCS1110 // Declare type inside namespace.
    }
}
