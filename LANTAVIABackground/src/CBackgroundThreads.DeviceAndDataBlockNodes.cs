/*
 * Builds the server's OPC UA address space for driver devices and their data blocks, and binds
 * node ids to driver properties. A device becomes an object whose type is picked from its
 * channel's CommWay. Its property categories become variables through AddDriverObjectNodes, its
 * symbols are handed on, and its data blocks are built the same way under a DataBlocks folder.
 * Every NodeId string built here is appended to m_ServerNodeList, even when addNodesToNodeManager
 * is false; in that case no nodes are created and only address info is attached to the computed
 * ids. Each method catches its own exceptions, logs them to the log viewer and logger, and returns
 * false.
 */
using System;
using System.Collections.Generic;
using GalvaVan.LANTAVIA_SRV_UA;

namespace LANTAVIA.Background
{
    public partial class CBackgroundThreads
    {
        #region OPCUA Server Thread relevant methods
        /// <summary>
        ///   Adding all UA Server nodes of a single device
        /// </summary>
        private bool AddNodesOfSingleDevice(UnifiedAutomation.UaBase.NodeId nodeIdDevicesFolder, LANTAVIADrvClassLibrary.CICSDrvDevice device, bool addNodesToNodeManager)
        {
            // Only the outer catch sets this to false. A StatusException caught by the inner
            // handler is logged, but the method still returns true.
            bool success = true;

            try
            {
                UnifiedAutomation.UaBase.NodeId nodeIdSub = null;

                // Node ids are dot-joined paths; a folder identifier "Devices" and a device named
                // "Pump1" give "Devices.Pump1". The cast requires the folder NodeId to carry a
                // string identifier, otherwise the outer catch turns the InvalidCastException into
                // a false return.
                string nodeIdStringDevice = (string)nodeIdDevicesFolder.Identifier + "." + device.Name;
                //  We add the device node to node list
                m_ServerNodeList.Add(nodeIdStringDevice);
                // The device id lives in the instance namespace, while the browse names created
                // below use the type namespace.
                UnifiedAutomation.UaBase.NodeId nodeIdDevice = new UnifiedAutomation.UaBase.NodeId(nodeIdStringDevice, m_server.InstanceNamespaceIndex);

                // The device object keeps its own NodeId in Tag; this happens before the type
                // check, so it is set even when no nodes are created.
                device.Tag = nodeIdDevice;

                UnifiedAutomation.UaBase.NodeId typeIdNode = null;
                // Maps the channel's communication way to a numeric object type id in the type
                // namespace. Any CommWay not listed leaves typeIdNode null.
                switch (device.Channel.CommWay)
                {
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eREMOTE_ACCESS:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eSERIAL:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eETHERNET_UDPBROADCAST:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eETHERNET_UDPUNICAST:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eETHERNET_TCPCLIENT:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eUACLIENT:
                        typeIdNode = new UnifiedAutomation.UaBase.NodeId(1040u, m_server.TypeNamespaceIndex);
                        break;

                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eNIXDORF_FLORENCE:
                        typeIdNode = new UnifiedAutomation.UaBase.NodeId(1046u, m_server.TypeNamespaceIndex);
                        break;

                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eSiemensISO:
                        typeIdNode = new UnifiedAutomation.UaBase.NodeId(1047u, m_server.TypeNamespaceIndex);
                        break;
                }

                // With no type id the device gets no nodes and no categories, yet its id has
                // already been added to m_ServerNodeList and the method still returns true.
                if (typeIdNode != null)
                {
                    try
                    {
                        // Create a request to create all nodes of a single device
                        if (addNodesToNodeManager)
                        {
                            // The device object is owned by the folder, linked to it with an
                            // Organizes reference, and reports events through the folder as
                            // notifier parent. Creating an id that already exists raises a
                            // StatusException handled below.
                            UnifiedAutomation.UaServer.CreateObjectSettings createRequest = new UnifiedAutomation.UaServer.CreateObjectSettings
                            {
                                ParentNodeId = nodeIdDevicesFolder,
                                ParentAsOwner = true,
                                ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.Organizes,
                                RequestedNodeId = nodeIdDevice,
                                BrowseName = new UnifiedAutomation.UaBase.QualifiedName(device.Name, m_server.TypeNamespaceIndex),
                                TypeDefinitionId = typeIdNode,
                                NotifierParent = nodeIdDevicesFolder
                            };

                            //  Creates nodes for the given device and its child objects 
                            m_server.NodeManager.CreateObject(m_server.DefaultRequestContext, createRequest);
                        }

                        string nodeIdString = string.Empty;
                        string category = "";


                        ///// We need that to be prepared by the driver before
                        //  First we get the driver channel configuration and statistic XML strings to enhance the property lists ...
                        device.GetPropertyValues("Configuration");
                        device.GetPropertyValues("Statistics");

                        //  Root categoty OPC UA Nodes
                        //  WE CANNOT SET AGENTS TO THE NodeId(nodeIdStringDevice ... because the Siemens protocol driver of SOLNENIA is not able to handle two bulk write commands in parallel, so using other NodeIds / ReferenceIds
                        //  Now, we add the channels child nodes of the root categorie to the node manager
                        category = "Root";
                        // The Root category uses the device node itself as parent and the device
                        // id as base, so its variables sit directly under "Devices.Pump1" rather
                        // than in a subfolder.
                        AddDriverObjectNodes(device, device.Name, nodeIdDevice, nodeIdStringDevice, category, addNodesToNodeManager);

                        //  Configuration categoty OPC UA Nodes ...
                        //  First we add the folder nodes:
                        //  WE CANNOT SET AGENTS TO THE NodeId(nodeIdStringDevice + "."+ category to , ...) because the Siemens protocol driver of SOLNENIA is not able to handle two bulk write commands in parallel, so using other NodeIds / ReferenceIds
                        category = "PrimarySettings";
                        // Each category gets id device + "." + category, e.g.
                        // "Devices.Pump1.PrimarySettings". No folder node is created here; its
                        // NodeId is only recorded and passed as the parent of the category's
                        // variables.
                        nodeIdString = nodeIdStringDevice + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(device, device.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "BackupSettings";
                        nodeIdString = nodeIdStringDevice + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(device, device.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "ConfigurationTotals";
                        nodeIdString = nodeIdStringDevice + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(device, device.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);


                        //  Statistics categoty OPC UA Nodes
                        //  First we add the folder nodes:
                        //  WE CANNOT SET AGENTS TO THE NodeId(nodeIdStringDevice + "."+ category to , ...) because the Siemens protocol driver of SOLNENIA is not able to handle two bulk write commands in parallel, so using other NodeIds / ReferenceIds
                        category = "CommunicationTotals";   
                        // The statistics categories repeat the same pattern. Together with the
                        // configuration ones, that makes seven category folders after Root, each
                        // built from the device id and the category name.
                        nodeIdString = nodeIdStringDevice + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(device, device.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "Performance";
                        nodeIdString = nodeIdStringDevice + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(device, device.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "Redundancy";
                        nodeIdString = nodeIdStringDevice + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(device, device.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "ConnectionErrorInfo";
                        nodeIdString = nodeIdStringDevice + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(device, device.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);


                        ///// The driver objects have their own object folder
                        // Then we add all drivers object folders:
                        nodeIdString = nodeIdStringDevice + ".Symbols";
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        // Symbol nodes for the device are added synchronously here, under
                        // "Devices.Pump1.Symbols". This differs from data blocks, whose symbols
                        // are added on a background task.
                        AddDriverObjectSymbolNodes(device, device.Name, string.Empty, true, nodeIdSub, nodeIdString, addNodesToNodeManager);


                        /////  Data Source connected OPC UA Variable Nodes (Data Blocks)
                        AddDataBlockNodes(nodeIdStringDevice, device, addNodesToNodeManager);
                    }
                    catch (UnifiedAutomation.UaBase.StatusException e)
                    {
                        // A duplicate node id is reported to both the log viewer and the logger
                        // with the device name and id. Any other status code goes only to the
                        // logger.
                        if (e.StatusCode == UnifiedAutomation.UaBase.StatusCodes.BadNodeIdExists)
                        {
                            string msg = string.Format("SOLNENIA UA Server Thread: Device '{0}': Node Id '{1}' is already assigned to another agent!", device.Name, nodeIdDevice.Identifier);
                            parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, msg);
                            logger.LogError(msg);
                        }
                        else
                        {
                            // Neither branch of this handler changes success, so a failed
                            // CreateObject still yields a true return.
                            logger.LogException(e);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any other exception, including the string cast above, ends the method with
                // success = false. The return values of AddDriverObjectNodes and AddDataBlockNodes
                // are not checked by this method.
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddNodesOfSingleDevice: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);

                success = false;
            }


            return success;
        }

        /// <summary>
        /// Creates the DataBlocks folder id under the device, registers each data block of the
        /// device in m_DrvObjectDict, and builds its nodes. Returns false only if an exception
        /// escapes the loop.
        /// </summary>
        private bool AddDataBlockNodes(string nodeIdStringDevice, LANTAVIADrvClassLibrary.CICSDrvDevice device, bool addNodesToNodeManager)
        {
            bool success = true;

            try
            {
                // Create first a device node folder for the data blocks
                UnifiedAutomation.UaBase.NodeId nodeIdDatablocks = new UnifiedAutomation.UaBase.NodeId(nodeIdStringDevice + ".DataBlocks", m_server.InstanceNamespaceIndex);
                // The folder id is "<device id>.DataBlocks", e.g. "Devices.Pump1.DataBlocks", and
                // is recorded even when no nodes are added.
                m_ServerNodeList.Add(nodeIdDatablocks.Identifier.ToString());
                if (addNodesToNodeManager)
                {
                    // The folder is configured through SetVariableConfiguration with 0u and a
                    // marker string rather than created with CreateObject; this only happens when
                    // nodes are being added.
                    m_server.NodeManager.SetVariableConfiguration(nodeIdDatablocks, 0u, "DatablocksFolder");
                }

                // Called before DataBlockList is read in the loop below.
                device.GetDataBlockList();
                foreach (LANTAVIADrvClassLibrary.CICSDrvDataBlock dataBlock in device.DataBlockList)
                {
                    // m_DrvObjectDict is keyed by data block name and shared across devices. The
                    // first block with a given name stays registered, and later blocks with the
                    // same name are not stored, but their nodes are still built.
                    if (!m_DrvObjectDict.ContainsKey(dataBlock.Name))
                    {
                        m_DrvObjectDict.Add(dataBlock.Name, dataBlock);
                    }

                    // The result is not checked, so one failing data block does not stop the loop
                    // over the remaining blocks.
                    AddNodesOfSingleDataBlock(nodeIdDatablocks, dataBlock, addNodesToNodeManager);
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddDataBlockNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);

                success = false;
            }

            return success;
        }

        /// <summary>
        /// Builds one data block's object node, its category variables and its symbols under the
        /// DataBlocks folder, mirroring AddNodesOfSingleDevice with data block categories. Returns
        /// false only when an exception reaches the outer catch.
        /// </summary>
        private bool AddNodesOfSingleDataBlock(UnifiedAutomation.UaBase.NodeId nodeIdDataBlocksFolder, LANTAVIADrvClassLibrary.CICSDrvDataBlock dataBlock, bool addNodesToNodeManager)
        {
            bool success = true;
            UnifiedAutomation.UaBase.NodeId nodeIdSub = null;

            try
            {
                // For example, folder "Devices.Pump1.DataBlocks" and block "DB1" give
                // "Devices.Pump1.DataBlocks.DB1". As with devices, the folder identifier must be a
                // string for the cast.
                string nodeIdStringDataBlock = (string)nodeIdDataBlocksFolder.Identifier + "." + dataBlock.Name;
                //  We add the data block node to node list
                m_ServerNodeList.Add(nodeIdStringDataBlock);
                UnifiedAutomation.UaBase.NodeId nodeIdDataBlock = new UnifiedAutomation.UaBase.NodeId(nodeIdStringDataBlock, m_server.InstanceNamespaceIndex);

                dataBlock.Tag = nodeIdDataBlock;

                UnifiedAutomation.UaBase.NodeId typeIdNode = null;
                // The type is chosen from the owning device's channel. Only two groups of CommWay
                // values are listed here; any other value, such as eSiemensISO, leaves typeIdNode
                // null and the block gets no nodes.
                switch (dataBlock.Device.Channel.CommWay)
                {
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eREMOTE_ACCESS:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eSERIAL:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eETHERNET_UDPBROADCAST:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eETHERNET_UDPUNICAST:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eETHERNET_TCPCLIENT:
                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eUACLIENT:
                        typeIdNode = new UnifiedAutomation.UaBase.NodeId(1064u, m_server.TypeNamespaceIndex);
                        break;

                    case LANTAVIADrvClassLibrary.CICSDrvChannel.ECommWay_t.eNIXDORF_FLORENCE:
                        typeIdNode = new UnifiedAutomation.UaBase.NodeId(1067u, m_server.TypeNamespaceIndex);
                        break;
                }

                if (typeIdNode != null)
                {
                    try
                    {
                        // Create a request to create all nodes of a single data block
                        if (addNodesToNodeManager)
                        {
                            UnifiedAutomation.UaServer.CreateObjectSettings createRequest = new UnifiedAutomation.UaServer.CreateObjectSettings
                            {
                                ParentNodeId = nodeIdDataBlocksFolder,
                                ParentAsOwner = true,
                                ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.Organizes,
                                RequestedNodeId = nodeIdDataBlock,
                                BrowseName = new UnifiedAutomation.UaBase.QualifiedName(dataBlock.Name, m_server.TypeNamespaceIndex),
                                TypeDefinitionId = typeIdNode,
                                NotifierParent = nodeIdDataBlocksFolder
                            };

                            //  Creates nodes for the given data block and its child objects 
                            m_server.NodeManager.CreateObject(m_server.DefaultRequestContext, createRequest);
                        }

                        string nodeIdString = string.Empty;
                        string category = "";


                        ///// We need that to be prepared by the driver before
                        //  First we get the driver channel configuration and statistic XML strings to enhance the property lists ...
                        dataBlock.GetPropertyValues("Configuration");
                        dataBlock.GetPropertyValues("Statistics");

                        //  Root categoty OPC UA Nodes
                        category = "Root";
                        // Root properties of the data block hang directly under the data block
                        // node.
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdDataBlock, nodeIdStringDataBlock, category, addNodesToNodeManager);

                        //  Now we add the channels child nodes of the root categorie to the node manager

                        //  Configuration categoty OPC UA Nodes ...
                        //  First we add the folder nodes:
                        category = "AddressSettings";
                        // Category folder ids follow "<data block id>.<category>", e.g.
                        // "Devices.Pump1.DataBlocks.DB1.AddressSettings", and are only recorded
                        // and passed on as parents.
                        nodeIdString = nodeIdStringDataBlock + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "PollSettings";
                        nodeIdString = nodeIdStringDataBlock + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "Status";
                        nodeIdString = nodeIdStringDataBlock + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "Others";
                        nodeIdString = nodeIdStringDataBlock + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "Logging";
                        nodeIdString = nodeIdStringDataBlock + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);


                        //  Statistics categoty OPC UA Nodes
                        //  First we add the folder nodes:
                        category = "Performance";
                        nodeIdString = nodeIdStringDataBlock + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);
                        category = "CommunicationTotals";
                        nodeIdString = nodeIdStringDataBlock + "." + category;
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(dataBlock, dataBlock.Name, nodeIdSub, nodeIdString, category, addNodesToNodeManager);


                        ///// The driver objects have their own object folder
                        // Then we add all drivers object folders:
                        nodeIdString = nodeIdStringDataBlock + ".Symbols";
                        m_ServerNodeList.Add(nodeIdString);
                        nodeIdSub = new UnifiedAutomation.UaBase.NodeId(nodeIdString, m_server.InstanceNamespaceIndex);
                        // Symbol nodes are built on a thread-pool task that is not awaited. This
                        // method can therefore return, and write its "All nodes added" message,
                        // before those nodes exist. Exceptions inside the task are not seen by the
                        // catch blocks here. The lambda captures nodeIdSub and nodeIdString, which
                        // are not reassigned after this line.
                        System.Threading.Tasks.Task.Run(() => AddDataBlockSymbolNodesAsync(dataBlock, dataBlock.Name, string.Empty, true, nodeIdSub, nodeIdString, addNodesToNodeManager));
                    }
                    catch (UnifiedAutomation.UaBase.StatusException e)
                    {
                        // Only a duplicate id is reported, and only to the log viewer; other
                        // status codes go to the logger. Either way success stays true.
                        if (e.StatusCode == UnifiedAutomation.UaBase.StatusCodes.BadNodeIdExists)
                        {
                            parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, string.Format("SOLNENIA UA Server Thread: DataBlock '{0}': Node Id '{1}' is already assigned to another agent!", dataBlock.Name, nodeIdDataBlock.Identifier));
                        }
                        else
                        {
                            logger.LogException(e);
                        }
                    }
                }

                // Written whenever no exception reached the outer catch, including when the
                // CommWay had no type and nothing was created.
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.information, string.Format("Data block{0}: All nodes added", dataBlock.Name));
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddNodesOfSingleDataBlock: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);

                success = false;
            }


            return success;
        }

        /// <summary>
        /// Reads the properties of one category from the driver object and, for each one with a
        /// supported type, builds a node id "&lt;nodeIdBase&gt;.&lt;browse name&gt;". Depending on
        /// the flags, it creates a variable and attaches address info through the two
        /// SetPropertyAddressInfo methods. If the driver reports failure, the error is logged and
        /// true is still returned.
        /// </summary>
        private bool AddDriverObjectNodes(LANTAVIADrvClassLibrary.CICSDrvObjectBase drvobject, string driverObjectName, UnifiedAutomation.UaBase.NodeId parentNodeId, string nodeIdBase, string category, bool addNodesToNodeManager)
        {
            bool success = true;

            try
            {
                List<string> properties = null;
                List<string> descriptions = null;
                List<string> browseNames = null;
                List<Type> types = null;
                List<bool> requireds = null;
                List<bool> readOnlys = null;

                string fullBrowseName = string.Empty;
                string nodeIdNameString = string.Empty;
                // The driver fills parallel lists, one entry per property, with name, description,
                // browse name, CLR type, required flag and read-only flag.
                if (drvobject.GetPropertiesOfOpcUaCategory(category, out properties, out descriptions, out browseNames, out types, out requireds, out readOnlys))
                {
                    // If any of these three lists is null, no nodes are made and the method
                    // returns true.
                    if (properties != null && browseNames != null && types != null)
                    {
                        int i = 0;
                        UnifiedAutomation.UaBase.NodeId dataType = null;
                        foreach (string propertyString in properties)
                        {
                            // Browse name and description are looked up by the position of the
                            // property string, while the type and flags below use the running
                            // counter i; both follow the properties list order.
                            fullBrowseName = browseNames[properties.IndexOf(propertyString)];
                            nodeIdNameString = descriptions[properties.IndexOf(propertyString)];
                            // The CLR type's short name selects the OPC UA data type. For example,
                            // a float property has Name "Single" and maps to Float; a null result
                            // means the type is unsupported.
                            dataType = GetDataTypeNodeIdFormTypeName(types[i].Name);
                            if (dataType != null)
                            {
                                // Create the OPC-UA variable node at the servers address space
                                UnifiedAutomation.UaBase.NodeId nodeIdUANode = new UnifiedAutomation.UaBase.NodeId(nodeIdBase + "." + fullBrowseName, m_server.InstanceNamespaceIndex);
                                // The id is recorded before any node exists, so m_ServerNodeList
                                // holds it even if creation later fails.
                                m_ServerNodeList.Add(nodeIdUANode.Identifier.ToString());
                                // The current value is read from the driver for every supported
                                // property, but it is only passed on to
                                // SetPropertyAddressInfoAtPropertyNode.
                                object propertyValue = drvobject.GetPropertyValueIntern(propertyString);

                                if (addNodesToNodeManager)
                                {
                                    // A variable is created only when both the driver's required
                                    // flag from the list and IsPropertyRequired are true. For all
                                    // other properties, no node is created here and only address
                                    // info is attached to the id.
                                    if (requireds[i] && drvobject.IsPropertyRequired(propertyString))
                                    {
                                        // The nodes for required values have to be generated only once, other wise you are not able to connect to the server
                                        if (m_server.NodeManager.FindInMemoryNode(nodeIdUANode) == null)
                                        {
                                            UnifiedAutomation.UaServer.CreateVariableSettings uaVar;
                                            // The two settings differ only in their type
                                            // definition: BaseDataVariableType for read-only
                                            // entries and PropertyType for the others.
                                            if (readOnlys[i])
                                            {
                                                //  Create an OPC UA variable for readonly values 
                                                uaVar = new UnifiedAutomation.UaServer.CreateVariableSettings
                                                {
                                                    ParentNodeId = parentNodeId,
                                                    ParentAsOwner = true,
                                                    ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.HasProperty,
                                                    RequestedNodeId = nodeIdUANode,
                                                    BrowseName = new UnifiedAutomation.UaBase.QualifiedName(fullBrowseName, m_server.TypeNamespaceIndex),
                                                    TypeDefinitionId = UnifiedAutomation.UaBase.VariableTypeIds.BaseDataVariableType,
                                                    DataType = dataType,
                                                    AccessLevel = UnifiedAutomation.UaBase.AccessLevels.CurrentRead
                                                };
                                            }
                                            else
                                            {
                                                //  Create an OPC UA property for writeable values 
                                                uaVar = new UnifiedAutomation.UaServer.CreateVariableSettings
                                                {
                                                    ParentNodeId = parentNodeId,
                                                    ParentAsOwner = true,
                                                    ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.HasProperty,
                                                    RequestedNodeId = nodeIdUANode,
                                                    BrowseName = new UnifiedAutomation.UaBase.QualifiedName(fullBrowseName, m_server.TypeNamespaceIndex),
                                                    TypeDefinitionId = UnifiedAutomation.UaBase.VariableTypeIds.PropertyType,
                                                    DataType = dataType,
                                                    AccessLevel = UnifiedAutomation.UaBase.AccessLevels.CurrentRead
                                                };
                                            }

                                            // Create the variable node 
                                            m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, uaVar);
                                        }
                                        else
                                        {
                                            //  Set the property address information, only values are set
                                            SetPropertyAddressInfoAtPropertyNode(nodeIdUANode, dataType, driverObjectName, propertyString, nodeIdNameString, fullBrowseName, propertyValue, false);
                                        }
                                    }

                                    // Runs for every property while nodes are being added, whether
                                    // or not a node was just created. For an existing required
                                    // writeable node, this makes a second call, with true, after
                                    // the false call above.
                                    if (readOnlys[i])
                                    {
                                        // Set the property address information at the readonly variable node
                                        SetPropertyAddressInfoAtVariableNode(nodeIdUANode, dataType, driverObjectName, propertyString, nodeIdNameString, fullBrowseName);
                                    }
                                    else
                                    {
                                        //  Set the property address information at the writeable variable node
                                        SetPropertyAddressInfoAtPropertyNode(nodeIdUANode, dataType, driverObjectName, propertyString, nodeIdNameString, fullBrowseName, propertyValue, true);
                                    }
                                }
                                else
                                {
                                    //  Do not generate new nodes, set just defs in existing own nodes
                                    SetPropertyAddressInfoAtPropertyNode(nodeIdUANode, dataType, driverObjectName, propertyString, nodeIdNameString, fullBrowseName, propertyValue, false);
                                }
                            }
                            else
                            {
                                // The unsupported type name is only reported to the log viewer;
                                // the property is skipped but the loop continues.
                                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, string.Format("SOLNENIA UA Server Thread: data type '{0}' not yet supported!'", types[i].Name));
                            }

                            // The counter is advanced for skipped properties too, so types,
                            // requireds and readOnlys stay aligned with the properties list.
                            ++i;
                        }
                    }
                }
                else
                {
                    // Reports the driver's last error string when the category query fails;
                    // success is left true.
                    string msg = string.Format("SOLNENIA UA Server Thread: HFBDRV caused an exception '{0}'", m_solneniaDrv.LastErrorString);
                    parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, msg);
                    logger.LogError(msg);
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddDriverObjectNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);

                success = false;
            }


            return success;
        }

        /// <summary>
        /// Translates a CLR type name into an OPC UA DataType NodeId. Built-in scalars map to the
        /// standard ids, and the listed driver enumeration names map to custom ids resolved against
        /// the server's namespace URIs. Any other name, UInt16 included, returns null, and the
        /// caller logs it as unsupported.
        /// </summary>
        private UnifiedAutomation.UaBase.NodeId GetDataTypeNodeIdFormTypeName(string dataTypeName)
        {
            UnifiedAutomation.UaBase.NodeId dataType = null;
            switch (dataTypeName)
            {
                case "String":
                    dataType = UnifiedAutomation.UaBase.DataTypeIds.String;
                    break;
                case "Byte":
                    dataType = UnifiedAutomation.UaBase.DataTypeIds.Byte;
                    break;
                case "Int16":
                    dataType = UnifiedAutomation.UaBase.DataTypeIds.Int16;
                    break;
                case "UInt32":
                    dataType = UnifiedAutomation.UaBase.DataTypeIds.UInt32;
                    break;
                case "Int32":
                    dataType = UnifiedAutomation.UaBase.DataTypeIds.Int32;
                    break;
                case "Boolean":
                    dataType = UnifiedAutomation.UaBase.DataTypeIds.Boolean;
                    break;
                case "Single":
                    dataType = UnifiedAutomation.UaBase.DataTypeIds.Float;
                    break;
                // Enumeration ids are resolved through NamespaceUris at call time, so the server's
                // namespaces must be registered before this is called.
                case "EBlockWriteModeNum_t":
                    dataType = GalvaVan.LANTAVIA_SRV_UA.DataTypeIds.LantaviaEnumBlockWriteMode.ToNodeId(this.m_server.NamespaceUris);
                    break;
                case "ELog2FileNum_t":
                    dataType = GalvaVan.LANTAVIA_SRV_UA.DataTypeIds.SOLNENIAEnumDBLogging.ToNodeId(this.m_server.NamespaceUris);
                    break;
                case "EMemArea_t":
                    dataType = GalvaVan.LANTAVIA_SRV_UA.DataTypeIds.LantaviaEnumMemAreasPhys.ToNodeId(this.m_server.NamespaceUris);
                    break;
                case "EDataTypeNum_t":
                    dataType = GalvaVan.LANTAVIA_SRV_UA.DataTypeIds.LantaviaEnumDataTypesPhysS7.ToNodeId(this.m_server.NamespaceUris);
                    break;
                case "EByteOrderNum_t":
                    dataType = GalvaVan.LANTAVIA_SRV_UA.DataTypeIds.SOLNENIAEnumByteOrder_Fieldbus.ToNodeId(this.m_server.NamespaceUris);
                    break;
                // The null result makes AddDriverObjectNodes log the type name and skip the
                // property.
                default:
                    dataType = null;
                    break;
            }



            return dataType;
        }

        /// <summary>
        /// Creates a variable data source object of the scalar type matching the data type id,
        /// initialized to zero, false or an empty string, then attaches it with the driver object
        /// and property names to the node. AddDriverObjectNodes passes the property description as
        /// drvProperyName. Returns false only on an exception.
        /// </summary>
        private bool SetPropertyAddressInfoAtVariableNode(UnifiedAutomation.UaBase.NodeId nodeId, UnifiedAutomation.UaBase.NodeId dataTypeNodeId, string driverObjectName, string propertyName, string drvProperyName, string browseName)
        {
            bool success = true;

            GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo propertyInfo = null;
            try
            {
                // Only numeric identifiers match a case. A string, Guid or other identifier
                // becomes 0, which matches no case and is logged by the default branch.
                switch ((dataTypeNodeId.Identifier as uint?) ?? 0u)
                {
                    case UnifiedAutomation.UaBase.DataTypes.String:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.String, new UnifiedAutomation.UaBase.Variant(string.Empty), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case UnifiedAutomation.UaBase.DataTypes.Byte:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.Byte, new UnifiedAutomation.UaBase.Variant((byte)0), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case UnifiedAutomation.UaBase.DataTypes.UInt16:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.UInt16, new UnifiedAutomation.UaBase.Variant((ushort)0), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case UnifiedAutomation.UaBase.DataTypes.Int16:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.Int16, new UnifiedAutomation.UaBase.Variant((short)0), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case UnifiedAutomation.UaBase.DataTypes.UInt32:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.UInt32, new UnifiedAutomation.UaBase.Variant((uint)0), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case UnifiedAutomation.UaBase.DataTypes.Int32:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.Int32, new UnifiedAutomation.UaBase.Variant(0), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case UnifiedAutomation.UaBase.DataTypes.Boolean:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.Boolean, new UnifiedAutomation.UaBase.Variant(false), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case UnifiedAutomation.UaBase.DataTypes.Float:
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.Float, new UnifiedAutomation.UaBase.Variant((float)0), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    // Custom enumeration data types
                    case 3037:
                    case 3039:
                    case 3041:
                    case 3045:
                    case 3050:
                    case 3053:
                        // Each of these numeric enumeration type ids is backed by an Int32 data
                        // source with initial value 0.
                        propertyInfo = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyAddressInfo(this.CreateOPCUAVariableDataSourceObject(nodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.Int32, new UnifiedAutomation.UaBase.Variant(0), false), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    // An unknown type is logged to both the viewer and the logger, leaves
                    // propertyInfo null so nothing is attached, and the method still returns true.
                    default:
                        string msg = string.Format("SetPropertyAddressInfoAtVariableNode{0}: data type {1} not yet supported!", propertyName, dataTypeNodeId.Identifier);
                        parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, msg);
                        logger.LogError(msg);
                        break;
                }

                // Attaches the address info only when a case above produced one; the call passes
                // 2u, while the DataBlocks folder setup in AddDataBlockNodes passes 0u.
                if (propertyInfo != null)
                {
                    m_server.NodeManager.SetVariableConfiguration(nodeId, 2u, propertyInfo);
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetPropertyAddressInfoAtVariableNode: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);

                success = false;
            }

            return success;
        }

        #endregion
    }
}
