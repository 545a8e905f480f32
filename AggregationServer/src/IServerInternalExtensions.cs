using Opc.Ua;
using Opc.Ua.Server;

namespace AggregationServer
{
    /// <summary>
    /// Provides extension methods for services provided by the server.
    /// </summary>
    internal static class IServerInternalExtensions
    {
        /// <summary>
        /// Send the value change event for the change type.
        /// </summary>
        /// <param name="server">The server to send the event on.</param>
        /// <param name="changeType">The type of change that occurred.</param>
        public static void SendObjectsFolderModelChangeEvent(this IServerInternal server, ModelChangeStructureVerbMask changeType)
        {
            // Get the Objects folder
            var objectsFolder = server.DiagnosticsNodeManager.FindNodeInAddressSpace(Objects.ObjectsFolder);

            // The Objects folder found in DiagnosticsNodeManager becomes the event source.
            SendObjectsFolderModelChangeEvent(server, server.DefaultSystemContext, objectsFolder, changeType);
        }

        /// <summary>
        /// Send the value change event for the change type.
        /// </summary>
        /// <param name="server">The server to send the event on.</param>
        /// <param name="systemContext">The default system context for the server.</param>
        /// <param name="source">The source of the event.</param>
        /// <param name="changeType">The type of change that occurred.</param>
        internal static void SendObjectsFolderModelChangeEvent(this IServerInternal server, ISystemContext systemContext, NodeState source, ModelChangeStructureVerbMask changeType)
        {
            // The event has no parent node, so it exists only to be reported.
            var generalModelChangeEvent = new GeneralModelChangeEventState(null);

            generalModelChangeEvent.Initialize(
                systemContext,
                source,
                EventSeverity.Medium,
                new LocalizedText("Model change"));

            generalModelChangeEvent.Changes = new PropertyState<ModelChangeStructureDataType[]>(null);
            // There is always exactly one change entry, naming the Objects folder with FolderType,
            // whatever source was passed in.
            generalModelChangeEvent.Changes.Value = new ModelChangeStructureDataType[1] { new ModelChangeStructureDataType() };
            generalModelChangeEvent.Changes.Value[0].Affected = ObjectIds.ObjectsFolder;
            generalModelChangeEvent.Changes.Value[0].AffectedType = ObjectTypeIds.FolderType;
            // The verb mask is stored as a byte, as the change structure requires.
            generalModelChangeEvent.Changes.Value[0].Verb = (byte)changeType;

            // SourceNode and SourceName are set after Initialize, so they name the Objects folder
            // even when another source was given.
            generalModelChangeEvent.SetChildValue(server.DefaultSystemContext, new QualifiedName("SourceNode"), ObjectIds.ObjectsFolder, false);
            generalModelChangeEvent.SetChildValue(server.DefaultSystemContext, new QualifiedName("SourceName"), BrowseNames.Objects, false);

            server.ReportEvent(generalModelChangeEvent);
        }
    }
}
