/*
 * Builds the OPC UA address-space nodes for driver symbols and the value holders behind them.
 * ParseIOAddressAtDrv turns an I/O address string into an address-info object that carries the
 * driver's symbol description. The two Set methods take such an object, create or reuse a symbol
 * object under a folder node, add child branches that depend on the data type, and bind a "Value"
 * variable whose user data is that address-info object. They record the identifiers they touch in
 * m_ServerNodeList. Of the Create methods, the variable and property variants cache their holders
 * per node identifier in lock-guarded dictionaries, while the process variant makes a new holder
 * on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANTAVIA.Background
{
    /// <summary>
    /// Hintergrundaufgaben ausführen z. B. OPC UA Server
    /// </summary>
    public partial class CBackgroundThreads
    {
        /// <summary>
        /// Flat layout: the symbol object sits directly under the given folder. When
        /// addNodesToNodeManager is false, nothing new is created; the existing Value node only
        /// gets its user data pointed at the new address-info object, which rebinds in-memory nodes
        /// after a reparse. Returns false when symbol info is missing, when the type definition
        /// cannot be resolved, or when an exception occurs, and each of these paths writes to both
        /// the log viewer and the logger.
        /// </summary>
        private bool SetSingleFlatPhysicalSymbolNode(string symbolsFolderIdentifier, UnifiedAutomation.UaBase.NodeId symbolsFolderNodeId, string symbolName, GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject, bool addNodesToNodeManager)
        {
            bool functionReturnValue = true;

            try
            {
                UnifiedAutomation.UaBase.NodeId typeDefinitionId;
                UnifiedAutomation.UaServer.CreateObjectSettings createObjectSettings;
                UnifiedAutomation.UaBase.TypeInfo symbolTypeInfo;
                UnifiedAutomation.UaBase.NodeId symbolNodeId;
                string sErrMsg;

                // Example: folder "Plant.Symbols" and symbol "Temp1" give the string identifier
                // "Plant.Symbols.Temp1" in the instance namespace; the browse name set below uses
                // the type namespace instead.
                symbolNodeId = new UnifiedAutomation.UaBase.NodeId(symbolsFolderIdentifier + "." + symbolName, m_server.InstanceNamespaceIndex);

                // The containment check keeps the identifier from being listed twice when the same
                // symbol is processed again.
                if (!m_ServerNodeList.Contains(symbolNodeId.Identifier.ToString()))
                    m_ServerNodeList.Add(symbolNodeId.Identifier.ToString());

                //(1) Configure base symbol node ---------------------//
                if (addressInfoObject.SymbolInfo != null && addressInfoObject.SymbolInfo.AddressType != default(LANTAVIADrvClassLibrary.EAddressType))
                {
                    // A null type definition is logged below, but the value-node steps that follow
                    // still run, so the method can return false after having configured nodes.
                    typeDefinitionId = GetSymbolTypeDefinitionId(addressInfoObject);
                    if (typeDefinitionId != null)
                    {
                        if (addNodesToNodeManager)
                        {
                            // Skipping nodes that already exist means a repeated add pass leaves
                            // the object alone; the child branches and the Value node below are
                            // still configured again.
                            if (m_server.NodeManager.FindInMemoryNode(symbolNodeId) == null) //don't readd existing nodes
                            {
                                // The object is linked to the folder by an Organizes reference and
                                // takes the requested identifier, so later lookups by
                                // "<folder>.<symbol>" find it.
                                createObjectSettings = new UnifiedAutomation.UaServer.CreateObjectSettings()
                                {
                                    ParentNodeId = symbolsFolderNodeId,
                                    ParentAsOwner = true,
                                    ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.Organizes,
                                    RequestedNodeId = symbolNodeId,
                                    BrowseName = new UnifiedAutomation.UaBase.QualifiedName(symbolName, m_server.TypeNamespaceIndex),
                                    TypeDefinitionId = typeDefinitionId
                                };

                                m_server.NodeManager.CreateObject(m_server.DefaultRequestContext, createObjectSettings);
                                // The SignalCond.Name and SignalCond.Description nodes are removed
                                // right after the object is instantiated from its type, so the new
                                // object exposes neither; this only happens for freshly created
                                // objects.
                                var nodeIdToDel = new UnifiedAutomation.UaBase.NodeId(symbolsFolderIdentifier + "." + symbolName + ".SignalCond.Name", m_server.InstanceNamespaceIndex);
                                m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDel, true);

                                nodeIdToDel = new UnifiedAutomation.UaBase.NodeId(symbolsFolderIdentifier + "." + symbolName + ".SignalCond.Description", m_server.InstanceNamespaceIndex);
                                m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDel, true);
                            }
                        }
                    }
                    else
                    {
                        // The message names the symbol so the log shows which one had no type
                        // definition.
                        sErrMsg = String.Format("SOLNENIA UA Server Thread: Symbol '{0}': Type definition missing!", symbolName);
                        parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, sErrMsg);
                        logger.LogError(sErrMsg);
                        functionReturnValue = false;
                    }

                    //(2) Configure Value Node ---------------------//
                    //Create typeInfo objects for each data type
                    symbolTypeInfo = new UnifiedAutomation.UaBase.TypeInfo(UnifiedAutomation.UaBase.BuiltInType.Variant, UnifiedAutomation.UaBase.ValueRanks.Scalar);
                    // The driver data type picks one of three layouts: sysByteBin1 becomes
                    // Boolean, sysChar255Asc becomes a scalar String, and every other type is
                    // treated as analog and mapped by the type-mapping helper. symbolTypeInfo
                    // starts as a scalar Variant so it holds a value even when no case assigns it.
                    switch ((LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType)
                    {
                        case LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t.sysByteBin1: //--- Digital I/O

                            //Set branch nodes
                            if (ServerService.CGalleVio.IDO_App_GP.ValueNodesOnly == false)
                            {
                                // With ValueNodesOnly false the physical address branch is added
                                // under the symbol; with it true the branch is skipped here, and
                                // the AddressSettings and SignalConditioning nodes are deleted
                                // further below.
                                SetSymbolPhysAddressInfoNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                            }

                            if (addNodesToNodeManager == true)
                            {
                                //Create an object of the returned type
                                if (addressInfoObject.SymbolInfo.ValueType == LANTAVIADrvClassLibrary.EValueType.arr)
                                {
                                    // An arr value type gives a Boolean array; any other value
                                    // type gives a scalar Boolean.
                                    symbolTypeInfo = UnifiedAutomation.UaBase.TypeInfo.Arrays.Boolean;
                                }
                                else
                                {
                                    symbolTypeInfo = UnifiedAutomation.UaBase.TypeInfo.Scalars.Boolean;
                                }

                                // The process value holder is keyed to the symbol object's
                                // identifier, not to the Value node, and starts with an empty
                                // Variant and HasValue false.
                                addressInfoObject.Value = CreateDrvProcessDataSourceObject(symbolNodeId, symbolTypeInfo, new UnifiedAutomation.UaBase.Variant());
                            }

                            break;
                        case LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t.sysChar255Asc: //--- Error / Last executed order

                            if (ServerService.CGalleVio.IDO_App_GP.ValueNodesOnly == false)
                            {
                                SetSymbolPhysAddressInfoNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                                // A non-zero HardwareOption adds a string option node; zero adds
                                // none.
                                if (addressInfoObject.SymbolInfo.HardwareOption != 0)
                                {
                                    AddSymbolStringOptionNode(symbolsFolderIdentifier, symbolName, addressInfoObject.SymbolInfo.HardwareOption, addNodesToNodeManager);
                                }
                            }

                            if (addNodesToNodeManager == true)
                            {
                                symbolTypeInfo = UnifiedAutomation.UaBase.TypeInfo.Scalars.String;
                                // The String case passes the String type directly and starts from
                                // an empty string rather than an empty Variant.
                                addressInfoObject.Value = CreateDrvProcessDataSourceObject(symbolNodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.String, new UnifiedAutomation.UaBase.Variant(String.Empty));
                            }

                            break;
                        default: //--- Analog I/O

                            if (ServerService.CGalleVio.IDO_App_GP.ValueNodesOnly == false)
                            {
                                SetSymbolPhysAddressInfoNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                                // Analog symbols also get signal conditioning nodes, which the
                                // digital and string cases never receive in the flat layout.
                                SetSymbolSignalCondNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                            }
                            if (addNodesToNodeManager == true)
                            {
                                //Create an object of the returned type
                                symbolTypeInfo = GalvaVan.LANTAVIA_SRV_UA.CTypeMapping.MapDriverDataTypeToUADataType((LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType, addressInfoObject.SymbolInfo.ValueType);
                                // The mapping takes both the data type and the value type into
                                // account, so the holder's type follows whether the symbol is
                                // scalar or an array.
                                addressInfoObject.Value = CreateDrvProcessDataSourceObject(symbolNodeId, symbolTypeInfo, new UnifiedAutomation.UaBase.Variant());
                            }
                            break;
                    } //switch ((LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType)

                    //Set value node
                    if (addNodesToNodeManager == true)
                    {
                        //Apply the new configuration to the variable node:
                        UnifiedAutomation.UaBase.VariableNode variableNode = m_server.NodeManager.SetVariableConfiguration(symbolNodeId, new UnifiedAutomation.UaBase.QualifiedName("Value", m_server.TypeNamespaceIndex), 2, addressInfoObject);
                        // SetVariableConfiguration receives the symbol identifier, the browse name
                        // "Value", the number 2 and the address-info object; the variable node it
                        // returns is registered and then adjusted by the following steps.
                        if (!m_ServerNodeList.Contains(variableNode.NodeId.Identifier.ToString()))
                            m_ServerNodeList.Add(variableNode.NodeId.Identifier.ToString());


                        // The node's DataType comes from the type chosen in the switch, so it
                        // matches the value holder created there.
                        variableNode.DataType = UnifiedAutomation.UaBase.TypeUtils.GetDataTypeId(symbolTypeInfo);
                        variableNode.UserData = addressInfoObject;
                        
                        // Access level follows the memory area: Inp gets 3, which in OPC UA
                        // access-level bits is CurrentRead plus CurrentWrite; Outp gets
                        // CurrentRead only; any other area keeps the level left by the
                        // configuration call.
                        if (addressInfoObject.SymbolInfo.MemArea == LANTAVIADrvClassLibrary.CICSDrvDataBlock.EMemArea_t.Inp)
                        {
                            variableNode.AccessLevel = 3;
                        }
                        else if (addressInfoObject.SymbolInfo.MemArea == LANTAVIADrvClassLibrary.CICSDrvDataBlock.EMemArea_t.Outp)
                        {
                            variableNode.AccessLevel = UnifiedAutomation.UaBase.AccessLevels.CurrentRead;
                        }

                        // The value holder copies the node's access level so both report the same
                        // rights.
                        addressInfoObject.Value.AccessLevel = variableNode.AccessLevel;

                        // ArrayDimensions gets one entry: 0 for a scalar, otherwise the array
                        // size, so ArraySize 8 yields [8].
                        if (addressInfoObject.SymbolInfo.ValueType == LANTAVIADrvClassLibrary.EValueType.scal)
                        {
                            variableNode.ArrayDimensions.Add(0);
                        }
                        else
                        {
                            variableNode.ArrayDimensions.Add(addressInfoObject.SymbolInfo.ArraySize);
                        }
                    }
                    else
                    { 
                        //Set the node user data
                        var sNodeIdentifier = symbolsFolderIdentifier + "." + symbolName + ".Value";

                        // The Value identifier is rebuilt as "<folder>.<symbol>.Value", for
                        // example "Plant.Symbols.Temp1.Value", and recorded even if no such node
                        // is found.
                        if (!m_ServerNodeList.Contains(sNodeIdentifier))
                            m_ServerNodeList.Add(sNodeIdentifier);

                        var nodeUsrDat = m_server.NodeManager.FindInMemoryNode(new UnifiedAutomation.UaBase.NodeId(sNodeIdentifier, m_server.InstanceNamespaceIndex)) as UnifiedAutomation.UaBase.VariableNode;
                        // If no in-memory Value node exists, or the node is not a variable node,
                        // the rebind is skipped without any message.
                        if (nodeUsrDat != null)
                        {
                            nodeUsrDat.UserData = addressInfoObject;
                        }
                    }

                    // In value-only mode, the AddressSettings and SignalConditioning branches are
                    // deleted from the node manager and their identifiers removed from the list;
                    // this runs in both the add pass and the rebind pass.
                    if (ServerService.CGalleVio.IDO_App_GP.ValueNodesOnly == true)
                    {
                        var sNodeIdentifier = symbolsFolderIdentifier + "." + symbolName + ".AddressSettings";

                        m_ServerNodeList.Remove( sNodeIdentifier );

                        var nodeIdToDel = new UnifiedAutomation.UaBase.NodeId(sNodeIdentifier, m_server.InstanceNamespaceIndex);
                        m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDel, true);

                        sNodeIdentifier = symbolsFolderIdentifier + "." + symbolName + ".SignalConditioning";

                        m_ServerNodeList.Remove(sNodeIdentifier);

                        nodeIdToDel = new UnifiedAutomation.UaBase.NodeId(sNodeIdentifier, m_server.InstanceNamespaceIndex);
                        m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDel, true);
                    }
                }
                else
                { 
                    // Reached when SymbolInfo is null or its AddressType is the enum default;
                    // nothing is created for the symbol.
                    sErrMsg = String.Format("SOLNENIA UA Server Thread: Symbol '{0}': Symbol information missing or incomplete", symbolName);
                    parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, sErrMsg);
                    logger.LogError(sErrMsg);
                    functionReturnValue = false;
                }
            }
            catch (Exception exc)
            {
                // An exception ends processing of this symbol: the viewer gets a short notice and
                // the logger gets the exception with its stack trace.
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSingleFlatPhysicalSymbolNode: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                functionReturnValue = false;
            }

            return functionReturnValue;
        }
        /// <summary>
        /// Defines hierarchical, non-flat, nodeset structure for TIA 
        /// metadata definitions
        /// </summary>
        private bool SetSingleHierachicalLeafSymbolNode(bool addNode, string symbolsFolderIdentifier, UnifiedAutomation.UaBase.NodeId symbolsFolderNodeId, string symbolName, GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject, bool addNodesToNodeManager)
        {
            // Unlike the flat variant, addNode decides on its own whether the symbol object is
            // created. The branch and value-node steps run whenever SymbolInfo is present, with no
            // AddressType check and no ValueNodesOnly switch.
            bool functionReturnValue = true;

            try
            {
                UnifiedAutomation.UaBase.NodeId typeDefinitionId;
                UnifiedAutomation.UaServer.CreateObjectSettings createObjectSettings;
                UnifiedAutomation.UaBase.TypeInfo symbolTypeInfo;
                UnifiedAutomation.UaBase.ObjectNode baseSymbolObject = null;

                var symbolNodeId = new UnifiedAutomation.UaBase.NodeId(symbolsFolderIdentifier + "." + symbolName, m_server.InstanceNamespaceIndex);

                // The symbol identifier is added to the list without first checking whether it is
                // already present.
                m_ServerNodeList.Add(symbolNodeId.Identifier.ToString());

                //(1) Configure base symbol node ---------------------//
                if (addNode)
                {
                    // The object is only created when both addNode and addNodesToNodeManager are
                    // true; in every other case baseSymbolObject stays null.
                    if (addNodesToNodeManager == true)
                    { 
                        typeDefinitionId = GetSymbolTypeDefinitionId(addressInfoObject);

                        createObjectSettings = new UnifiedAutomation.UaServer.CreateObjectSettings()
                        {
                            ParentNodeId = symbolsFolderNodeId,
                            ParentAsOwner = true,
                            ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.Organizes,
                            RequestedNodeId = symbolNodeId,
                            BrowseName = new UnifiedAutomation.UaBase.QualifiedName(symbolName, m_server.TypeNamespaceIndex),
                            TypeDefinitionId = typeDefinitionId
                        };

                        // The created object is kept because its NodeId keys the process value
                        // holders set in step (2).
                        baseSymbolObject = m_server.NodeManager.CreateObject(m_server.DefaultRequestContext, createObjectSettings);
                        // As in the flat layout, the SignalCond.Name and SignalCond.Description
                        // nodes are removed from the freshly created object.
                        var nodeIdToDel = new UnifiedAutomation.UaBase.NodeId(symbolsFolderIdentifier + "." + symbolName + ".SignalCond.Name", m_server.InstanceNamespaceIndex);
                        m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDel, true);

                        nodeIdToDel = new UnifiedAutomation.UaBase.NodeId(symbolsFolderIdentifier + "." + symbolName + ".SignalCond.Description", m_server.InstanceNamespaceIndex);
                        m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeIdToDel, true);
                    }
                }

                //(2) Configure Value Node ---------------------//
                if (addressInfoObject.SymbolInfo != null)
                {
                    // Every data type gets the address branch through
                    // SetSymbolTiaAddressInfoNodes; arr value types also get an array-size node,
                    // except in the String case, which never adds one.
                    switch ((LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType)
                    {
                        case LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t.sysByteBin1: //--- Digital I/O

                            //Set branch nodes
                            SetSymbolTiaAddressInfoNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                            
                            if (addressInfoObject.SymbolInfo.ValueType == LANTAVIADrvClassLibrary.EValueType.arr)
                            {
                                SetSymbolArraySizeNode(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager );
                            }

                            // baseSymbolObject is only non-null when both flags were true in step
                            // (1), and these nested checks require exactly that before its NodeId
                            // is read.
                            if (addNode == true)
                            {
                                if (addNodesToNodeManager == true)
                                {
                                    //Create an object of the returned type
                                    if (addressInfoObject.SymbolInfo.ValueType == LANTAVIADrvClassLibrary.EValueType.arr)
                                    { 
                                        // arr gives a Boolean array; any other value type gives a
                                        // scalar Boolean, the same as in the flat layout.
                                        symbolTypeInfo = UnifiedAutomation.UaBase.TypeInfo.Arrays.Boolean;
                                    }
                                    else
                                    {
                                        symbolTypeInfo = UnifiedAutomation.UaBase.TypeInfo.Scalars.Boolean;
                                    }
                                
                                    addressInfoObject.Value = CreateDrvProcessDataSourceObject(baseSymbolObject.NodeId, symbolTypeInfo, new UnifiedAutomation.UaBase.Variant());
                                }
                            }
                            break;
                        case LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t.sysChar255Asc: //--- Error / Last executed order

                            SetSymbolTiaAddressInfoNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                            
                            // A zero HardwareOption means no string option node is added.
                            if (addressInfoObject.SymbolInfo.HardwareOption != 0)
                            {
                                AddSymbolStringOptionNode(symbolsFolderIdentifier, symbolName, addressInfoObject.SymbolInfo.HardwareOption, addNodesToNodeManager);
                            }

                            if (addNode == true)
                            {
                                if (addNodesToNodeManager == true)
                                {
                                    // String symbols start from an empty string value keyed to the
                                    // symbol object's identifier.
                                    addressInfoObject.Value = CreateDrvProcessDataSourceObject(baseSymbolObject.NodeId, UnifiedAutomation.UaBase.TypeInfo.Scalars.String, new UnifiedAutomation.UaBase.Variant(String.Empty));
                                }
                            }
                            break;
                        default: //--- Analog I/O
                            SetSymbolTiaAddressInfoNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                            if (addressInfoObject.SymbolInfo.ValueType == LANTAVIADrvClassLibrary.EValueType.arr)
                            {
                                SetSymbolArraySizeNode(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);
                            }
                            // Signal conditioning nodes are added for analog types only, after the
                            // address and array-size branches.
                            SetSymbolSignalCondNodes(symbolsFolderIdentifier, symbolName, addressInfoObject, addNodesToNodeManager);

                            if (addNode == true)
                            {
                                if (addNodesToNodeManager == true)
                                {
                                    //Create an object of the returned type
                                    symbolTypeInfo = GalvaVan.LANTAVIA_SRV_UA.CTypeMapping.MapDriverDataTypeToUADataType((LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType, addressInfoObject.SymbolInfo.ValueType);

                                    // The holder's type comes from the same driver-to-UA mapping
                                    // the flat layout uses.
                                    addressInfoObject.Value = CreateDrvProcessDataSourceObject(baseSymbolObject.NodeId, symbolTypeInfo, new UnifiedAutomation.UaBase.Variant());
                                }
                            }
                            break;
                    } //switch ((LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType)
					//Set value node
					if (addNodesToNodeManager == true)
					{
						//Apply the new configuration to the variable node:
						UnifiedAutomation.UaBase.VariableNode variableNode = m_server.NodeManager.SetVariableConfiguration(symbolNodeId, new UnifiedAutomation.UaBase.QualifiedName("Value", m_server.TypeNamespaceIndex), 2, addressInfoObject);
                        // This runs whenever addNodesToNodeManager is true, whatever addNode is;
                        // only the list entry and the user data are set, and data type, access
                        // level and array dimensions are left as the configuration call returns
                        // them.
                        m_ServerNodeList.Add(variableNode.NodeId.Identifier.ToString());
                        variableNode.UserData = addressInfoObject;
					}
                    else
                    { 
                        // Without the node manager, only the "<folder>.<symbol>.Value" identifier
                        // is recorded; unlike the flat layout, no existing node is given the new
                        // address-info object.
                        m_ServerNodeList.Add(symbolsFolderIdentifier + "." + symbolName + ".Value");
                    }
                }
                else
                {
                    // Only a null SymbolInfo reaches this branch.
                    string sErrMsg = String.Format("SOLNENIA UA Server Thread: Symbol '{0}': Symbol information missing", symbolName);
                    parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, sErrMsg);
                    logger.LogError(sErrMsg);
                    functionReturnValue = false;
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSingleHierachicalLeafSymbolNode: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                functionReturnValue = false;
            }

            return functionReturnValue;
        }

        private bool ParseIOAddressAtDrv(string addressIdentifier, string ioAddressString, out GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject)
        {
            // Asks the driver to parse the address string into a symbol description and wraps it
            // in a new address-info object named by addressIdentifier. If the driver rejects the
            // string, the method returns false without logging and leaves addressInfoObject null;
            // an exception is logged and also returns false.
            bool functionReturnValue = true;
            
            //Address information object to populate with driver information
            addressInfoObject = null;

            // The symbol object is passed by reference so the driver can fill it in place.
            LANTAVIADrvClassLibrary.CICSDrvSymbol drvSymbolInfo = new LANTAVIADrvClassLibrary.CICSDrvSymbol();;

            //the IO address of the symbols are checked
            try
            {
                // On success the address-info object carries both the parsed symbol and the name
                // of its memory area.
                if (m_solneniaDrv.ParseAddressString(ioAddressString, ref drvSymbolInfo))
                {
                    string sMemAreaString;
                    // The memory-area enum value is looked up in reverse in the name dictionary to
                    // get its name; the success flag of TryGetKey is not checked.
                    LANTAVIADrvClassLibrary.CICSDrvDataBlock.MemArea_Name2EnumDictionary.TryGetKey(drvSymbolInfo.MemArea, out sMemAreaString);

                    addressInfoObject = new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo(addressIdentifier) { SymbolInfo = drvSymbolInfo, MemAreaString = sMemAreaString };
                }
                else
                {
                    functionReturnValue = false;
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ParseIOAddressAtDrv: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                functionReturnValue = false;
            }

            return functionReturnValue;
        }

        private GalvaVan.LANTAVIA_SRV_UA.CDrvPropertyValueOfScalarType CreateOPCUAVariableDataSourceObject(UnifiedAutomation.UaBase.NodeId dataNodeId, UnifiedAutomation.UaBase.TypeInfo typeInfo, UnifiedAutomation.UaBase.Variant value, bool isValid = false)
        {
            // Returns the cached variable value holder for the node's identifier and creates it on
            // the first request. Because the cache is keyed only by identifier, later calls for
            // the same node get the first holder back and their typeInfo, value and isValid
            // arguments have no effect.
            GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyValue returnObject = null;

            try
            {
                // The key is the identifier's string form, for example "Plant.Symbols.Temp1".
                var key = string.Format("{0}", dataNodeId.Identifier.ToString());
                // Holding the lock across the check and the add means two calls to this method for
                // the same key get the same holder.
                lock (m_DrvVariablesDict)
                {
                    if (!m_DrvVariablesDict.ContainsKey(key))
                    {
                        returnObject = new GalvaVan.LANTAVIA_SRV_UA.CDrvPropertyValueOfScalarType()
                        {
                            PropertyType = GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyValue.EPropertyType.driverObjectVar,
                            TypeInfo = typeInfo,
                            Timestamp = DateTime.UtcNow,
                            Status = UnifiedAutomation.UaBase.StatusCode.Good,
                            AccessLevel = UnifiedAutomation.UaBase.AccessLevels.CurrentRead,
                            Value = value,
                            HasValue = isValid
                        };

                        // The new holder starts with status Good, read-only access and the current
                        // UTC time, and HasValue follows isValid, which defaults to false.
                        m_DrvVariablesDict.Add(key, returnObject);
                    }
                    else
                    {
                        m_DrvVariablesDict.TryGetValue(key, out returnObject);
                    }
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: CreateOPCUAVariableDataSourceObject: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(exc, exc.StackTrace);
            } 
            // The dictionary holds base-typed values, so the as cast yields null if the cached
            // entry is a different subtype; if an exception occurs before returnObject is
            // assigned, null is returned as well.
            return returnObject as GalvaVan.LANTAVIA_SRV_UA.CDrvPropertyValueOfScalarType;
        }


        private GalvaVan.LANTAVIA_SRV_UA.CDrvPropertyValueOfScalarType CreateOPCUAPropertyDataSourceObject(UnifiedAutomation.UaBase.NodeId dataNodeId, UnifiedAutomation.UaBase.TypeInfo typeInfo, UnifiedAutomation.UaBase.Variant value)
        {
            // Uses the same caching scheme as the variable variant, but in a separate dictionary
            // and with property type driverObjectProp, so a variable and a property with the same
            // identifier do not collide.
            GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyValue returnObject = null;

            try
            {
                var key = string.Format("{0}", dataNodeId.Identifier.ToString());
                lock (m_DrvPropertiesDict)
                {
                    if (!m_DrvPropertiesDict.ContainsKey(key))
                    {
                        // HasValue is derived from the value itself: a null Variant gives false,
                        // any other value gives true.
                        bool isValid = !value.IsNull;

                        returnObject = new GalvaVan.LANTAVIA_SRV_UA.CDrvPropertyValueOfScalarType()
                        {
                            PropertyType = GalvaVan.LANTAVIA_SRV_UA.CHFBDrvPropertyValue.EPropertyType.driverObjectProp,
                            TypeInfo = typeInfo,
                            Timestamp = DateTime.UtcNow,
                            Status = UnifiedAutomation.UaBase.StatusCode.Good,
                            AccessLevel = UnifiedAutomation.UaBase.AccessLevels.CurrentRead,
                            Value = value,
                            HasValue = isValid
                        };

                        m_DrvPropertiesDict.Add(key, returnObject);
                    }
                    else
                    {
                        // An existing entry is returned unchanged; the new value is not written
                        // into it.
                        m_DrvPropertiesDict.TryGetValue(key, out returnObject);
                    }
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: CreateOPCUAPropertyDataSourceObject: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(exc, exc.StackTrace);
            }

            return returnObject as GalvaVan.LANTAVIA_SRV_UA.CDrvPropertyValueOfScalarType;
        }


        private GalvaVan.LANTAVIA_SRV_UA.CDrvProcessValueOfScalarType CreateDrvProcessDataSourceObject(UnifiedAutomation.UaBase.NodeId dataNodeId, UnifiedAutomation.UaBase.TypeInfo typeInfo, UnifiedAutomation.UaBase.Variant value, bool isValid = false)
        {
            // Builds a new process value holder on every call with no caching, and the caller
            // stores it on the address-info object.
            GalvaVan.LANTAVIA_SRV_UA.CDrvProcessValueOfScalarType returnObject = null;

            try
            {
                returnObject = new GalvaVan.LANTAVIA_SRV_UA.CDrvProcessValueOfScalarType()
                {
                    NodeIdentifier = (string)dataNodeId.Identifier,
                    TypeInfo = typeInfo,
                    Timestamp = DateTime.UtcNow,
                    Status = UnifiedAutomation.UaBase.StatusCode.Good,
                    AccessLevel = UnifiedAutomation.UaBase.AccessLevels.CurrentRead,
                    Value = value,
                    HasValue = isValid
                };
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: CreateDrvProcessDataSourceObject: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(exc, exc.StackTrace);
            }

            // Returns null only when construction threw; otherwise the holder starts with status
            // Good, read-only access, the current UTC time, and HasValue set from isValid.
            return returnObject;
        }

    }
}
