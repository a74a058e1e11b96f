using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANTAVIA.Background;
using LANTAVIADrvClassLibrary;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;

namespace GalvaVan.LANTAVIA_SRV_UA
{
    /// <summary>
    /// Node manager of the server: loads the information model and serves the driver's property and
    /// process values of the nodes whose UserData is an address info.
    /// </summary>
    public class CICSNodeManager : BaseNodeManager
    {
        #region private data
        private readonly CICSServerManager m_server;
        #endregion

        public CICSNodeManager(CICSServerManager server, params string[] namespaceUris)
            : base(server, namespaceUris)
        {
            m_server = server;
        }

        /// <summary>
        /// Loads the information model shipped with the server
        /// </summary>
        public override void Startup()
        {
            base.Startup();
            ImportUaNodeset(Path.Combine(AppContext.BaseDirectory, "Model", "LANTAVIA.NodeSet.xml"));
        }

        #region Node configuration
        /// <summary>
        /// Sets the UserData of the child that the parent's type definition created under the browse name
        /// </summary>
        public StatusCode SetChildUserData(NodeId parentNodeId, QualifiedName childBrowseName, object userData)
        {
            Node child = FindChild(parentNodeId, childBrowseName);
            if (child == null)
            {
                return StatusCodes.BadNodeIdUnknown;
            }
            child.UserData = userData;
            return StatusCodes.Good;
        }

        /// <summary>
        /// Hands the node its configuration (an address info, or the name of a folder) as UserData; reads and
        /// subscriptions of the node go through it, whatever nodeHandleType the caller gives.
        /// </summary>
        public StatusCode SetVariableConfiguration(NodeId nodeId, uint nodeHandleType, object configuration)
        {
            Node node = FindInMemoryNode(nodeId);
            if (node == null)
            {
                return StatusCodes.BadNodeIdUnknown;
            }
            node.UserData = configuration;
            return StatusCodes.Good;
        }

        /// <summary>
        /// Configures the variable child of a node (e.g. a symbol's Value); null if the node has no such variable
        /// </summary>
        public VariableNode SetVariableConfiguration(NodeId parentNodeId, QualifiedName childBrowseName, uint nodeHandleType, object configuration)
        {
            VariableNode variable = FindChild(parentNodeId, childBrowseName) as VariableNode;
            if (variable != null)
            {
                variable.UserData = configuration;
            }
            return variable;
        }

        private Node FindChild(NodeId parentNodeId, QualifiedName childBrowseName)
        {
            return FindInMemoryNode(parentNodeId)?.FindChild(childBrowseName);
        }

        /// <summary>
        /// Reports a model change event of the server object for the given nodes (null entries are skipped)
        /// </summary>
        public void SendAddressSpaceChangedEvent(List<InstanceNode> nodes, ModelChangeStructureVerbMask verb)
        {
            var changes = nodes.Where(X => X != null).Select(X => (Affected: X.NodeId, AffectedType: X.TypeDefinitionId, Verb: (byte)verb)).ToArray();

            GenericEvent e = new GenericEvent(m_server.FilterManager);
            e.Initialize(null, ObjectTypeIds.GeneralModelChangeEventType, ObjectIds.Server, "Server", EventSeverity.Low, new LocalizedText("Address space changed"));
            e.Set(e.ToPath(new QualifiedName("Changes", 0)), changes);
            m_server.ReportEvent(ObjectIds.Server, e);
        }
        #endregion

        #region Live values
        /// <summary>
        /// Reads the value entry of an address info: its value, status and timestamp; BadWaitingForInitialData
        /// while the driver has not delivered a value or status yet
        /// </summary>
        protected override DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle)
        {
            if (nodeHandle.AttributeId == Attributes.Value)
            {
                CDrvPropertyValueOfScalarType propertyValue = (nodeHandle.UserData as CHFBDrvPropertyAddressInfo)?.Value as CDrvPropertyValueOfScalarType;
                if (propertyValue != null)
                {
                    return NewDataValue(propertyValue.Value, propertyValue.HasValue ? propertyValue.Status : StatusCodes.BadWaitingForInitialData, propertyValue.Timestamp);
                }
                CDrvProcessValueOfScalarType processValue = (nodeHandle.UserData as CHFBDrvProcessDataAddressInfo)?.Value as CDrvProcessValueOfScalarType;
                if (processValue != null)
                {
                    return NewDataValue(processValue.Value, processValue.HasValue ? processValue.Status : StatusCodes.BadWaitingForInitialData, processValue.Timestamp);
                }
            }
            return base.Read(context, nodeHandle);
        }

        private static DataValue NewDataValue(Variant value, StatusCode status, DateTime timestamp)
        {
            // a bad status carries no value
            return new DataValue()
            {
                WrappedValue = status.IsBad() ? Variant.Null : value,
                StatusCode = status,
                SourceTimestamp = timestamp,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Adds the monitored item to the value entry of the address info and sends the current value. The first
        /// subscription of a process value registers its data change exception at the driver.
        /// </summary>
        protected override StatusCode StartDataChangeMonitoring(RequestContext context, MonitoredItemHandle itemHandle, DataChangeEventHandler callback)
        {
            NodeAttributeHandle nodeHandle = itemHandle.NodeHandle;
            CHFBDrvPropertyValue propertyValue = (nodeHandle.UserData as CHFBDrvPropertyAddressInfo)?.Value;
            CHFBDrvProcessDataAddressInfo processInfo = nodeHandle.UserData as CHFBDrvProcessDataAddressInfo;

            if (nodeHandle.AttributeId != Attributes.Value || (propertyValue == null && processInfo?.Value == null))
            {
                return base.StartDataChangeMonitoring(context, itemHandle, callback);
            }

            if (propertyValue != null)
            {
                // the poll locks the entry while it calls the items back
                lock (propertyValue)
                {
                    lock (propertyValue.MonitoredItems)
                    {
                        propertyValue.MonitoredItems.Add(new CHFBDrvPropertyMonitoredItem(callback, itemHandle));
                    }
                }
            }
            else
            {
                lock (processInfo.Value.MonitoredItems)
                {
                    processInfo.Value.MonitoredItems.Add(new CHFBDrvProcessMonitoredItem(callback, itemHandle));
                    if (processInfo.Value.MonitoredItems.Count == 1)
                    {
                        SendRegisterException(processInfo, true);
                    }
                }
            }

            callback(itemHandle.Session, itemHandle, Read(context, nodeHandle), false);
            return StatusCodes.Good;
        }

        /// <summary>
        /// Removes the monitored item; the end of the last subscription of a process value deregisters its exception
        /// </summary>
        protected override void StopDataChangeMonitoring(RequestContext context, MonitoredItemHandle itemHandle)
        {
            NodeAttributeHandle nodeHandle = itemHandle.NodeHandle;
            CHFBDrvPropertyValue propertyValue = (nodeHandle.UserData as CHFBDrvPropertyAddressInfo)?.Value;
            CHFBDrvProcessDataAddressInfo processInfo = nodeHandle.UserData as CHFBDrvProcessDataAddressInfo;

            if (propertyValue != null)
            {
                lock (propertyValue)
                {
                    lock (propertyValue.MonitoredItems)
                    {
                        propertyValue.MonitoredItems.RemoveAll(X => X.ItemHandle == itemHandle);
                    }
                }
            }
            else if (processInfo?.Value != null)
            {
                lock (processInfo.Value.MonitoredItems)
                {
                    if (processInfo.Value.MonitoredItems.RemoveAll(X => X.ItemHandle == itemHandle) > 0 && processInfo.Value.MonitoredItems.Count == 0)
                    {
                        SendRegisterException(processInfo, false);
                    }
                }
            }
            else
            {
                base.StopDataChangeMonitoring(context, itemHandle);
            }
        }

        /// <summary>
        /// Asks the server thread to register (or deregister) the symbol's data change exception at the driver,
        /// with the cookie of the address info. The address goes in the order of its parts: data block number,
        /// memory area, offset, bit, the full address, data type, then the EGU type and the number of elements.
        /// </summary>
        private void SendRegisterException(CHFBDrvProcessDataAddressInfo processInfo, bool register)
        {
            CICSDrvSymbol symbol = processInfo.SymbolInfo;
            var message = new CBackgroundThreads.CServerThreadMessageRegisterExc(CBackgroundThreads.CThreadMessage.EMessageType.Request, CBackgroundThreads.CThreadMessage.EMessageID.registerException)
            {
                registerException = register,
                dataBlockHandle = symbol.DBNo,
                exceptionAddressParam1 = (uint)symbol.MemArea,
                exceptionAddressParam2 = symbol.TiaShMemOffset,
                exceptionAddressParam3 = symbol.BitNo,
                exceptionAddressParam4 = symbol.FullAddress,
                blockType = (byte)symbol.DataType,
                eguType = (byte)symbol.EguType,
                noOfElements = (ushort)symbol.ArraySize,
                cookie = processInfo.AcquireCookie()
            };
            if (!register)
            {
                processInfo.ReleaseCookie();
            }
            m_server.SendToServerThread(message);
        }
        #endregion
    }
}
