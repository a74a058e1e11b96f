/*
 * Mirrors the driver's object tree (channels, devices, data blocks and symbols) as nodes in the
 * OPC UA address space and keeps those nodes in step when the driver configuration changes. Node
 * ids are dot-joined strings such as "SOLNENIA-Server.Channels.Ch1.Symbols.S1" in the instance
 * namespace, and the code splits them into segments to find the collection and the object name
 * they belong to. The methods share m_server, the m_DrvObjectDict map from names to driver
 * objects, m_DrvVariablesDict and the m_ServerNodeList record of created ids. A full reload clears
 * these and rebuilds everything under a fresh server object. AddNewNodes, RemoveOldNodes,
 * ReloadChannels and the ReloadSymbols overloads instead rebuild or delete only parts of the tree.
 * Except for ReloadSingleSymbol, each method catches its own exceptions, writes a short line to
 * the log viewer and the full exception to the logger, and reports failure through its return
 * value.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using GalvaVan.LANTAVIA_SRV_UA;
using LANTAVIADrvClassLibrary;
using ServerService;
using static LANTAVIADrvClassLibrary.CICSDrvObjectBase;

namespace LANTAVIA.Background
{
    public partial class CBackgroundThreads
    {
        #region Problemsolvers

        /// <summary>
        /// SetSymbolDBNoNode
        /// </summary>
        /// <param name="nodeIdBase">nodeIdBase</param>
        /// <param name="symbolName">symbolName</param>
        /// <param name="addressInfoObject">addressInfoObject</param>
        /// <param name="addNodesToNodeManager">addNodesToNodeManager</param>
        /// <returns>True if successful.</returns>
        private bool SetSymbolDBNoNode(string nodeIdBase, string symbolName, CHFBDrvProcessDataAddressInfo addressInfoObject, bool addNodesToNodeManager)
        {
            bool success = true;

            try
            {
                // The AddressInfo node of the symbol is the parent of DBNo, so it has to exist
                // before CreateVariable is called below.
                var addressInfoNodeId = new NodeId(nodeIdBase + "." + symbolName + ".AddressInfo", m_server.InstanceNamespaceIndex);
                // The string form is kept because SetSymbolChildNodeValue takes the id as a
                // string, while the NodeId form is used for the lookup and creation.
                var dbNoNodeIDString = nodeIdBase + "." + symbolName + ".AddressInfo.DBNo";
                var dbNoNodeId = new NodeId(dbNoNodeIDString, m_server.InstanceNamespaceIndex);

                var symbolInfo = addressInfoObject.SymbolInfo;

                // Everything, including the value write, happens only when addNodesToNodeManager
                // is true. With false the method does nothing and returns true.
                if (addNodesToNodeManager)
                {
                    // The lookup makes a repeated call reuse an existing DBNo node instead of
                    // creating a second one. The value is written again in either case.
                    var nodeOfVariableProperty = m_server.NodeManager.FindInMemoryNode(dbNoNodeId);
                    if (nodeOfVariableProperty == null)
                    {
                        var variableProperty2FolderSettings = new CreateVariableSettings();
                        variableProperty2FolderSettings.ParentNodeId = addressInfoNodeId;
                        variableProperty2FolderSettings.ParentAsOwner = true;
                        variableProperty2FolderSettings.ReferenceTypeId = ReferenceTypeIds.HasProperty;
                        variableProperty2FolderSettings.RequestedNodeId = dbNoNodeId;
                        // The browse name is qualified with the type namespace, while the node id
                        // lives in the instance namespace.
                        variableProperty2FolderSettings.BrowseName = new QualifiedName("DBNo", m_server.TypeNamespaceIndex);
                        variableProperty2FolderSettings.TypeDefinitionId = VariableTypeIds.BaseDataVariableType;
                        variableProperty2FolderSettings.DataType = DataTypeIds.UInt16;
                        variableProperty2FolderSettings.AccessLevel = AccessLevels.CurrentRead;
                        var node = m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, variableProperty2FolderSettings);
                    }

                    // GetPropertyName is given a lambda over SymbolInfo.DBNo. Its result goes to
                    // SetSymbolChildNodeValue along with the browse name "DBNo".
                    var propertyName = GetPropertyName<uint>(() => addressInfoObject.SymbolInfo.DBNo);
                    // The current DBNo value from the driver's symbol info is written to the node,
                    // tagged as a driver object property.
                    SetSymbolChildNodeValue(symbolName, dbNoNodeIDString, "DBNo", propertyName, addressInfoObject, DataTypeIds.UInt32, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.DBNo, addNodesToNodeManager);
                }

            }
            catch (Exception ex)
            {
                // Any exception, for example from a null addressInfoObject or SymbolInfo, is
                // logged here, and the method then returns false.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSymbolDBNoNode: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// SetSymbolArraySizeNode
        /// </summary>
        /// <param name="nodeIdBase">nodeIdBase</param>
        /// <param name="symbolName">symbolName</param>
        /// <param name="addressInfoObject">addressInfoObject</param>
        /// <param name="addNodesToNodeManager">addNodesToNodeManager</param>
        /// <returns>True if successful.</returns>
        private bool SetSymbolArraySizeNode(string nodeIdBase, string symbolName, CHFBDrvProcessDataAddressInfo addressInfoObject, bool addNodesToNodeManager)
        {
            bool success = true;
            try
            {

                // Both the AddressInfo id and the ArraySize id are recorded in m_ServerNodeList
                // whether or not nodes are being added. ReloadConfigFromBGS clears that list
                // before a rebuild.
                var addressInfoNodeIDString = nodeIdBase + "." + symbolName + ".AddressInfo";
                this.m_ServerNodeList.Add(addressInfoNodeIDString);
                var addressInfoNodeId = new NodeId(addressInfoNodeIDString, m_server.InstanceNamespaceIndex);

                var dbArraySizeNodeIDString = nodeIdBase + "." + symbolName + ".AddressInfo.ArraySize";
                this.m_ServerNodeList.Add(dbArraySizeNodeIDString);
                var dbArraySizeNodeId = new NodeId(dbArraySizeNodeIDString, m_server.InstanceNamespaceIndex);

                var symbolInfo = addressInfoObject.SymbolInfo;

                if (addNodesToNodeManager)
                {
                    // An existing ArraySize node is reused, so only the first call for a symbol
                    // creates it.
                    var nodeOfVariableProperty = m_server.NodeManager.FindInMemoryNode(dbArraySizeNodeId);
                    if (nodeOfVariableProperty == null)
                    {
                        var variableProperty2FolderSettings = new CreateVariableSettings();
                        variableProperty2FolderSettings.ParentNodeId = addressInfoNodeId;
                        variableProperty2FolderSettings.ParentAsOwner = true;
                        variableProperty2FolderSettings.ReferenceTypeId = ReferenceTypeIds.HasProperty;
                        variableProperty2FolderSettings.RequestedNodeId = dbArraySizeNodeId;
                        variableProperty2FolderSettings.BrowseName = new QualifiedName("ArraySize", m_server.TypeNamespaceIndex);
                        variableProperty2FolderSettings.TypeDefinitionId = VariableTypeIds.BaseDataVariableType;
                        variableProperty2FolderSettings.DataType = DataTypeIds.UInt16;
                        variableProperty2FolderSettings.AccessLevel = AccessLevels.CurrentRead;
                        var node = m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, variableProperty2FolderSettings);
                    }
                }
                // Unlike the DBNo method, the value is passed on even when addNodesToNodeManager
                // is false, so a pure update pass still refreshes ArraySize.
                var propertyName = GetPropertyName<uint>(() => addressInfoObject.SymbolInfo.ArraySize);
                SetSymbolChildNodeValue(symbolName, dbArraySizeNodeIDString, "ArraySize", propertyName, addressInfoObject, DataTypeIds.UInt32, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.ArraySize, addNodesToNodeManager);
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSymbolArraySizeNode: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// AddSymbolStringOptionNode
        /// </summary>
        /// <param name="nodeIdBase">nodeIdBase</param>
        /// <param name="symbolName">symbolName</param>
        /// <param name="hwOption">hwOption</param>
        /// <param name="addNodesToNodeManager">addNodesToNodeManager</param>
        /// <returns>True if sucessful.</returns>
        private bool AddSymbolStringOptionNode(string nodeIdBase, string symbolName, uint hwOption, bool addNodesToNodeManager)
        {
            bool success = true;
            try
            {
                // StringOption hangs directly under the symbol node, not under its AddressInfo
                // node.
                var symbolNodeId = new NodeId(nodeIdBase + "." + symbolName, m_server.InstanceNamespaceIndex);

                var stringOptionNodeString = nodeIdBase + "." + symbolName + ".StringOption";
                // The id is recorded before the flag is checked, so it is listed even when no node
                // is created.
                this.m_ServerNodeList.Add(stringOptionNodeString);
                var stringOptionNodeId = new NodeId(stringOptionNodeString, m_server.InstanceNamespaceIndex);

                // There is no FindInMemoryNode check here, unlike the DBNo and ArraySize methods.
                if (addNodesToNodeManager)
                {
                    var hwOptVariable5OFolderSettings = new CreateVariableSettings();
                    hwOptVariable5OFolderSettings.ParentNodeId = symbolNodeId;
                    hwOptVariable5OFolderSettings.ParentAsOwner = true;
                    hwOptVariable5OFolderSettings.ReferenceTypeId = ReferenceTypeIds.HasProperty;
                    hwOptVariable5OFolderSettings.RequestedNodeId = stringOptionNodeId;
                    hwOptVariable5OFolderSettings.BrowseName = new QualifiedName("StringOption", m_server.TypeNamespaceIndex);
                    hwOptVariable5OFolderSettings.TypeDefinitionId = VariableTypeIds.BaseVariableType;
                    hwOptVariable5OFolderSettings.DataType = DataTypeIds.String;
                    hwOptVariable5OFolderSettings.AccessLevel = AccessLevels.CurrentRead;
                    var node = m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, hwOptVariable5OFolderSettings);

                    // The first entry of m_hwoList whose HwoId equals hwOption supplies the text.
                    // When no entry matches, the node is left without a default value and the
                    // method still returns true.
                    var hwoEntry = m_hwoList.Find(X => X.HwoId == hwOption);
                    if (hwoEntry != null)
                        m_server.NodeManager.SetVariableDefaultValue(stringOptionNodeId, new Variant(hwoEntry.HwoName));
                }

            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSymbolStringOptionNode: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
                success = false;
            }
            return success;
        }

        #endregion
        #region UaNodes
        /// <summary>
        /// ReloadConfigFromBGS
        /// </summary>
        /// <param name="nodeIdStringServer">nodeIdStringServer</param>
        /// <returns>True if successful.</returns>
        private bool ReloadConfigFromBGS(string nodeIdStringServer)
        {
            // Returns false when adding server or channel nodes fails or an exception is thrown.
            bool success = true;
            try
            {
                // The list is emptied because the add methods below refill it with every id they
                // create.
                this.m_ServerNodeList.Clear();
                // The session manager is shut down before the node tree is deleted and rebuilt.
                m_server.SessionManager.Shutdown();

                // The recreated server object takes node 1002 of the type namespace as its type
                // definition.
                var serverTypeNodeId = new NodeId(1002u, m_server.TypeNamespaceIndex);
                // The previous server object is deleted so that it can be created again under the
                // same id, m_opcServerNodeID.
                m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, this.m_opcServerNodeID, true);

                // The driver object dictionary is emptied so that AddServerNodes and
                // AddChannelNodes can fill it again from the current configuration.
                this.m_DrvObjectDict.Clear();

                // The server object is placed under the standard Objects folder with an Organizes
                // reference, and its notifier parent is the standard Server object.
                var SOLNENIADrvObject1Settings = new CreateObjectSettings();
                SOLNENIADrvObject1Settings.ParentNodeId = ObjectIds.ObjectsFolder;
                SOLNENIADrvObject1Settings.ReferenceTypeId = ReferenceTypeIds.Organizes;
                SOLNENIADrvObject1Settings.RequestedNodeId = m_opcServerNodeID;
                SOLNENIADrvObject1Settings.BrowseName = new QualifiedName("SOLNENIA-Server", m_server.InstanceNamespaceIndex);
                SOLNENIADrvObject1Settings.TypeDefinitionId = serverTypeNodeId;
                SOLNENIADrvObject1Settings.NotifierParent = ObjectIds.Server;

                // m_ServerNode holds the new object for the rest of the class.
                m_ServerNode = m_server.NodeManager.CreateObject(m_server.DefaultRequestContext, SOLNENIADrvObject1Settings);

                // The methods are attached to the new server object before its child nodes are
                // built.
                AddServerMethodes();

                // The order matters: channel nodes are only attempted after the server nodes were
                // added, and a failure at either step makes the method return false.
                if (AddServerNodes("SOLNENIA-Server", CServerConstants.ROOT_NODE_IDENTIFIER, true))
                {
                    if (AddChannelNodes(CServerConstants.ROOT_NODE_IDENTIFIER, true))
                    {
                        var message = "SOLNENIA UA Server Thread: Reload completed";
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, message);
                        logger.LogInformation(message);
                    }
                    else
                    {
                        var message = "SOLNENIA UA Server Thread: Reload: Failed to add channel nodes!";
                        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, message);
                        this.logger.LogError(message);
                        success = false;
                    }
                }
                else
                {
                    var message = "SOLNENIA UA Server Thread: Reload: Failed to add server nodes!";
                    this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, message);
                    this.logger.LogError(message);
                    success = false;
                }
            }
            catch (Exception ex)
            {
                this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ReloadConfigFromBGS: Exception in Reload! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Walks the ids to add, rebuilds the whole subtree of each driver object once, and then
        /// drops every remaining id that has that object's name as a segment. addedNodes is never
        /// incremented, so the return value is always 0.
        /// </summary>
        private int AddNewNodes(IEnumerable<string> nodeIDsToAdd)
        {
            int addedNodes = 0;

            try
            {
                // The ids are copied into a list because the loop filters and shrinks it as it
                // goes.
                var newNodeIDStringList = nodeIDsToAdd.ToList();
                string[] idCompArr = null;
                int DrvObjectsIndex = -1;
                int idInDrvObjCollIndex = -1;
                string driverObjectName = "";
                string driverObjectCollName = "";

                CICSDrvObjectBase drvObject = null;
                NodeId parentNodeId;

                // Each pass takes the current id off the list, also when it names no driver
                // object, so the list shrinks on every pass.
                while (newNodeIDStringList.Count() > 0)
                {
                    var newNodeIDString = newNodeIDStringList.First();
                    idCompArr = newNodeIDString.Split('.');
                    // The reversed sequence has the same members, so Contains here tests the whole
                    // id. The tests run from Symbols down to Channels. A symbol id also contains
                    // "Channels", so the most specific collection has to win. For example,
                    // "SOLNENIA-Server.Channels.Ch1.Devices.D1" is handled as device "D1".
                    var idCompArrInst = idCompArr.Reverse();

                    if (idCompArrInst.Contains("Symbols"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "Symbols");
                        // A segment has to follow the collection name. An id that ends at
                        // "Symbols" itself matches the branch but rebuilds nothing.
                        if (DrvObjectsIndex != -1 && DrvObjectsIndex + 1 < idCompArr.Length)
                        {
                            idInDrvObjCollIndex = DrvObjectsIndex + 1;
                            // Symbols hang under their owning object, so the owner's name is two
                            // segments before the symbol. For example,
                            // "SOLNENIA-Server.Channels.Ch1.Symbols.S1" gives "Ch1.S1" as the
                            // dictionary key.
                            driverObjectCollName = idCompArr[idInDrvObjCollIndex - 2];
                            var symbolName = idCompArr[idInDrvObjCollIndex];
                            driverObjectName = string.Format("{0}.{1}", driverObjectCollName, symbolName);
                            // Cuts the id back to end at the collection name, e.g.
                            // "SOLNENIA-Server.Channels.Ch1.Symbols", which is the parent for the
                            // rebuild.
                            Array.Resize<string>(ref idCompArr, DrvObjectsIndex + 1);
                            // TryGetValue sets drvObject to null on a miss, so an object found on
                            // an earlier pass is never reused for this id.
                            this.m_DrvObjectDict.TryGetValue(driverObjectName, out drvObject);
                            if (drvObject != null)
                            {
                                parentNodeId = new NodeId(string.Join(".", idCompArr), m_server.InstanceNamespaceIndex);
                                // The symbol is rebuilt from the driver object's handle under the
                                // collection node. The collection name, such as "Ch1", is passed
                                // as the owner's name.
                                this.AddSingleFlatPhysicalSymbolNode(driverObjectCollName, parentNodeId, (uint)drvObject.Handle, symbolName, true);
                            }
                            // The later filter uses the bare symbol name, such as "S1", rather
                            // than the "Ch1.S1" key, because that is the segment that appears in
                            // the pending ids.
                            driverObjectName = symbolName;
                        }
                    }
                    else if (idCompArrInst.Contains("DataBlocks"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "DataBlocks");
                        if (DrvObjectsIndex != -1 && DrvObjectsIndex + 1 < idCompArr.Length)
                        {
                            idInDrvObjCollIndex = DrvObjectsIndex + 1;
                            // For data blocks the dictionary key is the block name alone, such as
                            // "DB5" from "SOLNENIA-Server.Channels.Ch1.DataBlocks.DB5.Value".
                            driverObjectName = idCompArr[idInDrvObjCollIndex];
                            Array.Resize<string>(ref idCompArr, DrvObjectsIndex + 1);
                            this.m_DrvObjectDict.TryGetValue(driverObjectName, out drvObject);
                            if (drvObject != null)
                            {
                                parentNodeId = new NodeId(string.Join(".", idCompArr), m_server.InstanceNamespaceIndex);
                                // The cast throws if the entry under that name is not a data
                                // block. The exception ends the whole loop, so the remaining ids
                                // are not handled.
                                this.AddNodesOfSingleDataBlock(parentNodeId, (CICSDrvDataBlock)drvObject, true);
                            }

                        }
                    }
                    else if (idCompArrInst.Contains("Devices"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "Devices");
                        if (DrvObjectsIndex != -1 && DrvObjectsIndex + 1 < idCompArr.Length)
                        {
                            idInDrvObjCollIndex = DrvObjectsIndex + 1;
                            driverObjectName = idCompArr[idInDrvObjCollIndex];
                            Array.Resize<string>(ref idCompArr, DrvObjectsIndex + 1);
                            this.m_DrvObjectDict.TryGetValue(driverObjectName, out drvObject);
                            if (drvObject != null)
                            {
                                parentNodeId = new NodeId(string.Join(".", idCompArr), m_server.InstanceNamespaceIndex);
                                // The device rebuild creates the device's whole subtree, so its
                                // pending child ids are dropped by the filter below.
                                this.AddNodesOfSingleDevice(parentNodeId, (CICSDrvDevice)drvObject, true);
                            }
                        }
                    }
                    else if (idCompArrInst.Contains("Channels"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "Channels");
                        if (DrvObjectsIndex != -1 && DrvObjectsIndex + 1 < idCompArr.Length)
                        {
                            idInDrvObjCollIndex = DrvObjectsIndex + 1;
                            driverObjectName = idCompArr[idInDrvObjCollIndex];
                            Array.Resize<string>(ref idCompArr, DrvObjectsIndex + 1);
                            this.m_DrvObjectDict.TryGetValue(driverObjectName, out drvObject);
                            if (drvObject != null)
                            {
                                parentNodeId = new NodeId(string.Join(".", idCompArr), m_server.InstanceNamespaceIndex);
                                // A channel rebuild covers everything under the channel, so a
                                // single pending id such as "SOLNENIA-Server.Channels.Ch1.Devices"
                                // drops every other pending id containing the segment "Ch1".
                                this.AddNodesOfSingleChannel(parentNodeId, (CICSDrvChannel)drvObject, true);
                            }
                        }
                    }
                    // driverObjectName is not reset between passes. An id that matches no
                    // collection filters again by the previous name, which removes nothing new.
                    if (!string.IsNullOrEmpty(driverObjectName))
                    {
                        // The name is matched as a whole segment, so "Ch1" keeps the pending ids
                        // of "Ch10".
                        newNodeIDStringList = newNodeIDStringList.Where(item => !item.Split('.').Contains(driverObjectName)).ToList();
                    }
                    // The current id may already be gone after the filter. Remove then simply
                    // returns false.
                    newNodeIDStringList.Remove(newNodeIDString);
                }
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddNewNodes: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
            }

            return addedNodes;
        }

        /// <summary>
        /// Deletes the address space nodes named in the given id strings one at a time and stops at
        /// the first exception. The driver dictionaries are not changed here. removedNodes is never
        /// changed below, so the method returns 0.
        /// </summary>
        private int RemoveOldNodes(IEnumerable<string> nodeIDStringsToRemove)
        {
            int removedNodes = 0;

            try
            {
                string[] idCompArr = null;
                int DrvObjectsIndex = -1;
                int idInDrvObjCollIndex = -1;
                string driverObjectName = "";
                NodeId nodeIdToDelete;
                // The ids are copied into a list that shrinks as nodes are deleted.
                var oldNodeIDStringList = nodeIDStringsToRemove.ToList();

                // DrvObjectsIndex is found anew for each id; an id in none of the collections, or
                // a collection's own id, is deleted on its own.
                while (oldNodeIDStringList.Count() > 0)
                {
                    var oldNodeIDString = oldNodeIDStringList.First();
                    idCompArr = oldNodeIDString.Split('.');
                    var idCompArrInst = idCompArr.Reverse();
                    // The index is reset so that a collection found for the previous id cannot
                    // affect this one.
                    DrvObjectsIndex = -1;

                    if (idCompArrInst.Contains("Symbols"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "Symbols");
                    }
                    else if (idCompArrInst.Contains("DataBlocks"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "DataBlocks");
                    }
                    else if (idCompArrInst.Contains("Devices"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "Devices");
                    }
                    else if (idCompArrInst.Contains("Channels"))
                    {
                        DrvObjectsIndex = Array.IndexOf(idCompArr, "Channels");
                    }
                    // For example, "SOLNENIA-Server.Channels.Ch1.Devices.D1" finds "Devices" at
                    // index 3, and "D1" at index 4 becomes driverObjectName.
                    if (DrvObjectsIndex != -1 && DrvObjectsIndex + 1 < idCompArr.Length)
                    {
                        idInDrvObjCollIndex = DrvObjectsIndex + 1;
                        driverObjectName = idCompArr[idInDrvObjCollIndex];

                        if (idInDrvObjCollIndex == idCompArr.Count())
                        {
                            Array.Resize<string>(ref idCompArr, idInDrvObjCollIndex + 1);
                            nodeIdToDelete = new NodeId(string.Join(".", idCompArr), m_server.InstanceNamespaceIndex);
                            m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDelete, true);
                            oldNodeIDStringList = oldNodeIDStringList.Where(item => !item.Contains(driverObjectName)).ToList();
                        }
                        else
                        {
                            // The id is deleted exactly as given, and only that string leaves the
                            // list.
                            nodeIdToDelete = new NodeId(oldNodeIDString, m_server.InstanceNamespaceIndex);
                            m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDelete, true);
                            var retVal = oldNodeIDStringList.Remove(oldNodeIDString);
                        }
                    }
                    else
                    {
                        // Ids without a collection segment, or ending at the collection name, are
                        // deleted as they stand.
                        m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, new NodeId(oldNodeIDString, m_server.InstanceNamespaceIndex), true);
                        oldNodeIDStringList.Remove(oldNodeIDString);
                    }
                }
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: RemoveOldNodes: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
            }

            return removedNodes;
        }

        /// <summary>
        /// Deletes the node of every channel in m_DrvObjectDict, drops the channel-related
        /// dictionary entries, announces the deletions in a model change event and then rebuilds
        /// all channels through AddChannelNodes. It returns AddChannelNodes' result, or false on an
        /// exception.
        /// </summary>
        private bool ReloadChannels()
        {
            var retVal = true;

            try
            {
                // The channels are picked by the runtime type of their value, so each entry that
                // is a CICSDrvChannel is deleted, whatever its key.
                var channelDict = (from X in this.m_DrvObjectDict where X.Value is CICSDrvChannel select new { X.Key, X.Value }).ToDictionary(X => X.Key, X => X.Value);

                var deletedChannelNodes = new List<InstanceNode>();
                foreach (var drvObject in channelDict.Values)
                {
                    // The node id is built from the channel object's Name, for example
                    // "<root>.Channels.Ch1". It is not built from the dictionary key.
                    var nodeIdToDelete = new NodeId(string.Format("{0}.{1}.{2}", CServerConstants.ROOT_NODE_IDENTIFIER, "Channels", drvObject.Name), m_server.InstanceNamespaceIndex);

                    // The node is looked up before it is deleted so that it can be reported in the
                    // change event. If it is not found, or is not an InstanceNode, a null entry is
                    // added.
                    var node = m_server.NodeManager.FindInMemoryNode(nodeIdToDelete);
                    deletedChannelNodes.Add(node as InstanceNode);

                    m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDelete, true);

                }

                // Keeps only the driver object's "SOLNENIA-Server" entry, which drops devices, data
                // blocks and symbols along with the channels.
                this.m_DrvObjectDict = (from X in this.m_DrvObjectDict where X.Key == "SOLNENIA-Server" select new { X.Key, X.Value }).ToDictionary(X => X.Key, X => X.Value);
                // Entries whose key begins with the root id followed by ".Channels" are removed. A
                // key such as "<root>.Channels.Ch1.Devices.D1.Value" is removed, while
                // "<root>.Status" stays.
                this.m_DrvVariablesDict = (from X in this.m_DrvVariablesDict where !X.Key.StartsWith(CServerConstants.ROOT_NODE_IDENTIFIER + ".Channels") select new { X.Key, X.Value }).ToDictionary(X => X.Key, X => X.Value);

                // One NodeDeleted event covers all removed channels and is sent after every
                // deletion has been made.
                m_server.NodeManager.SendAddressSpaceChangedEvent(deletedChannelNodes, ModelChangeStructureVerbMask.NodeDeleted);

                // The channels are added again as the driver has them now.
                retVal = this.AddChannelNodes(CServerConstants.ROOT_NODE_IDENTIFIER, true);
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ReloadChannels: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// ReloadSymbols
        /// </summary>
        /// <param name="driverObjectNodeId">driverObjectNodeId</param>
        /// <returns>True if successful.</returns>
        private bool ReloadSymbols(NodeId driverObjectNodeId)
        {
            bool success = true;
            try
            {
                CICSDrvObjectsWhSymbolList driverOject = null;
                var nodeIdString = string.Empty;
                var driverObjectName = string.Empty;

                // FindInMemoryNode can return null for an unknown id. The DisplayName access below
                // then throws, which is caught and returns false.
                var drvObjNode = this.m_server.NodeManager.FindInMemoryNode(driverObjectNodeId);
                // Each key is turned into a LocalizedText and compared with the node's display
                // name. First throws when nothing matches, so that case also ends in the catch and
                // returns false, not in the else branch.
                var tmpDrvObjectDict = m_DrvObjectDict.Where(X => (LocalizedText)X.Key == (drvObjNode as InstanceNode).DisplayName).First();
                if (!(string.IsNullOrEmpty(tmpDrvObjectDict.Key)) && tmpDrvObjectDict.Value != null)
                {
                    // The as cast yields null for an object without a symbol list. The Name access
                    // then throws and the method returns false.
                    driverOject = tmpDrvObjectDict.Value as CICSDrvObjectsWhSymbolList;
                    // A failed update is only logged. success stays true in that case.
                    if (!this.UpdateAllSymbolNodesOfDriverObject(driverOject, driverOject.Name, driverObjectNodeId))
                    {
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ReloadSymbols: UpdateAllSymbolNodesOfDriverObject() returned error!");
                    }
                }
                else
                {
                    // This path runs only for a matched entry with an empty key or a null value,
                    // and the method still returns true.
                    parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ReloadSymbols: Driver object not in object dictionary!");
                }
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ReloadSymbols: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// ReloadSymbols
        /// </summary>
        /// <param name="driverObjectName">driverObjectName</param>
        /// <returns>True if successful.</returns>
        private bool ReloadSymbols(string driverObjectName)
        {
            bool success = true;
            try
            {
                CICSDrvObjectsWhSymbolList driverOject = null;

                // The key must match exactly. First throws when no entry matches, which is caught
                // and returns false.
                var tmpDrvObjectDict = m_DrvObjectDict.Where(X => X.Key == driverObjectName).First();
                // An entry with an empty key or a null value leaves success true with nothing
                // updated.
                if (!(string.IsNullOrEmpty(tmpDrvObjectDict.Key)) && tmpDrvObjectDict.Value != null)
                {
                    driverOject = tmpDrvObjectDict.Value as CICSDrvObjectsWhSymbolList;
                    // The node id is taken from the object's Tag, which has to have been set to a
                    // NodeId when the node was built. The update result is returned.
                    success = UpdateAllSymbolNodesOfDriverObject(driverOject, driverOject.Name, driverOject.Tag as NodeId);
                }
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ReloadSymbols: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ex, ex.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// ReloadSingleSymbol
        /// </summary>
        /// <param name="parentNodeId">parentNodeId</param>
        /// <param name="symbolNodeId">symbolNodeId</param>
        /// <returns>True if successful.</returns>
        private bool ReloadSingleSymbol(NodeId parentNodeId, NodeId symbolNodeId)
        {

            // The driver object whose node is the parent re-syncs the symbol node.
            var tmpDrvObjectDict = m_DrvObjectDict.FirstOrDefault(X => parentNodeId.Equals(X.Value.Tag));
            // FirstOrDefault yields a pair with a null Value when no object's Tag equals
            // parentNodeId, and the type test then fails. This method has no try block, so
            // exceptions from the lookup or the update reach the caller.
            if (tmpDrvObjectDict.Value is CICSDrvObjectsWhSymbolList)
            {
                // The dictionary key is passed as the object's name here, whereas
                // ReloadSymbols(string) passes the object's Name property.
                return this.UpdateSingleSymbolNodeOfDriverObject((CICSDrvObjectsWhSymbolList)tmpDrvObjectDict.Value, tmpDrvObjectDict.Key, parentNodeId, symbolNodeId);
            }
            parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ReloadSingleSymbol: Driver object not in object dictionary!");
            return false;
        }

        #endregion // UaNodes
    }
}
