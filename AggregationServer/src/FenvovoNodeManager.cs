using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Server;
using System;
using System.Collections.Generic;

namespace AggregationServer
{
    /// <summary>
    /// Provides a node manager for all aggregated namespaces.
    /// All Node Id that don't originate from this server, are managed by this manager.
    /// </summary>
    /// <seealso cref="Opc.Ua.Server.MasterNodeManager" />
    public class FenvovoNodeManager : MasterNodeManager
    {
        private readonly Log m_log;
        private uint m_maxContinuationPointsPerBrowse;

        public FenvovoNodeManager(
            IServerInternal server,
            ApplicationConfiguration configuration,
            string dynamicNamespaceUri,
            params INodeManager[] additionalManagers)
            : base(server, configuration, dynamicNamespaceUri, additionalManagers)
        {
            m_log = new Log(PathUtils.GetCurrentFilePath());
            // The configured int is cast to uint, so a negative setting wraps to a very large
            // limit.
            m_maxContinuationPointsPerBrowse =
                (uint)configuration.ServerConfiguration.MaxBrowseContinuationPoints;
        }

        /// <summary>
        /// Creates the monitored items that are registered for subscriptions.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="subscriptionId">The subscription Id being created.</param>
        /// <param name="publishingInterval">The publishing interval used to support subscription creation.</param>
        /// <param name="timestampsToReturn">The timestamps to return with the value.</param>
        /// <param name="itemsToCreate">The items to create.</param>
        /// <param name="errors">The error list that tracks errors.</param>
        /// <param name="filterResults">The filter results indicating whether an error occurred or not.</param>
        /// <param name="monitoredItems">The monitored items being processed.</param>
        /// <param name="createDurable">Option to create durable monitored items.</param>
        public override void CreateMonitoredItems(
            Opc.Ua.Server.OperationContext context,
            uint subscriptionId,
            double publishingInterval,
            TimestampsToReturn timestampsToReturn,
            IList<MonitoredItemCreateRequest> itemsToCreate,
            IList<ServiceResult> errors,
            IList<MonitoringFilterResult> filterResults,
            IList<IMonitoredItem> monitoredItems,
            bool createDurable)
        {
            if (itemsToCreate == null)
            {
                throw new ArgumentNullException(nameof(itemsToCreate));
            }

            if (errors == null)
            {
                throw new ArgumentNullException(nameof(errors));
            }

            // These are the indexes of items that asked for EventNotifier. They are used after the
            // base call to force the result for each one.
            var eventItemIndexes = new List<int>();

            for (int ii = 0; ii < itemsToCreate.Count; ii++)
            {
                if (itemsToCreate[ii] != null &&
                    itemsToCreate[ii].ItemToMonitor != null &&
                    itemsToCreate[ii].ItemToMonitor.AttributeId == Attributes.EventNotifier)
                {
                    // The attribute is rewritten in place to an id no node has (0), so the base
                    // call rejects the item and creates none. The caller's request objects keep 0
                    // after this method returns.
                    itemsToCreate[ii].ItemToMonitor.AttributeId = 0;
                    eventItemIndexes.Add(ii);
                    m_log.Do.LogDebug($"CreateMonitoredItems for event rejected {ii}");
                }
            }

            base.CreateMonitoredItems(
                context,
                subscriptionId,
                publishingInterval,
                timestampsToReturn,
                itemsToCreate,
                errors,
                filterResults,
                monitoredItems,
                createDurable);

            // errors is index-aligned with itemsToCreate. Each recorded index must end as
            // BadAttributeIdInvalid, whatever the base call produced, so clients see event
            // subscriptions rejected.
            foreach (int errLoc in eventItemIndexes)
            {
                if (errLoc < errors.Count)
                {
                    if (StatusCodes.BadAttributeIdInvalid != errors[errLoc].StatusCode)
                    {
                        m_log.Do.LogError($"CreateMonitoredItems unexpected error result {errors[errLoc]}");
                        errors[errLoc] = new ServiceResult(StatusCodes.BadAttributeIdInvalid);
                    }
                }
                else
                {
                    // The base call returned fewer results than items, so this index has no error
                    // entry to set.
                    m_log.Do.LogError($"CreateMonitoredItems Failed: {errLoc} >= {errors.Count}");
                }
            }
        }

        /// <summary>
        /// Reads the specified nodes set.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="maxAge">The maximum age allowed for aggregated items.</param>
        /// <param name="timestampsToReturn">The timestamps to return.</param>
        /// <param name="nodesToRead">The nodes to read.</param>
        /// <param name="values">The values to supply.</param>
        /// <param name="diagnosticInfos">The diagnostic information about static errors
        /// that occurred while processing the nodes to read.</param>
        public override void Read(
            OperationContext context,
            double maxAge,
            TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead,
            out DataValueCollection values,
            out DiagnosticInfoCollection diagnosticInfos)
        {
            m_log.LogContextualTrace("Enter");

            if (nodesToRead == null)
            {
                throw new ArgumentNullException(nameof(nodesToRead));
            }
            else if (nodesToRead.Count == 0 || nodesToRead[0].NodeId.NamespaceIndex == 0) // For NodeManager subscription item. We don't support reading NodeManagerState
            {
                // Only the first item's namespace chooses the route. When it is namespace 0, or
                // there is no item, the whole batch, including items from other namespaces, goes
                // to the base implementation.
                base.Read(
                    context,
                    maxAge,
                    timestampsToReturn,
                    nodesToRead,
                    out values,
                    out diagnosticInfos);
            }
            else
            {
                if (nodesToRead == null)
                {
                    throw new ArgumentNullException(nameof(nodesToRead));
                }

                if (maxAge < 0)
                {
                    throw new ServiceResultException(StatusCodes.BadMaxAgeInvalid);
                }

                // This relies on the enum order Source, Server, Both, Neither, so any value
                // outside that range is rejected for the whole request.
                if (timestampsToReturn < TimestampsToReturn.Source || timestampsToReturn > TimestampsToReturn.Neither)
                {
                    throw new ServiceResultException(StatusCodes.BadTimestampsToReturnInvalid);
                }

                bool diagnosticsExist = false;
                values = new DataValueCollection(nodesToRead.Count);
                diagnosticInfos = new DiagnosticInfoCollection(nodesToRead.Count);

                // errors stays index-aligned with nodesToRead and starts out holding only nulls.
                var errors = new List<ServiceResult>(values.Count);

                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    errors.Add(null);
                }

                bool createdUnprocessed = false;

                Utils.LogTrace(
                    Utils.TraceMasks.ServiceDetail,
                    "MasterNodeManager.Read - Count={0}",
                    nodesToRead.Count);
                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    values.Add(null);
                    diagnosticInfos.Add(null);

                    // errors holds only nulls at this point, so every item is marked unprocessed
                    // and createdUnprocessed becomes true whenever nodesToRead has any items.
                    if (ServiceResult.IsBad(errors[ii]))
                    {
                        //ReadValueId was already processed and failed validation. No need to handle, just fail
                        nodesToRead[ii].Processed = true;
                    }
                    else
                    {
                        //ReadValue was not processed and should be by this manager.
                        nodesToRead[ii].Processed = false;
                        createdUnprocessed = true;
                    }
                }

                if (createdUnprocessed)
                {
                    //only process this if there is a request that has created more unprocessed items in this
                    //manager.
                    for (int ii = 0; ii < NodeManagers.Count; ii++)
                    {
                        // Every manager gets the whole batch. Results are read back by index, and
                        // items still marked unprocessed afterwards are reported below as unknown
                        // nodes.
                        NodeManagers[ii].Read(context, maxAge, nodesToRead, values, errors);
                    }
                }

                //Loop through all of the read value IDs to make the final pass and create the
                //results from the information that was gathered from the other managers.
                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    DataValue value = values[ii];

                    if (!nodesToRead[ii].Processed)
                    {
                        //This read value operation was not handled at all. There isn't an applicable manager
                        //for this node.
                        value = values[ii] = new DataValue(StatusCodes.BadNodeIdUnknown, DateTime.UtcNow);
                        errors[ii] = new ServiceResult(values[ii].StatusCode);
                    }

                    // A Good or null error leaves the value as the manager produced it. A bad
                    // error creates a value if there is none and overwrites its status, keeping
                    // any payload already set.
                    if (errors[ii] != null && errors[ii].Code != StatusCodes.Good)
                    {
                        if (value == null)
                        {
                            value = values[ii] = new DataValue(errors[ii].Code, DateTime.UtcNow);
                        }

                        value.StatusCode = errors[ii].Code;

                        // Diagnostics are built only when the client asked for operation-level
                        // diagnostics.
                        if ((context.DiagnosticsMask & DiagnosticsMasks.OperationAll) != 0)
                        {
                            diagnosticInfos[ii] = ServerUtils.CreateDiagnosticInfo(Server, context, errors[ii]);
                            diagnosticsExist = true;
                        }
                    }

                    // Both leaves both timestamps in place. The other cases clear the unwanted
                    // timestamps with DateTime.MinValue.
                    switch (timestampsToReturn)
                    {
                        case TimestampsToReturn.Source:
                            {
                                value.ServerTimestamp = DateTime.MinValue;
                                break;
                            }

                        case TimestampsToReturn.Server:
                            {
                                value.SourceTimestamp = DateTime.MinValue;
                                break;
                            }

                        case TimestampsToReturn.Neither:
                            {
                                value.ServerTimestamp = DateTime.MinValue;
                                value.SourceTimestamp = DateTime.MinValue;
                                break;
                            }
                    }
                }

                UpdateDiagnostics(context, diagnosticsExist, ref diagnosticInfos);
            }

            // If we are handling an event notifier attribute (where the data type is byte)
            // check to see if the returned data type matches. If not fix it.
            // Opc.Ua.Client.Subscription handles this but 3rd party OPCUA clients do not.
            for (var i = 0; i < nodesToRead.Count; i++)
            {
                // We encountered the scenario where the nodesToRead[i] came in as null from a 3rd party OPCUA client
                // We are not sure why but want to protect against it.
                if (nodesToRead[i] != null && values[i] != null && values[i].Value != null)
                {
                    // This runs after both paths, so namespace 0 reads are adjusted too. Any
                    // non-null EventNotifier value is replaced by EventNotifiers.None, which reports the node
                    // as no event source, in line with event subscriptions being rejected above.
                    if (nodesToRead[i].AttributeId == Attributes.EventNotifier)
                    {
                        values[i].Value = EventNotifiers.None;
                    }
                }
            }

            m_log.LogContextualTrace("Exit");
        }

        /// <summary>
        /// Browses the specified nodes set.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="view">The view.</param>
        /// <param name="nodesToBrowse">The nodes to browse.</param>
        /// <param name="results">The results.</param>
        /// <param name="diagnosticInfos">The diagnostic information about static errors
        /// that occurred while processing the nodes to browse.</param>
        /// <param name="maxReferencesPerNode">The maximum number of references returned per node.</param>
        public override void Browse(
            OperationContext context,
            ViewDescription view,
            uint maxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse,
            out BrowseResultCollection results,
            out DiagnosticInfoCollection diagnosticInfos)
        {
            m_log.LogContextualTrace("Entered");

            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (nodesToBrowse == null)
            {
                throw new ArgumentNullException(nameof(nodesToBrowse));
            }
            if (view != null && !NodeId.IsNull(view.ViewId))
            {
                // validate the view even though currently ignored.
                INodeManager nodeManager = null;

                // The view is only validated. A known view id stores its handle on the view, and
                // an unknown one fails the whole request.
                object handle = GetManagerHandle(view.ViewId, out nodeManager);

                if (handle == null)
                {
                    throw new ServiceResultException(StatusCodes.BadViewIdUnknown);
                }

                view.Handle = handle;
            }

            var diagnosticsExist = false;

            results = new BrowseResultCollection(nodesToBrowse.Count);
            diagnosticInfos = new DiagnosticInfoCollection(nodesToBrowse.Count);

            // This counts the continuation points issued in this request. Once it reaches
            // m_maxContinuationPointsPerBrowse, later nodes are browsed without one. For example,
            // with a limit of 2 and three nodes that each need paging, the third node gets none.
            uint continuationPointCount = 0;

            // perform the action for each element.
            for (int ii = 0; ii < nodesToBrowse.Count; ii++)
            {
                //If the client requested that we abort processing, the request must abort
                //now, even if it is half way through.
                if (StatusCode.IsBad(context.OperationStatus))
                {
                    //If we are aborting a request that has continuation points, we need to dispose of them
                    //or the continuation points data structure on the server will fill quickly.
                    foreach(var browseResult in results)
                    {
                        // results holds only the nodes processed before the abort.
                        if (browseResult != null && browseResult.ContinuationPoint != null && browseResult.ContinuationPoint.Length > 0)
                        {
                            context.Session.RestoreContinuationPoint(browseResult.ContinuationPoint).Dispose();
                        }
                    }

                    throw new ServiceResultException(context.OperationStatus);
                }

                // extract the inputs to the browse operation.
                BrowseDescription nodeToBrowse = nodesToBrowse[ii];
                // The result is added before browsing, so results stays index-aligned with
                // nodesToBrowse even when browsing throws.
                var result = new BrowseResult();
                result.StatusCode = StatusCodes.Good;
                results.Add(result);
                ServiceResult error = null;

                try
                {
                    error = BrowseForInternalReference(
                        context,
                        view,
                        maxReferencesPerNode,
                        continuationPointCount < m_maxContinuationPointsPerBrowse,
                        nodeToBrowse,
                        result);
                }
                catch (Exception e)
                {
                    // An exception becomes a BadUnexpectedError for this node only, and the
                    // remaining nodes are still browsed.
                    error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Unexpected error browsing node.");
                }

                if (result.ContinuationPoint != null &&
                    result.ContinuationPoint.Length > 0)
                {
                    continuationPointCount++;
                }

                result.StatusCode = error.StatusCode;

                // diagnosticInfos grows only when operation diagnostics are requested. It then
                // holds one entry per node, with null for nodes that succeeded.
                if ((context.DiagnosticsMask & DiagnosticsMasks.OperationAll) != 0)
                {
                    DiagnosticInfo diagnosticInfo = null;

                    if (error != null &&
                        error.Code != StatusCodes.Good)
                    {
                        diagnosticInfo = ServerUtils.CreateDiagnosticInfo(Server, context, error);
                        diagnosticsExist = true;
                    }

                    diagnosticInfos.Add(diagnosticInfo);
                }
            }

            UpdateDiagnostics(context, diagnosticsExist, ref diagnosticInfos);

            m_log.LogContextualTrace("Exit");
        }

        /// <summary>
        /// Fetches the references from the external source.
        /// This method will be called when request continuation points are being handled.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="view">The view.</param>
        /// <param name="maxReferencesPerNode">The maximum references per node.</param>
        /// <param name="assignContinuationPoint">if set to <c>true</c> [assign continuation point].</param>
        /// <param name="nodeToBrowse">The node to browse.</param>
        /// <param name="result">The result.</param>
        /// <returns>
        /// ServiceResult indicating the state.
        /// </returns>
        protected ServiceResult BrowseForInternalReference(
            OperationContext context,
            ViewDescription view,
            uint maxReferencesPerNode,
            bool assignContinuationPoint,
            BrowseDescription nodeToBrowse,
            BrowseResult result)
        {
            m_log.LogContextualTrace("Entered");

            // find the node manager that contains the node.
            INodeManager source = null;

            object handle = GetManagerHandle(nodeToBrowse.NodeId, out source);

            if (handle == null)
            {
                // An unknown node fails only this browse operation, not the request.
                return StatusCodes.BadNodeIdUnknown;
            }

            // check for a valid reference type filter.
            if (!NodeId.IsNull(nodeToBrowse.ReferenceTypeId))
            {
                if (!Server.TypeTree.IsKnown(nodeToBrowse.ReferenceTypeId))
                {
                    return StatusCodes.BadReferenceTypeIdInvalid;
                }
            }

            // This relies on the enum order Forward, Inverse, Both.
            if (nodeToBrowse.BrowseDirection < BrowseDirection.Forward ||
                nodeToBrowse.BrowseDirection > BrowseDirection.Both)
            {
                return StatusCodes.BadBrowseDirectionInvalid;
            }

            // Permissions are not checked here for nodes owned by a ClientInterfaceNodeManager.
            if (!(source is ClientInterfaceNodeManager))
            {
                ServiceResult permissionError = ValidatePermissions(context, source, handle, PermissionType.Browse);

                // check the permissions for browsing.
                if (ServiceResult.IsBad(permissionError))
                {
                    return permissionError;
                }
            }

            // fetch the references from the node manager.
            var continuationPoint = new ContinuationPoint();
            continuationPoint.Manager = source;
            continuationPoint.View = view;
            continuationPoint.NodeToBrowse = handle;
            continuationPoint.MaxResultsToReturn = maxReferencesPerNode;
            continuationPoint.BrowseDirection = nodeToBrowse.BrowseDirection;
            continuationPoint.ReferenceTypeId = nodeToBrowse.ReferenceTypeId;
            continuationPoint.IncludeSubtypes = nodeToBrowse.IncludeSubtypes;
            continuationPoint.NodeClassMask = nodeToBrowse.NodeClassMask;
            // The request carries ResultMask as a uint, so it is cast to the enum here.
            continuationPoint.ResultMask = (BrowseResultMask)nodeToBrowse.ResultMask;
            // Index 0 with no Data starts the browse at the first reference.
            continuationPoint.Index = 0;
            continuationPoint.Data = null;

            // if the reference type is not specified use the root.
            if (NodeId.IsNull(continuationPoint.ReferenceTypeId))
            {
                // With no reference type filter, every reference is returned, subtypes included.
                continuationPoint.ReferenceTypeId = ReferenceTypeIds.References;
                continuationPoint.IncludeSubtypes = true;
            }

            ReferenceDescriptionCollection references = result.References;

            // FetchReferences may replace both the continuation point and the reference list
            // through the ref parameters, so the list is written back to the result afterwards.
            ServiceResult error = FetchReferences(
                context,
                assignContinuationPoint,
                ref continuationPoint,
                ref references);

            result.References = references;

            // assign a continuation point.
            if (continuationPoint != null)
            {
                result.StatusCode = StatusCodes.Good;
                // A continuation point still set after FetchReferences is handed to the client as
                // the bytes of its Guid id.
                result.ContinuationPoint = continuationPoint.Id.ToByteArray();
            }

            m_log.LogContextualTrace("Exit");
            // The error is returned separately, and the caller copies its status onto the result.
            return error;
        }
    }
}
