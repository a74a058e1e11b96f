/*
 * Builds and refreshes OPC UA variable nodes that expose a driver symbol's address settings,
 * shared-memory address info and signal-conditioning parameters. Each per-symbol method composes
 * string node ids under nodeIdBase.symbolName and records them in m_ServerNodeList. It passes each
 * value to SetSymbolChildNodeValue, which calls SetPropertyAddressInfoAtPropertyNode to coerce the
 * value to the node's data type. The addNodesToNodeManager flag selects one of two passes: with
 * true, address info objects are created and attached to nodes, and signal-conditioning variables
 * are created or deleted; with false, only the value inside the already attached address info
 * object is replaced. So a create pass must have run for a node before its values can be
 * refreshed. Every method catches its own exceptions, logs a short notice to the log viewer and
 * the details to the logger, and reports failure by returning false instead of throwing.
 */
using LANTAVIADrvClassLibrary;
using ServerService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using GalvaVan.LANTAVIA_SRV_UA;

namespace LANTAVIA.Background
{
    /// <summary>
    /// Util class for the hardfacebus and OPC-UA server interface
    /// </summary>
    public partial class CBackgroundThreads
    {
        /// <summary>
        /// Configures the address info object associated with an NodeId property node providing SOLNENIA access info
        /// </summary>
        /// <param name="nodeId"></param>
        private Boolean SetPropertyAddressInfoAtPropertyNode(NodeId nodeId, NodeId dataTypeNodeId, string driverObjectName, string propertyName, string drvProperyName, string browseName, object currentValue, Boolean createAddressInfoObject)
        {
            // Stays true even when the data type falls to the unsupported default case; only an
            // exception caught below turns it false.
            Boolean bSuccess = true; // we set it false only if somthing went wrong
            // Remains null unless a supported type case runs with createAddressInfoObject true,
            // and a null here means no configuration is attached to the node later on.
            CHFBDrvPropertyAddressInfo solneniaPropertyAddressInfoObject = null;
            try
            {
                // Keeps Variant.Null when the data type reaches the default case, and in update
                // mode that null variant is what gets assigned to the existing scalar value object
                // below.
                Variant valueAsVariant = Variant.Null;
                // Only numeric identifiers can match the cases below; a string, GUID or opaque
                // identifier maps to 0, reaches the default case and is logged as unsupported.
                UInt32 dataTypeId = (dataTypeNodeId.Identifier is UInt32) ? (UInt32)dataTypeNodeId.Identifier : 0;
                // Every supported case follows one pattern: coerce currentValue to the CLR type
                // matching the OPC UA scalar, wrap it in a Variant of that scalar type, and in
                // create mode build the address info object around a data source object created
                // for nodeId.
                switch (dataTypeId)
                {
                    case DataTypes.String:
                        // GetType throws NullReferenceException when currentValue is null, so a
                        // null value ends in the catch block and a false result for every data
                        // type.
                        if (currentValue.GetType() != typeof(string))
                        {
                            // Non-string values are turned into text, e.g. the int 42 becomes
                            // "42".
                            currentValue = Convert.ToString(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.String);
                        // The data source object is created only in create mode; update mode uses
                        // just valueAsVariant further down.
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.String, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.Byte:
                        if (currentValue.GetType() != typeof(byte))
                        {
                            // Convert.ToByte throws OverflowException for out-of-range numbers
                            // such as 300 and FormatException for non-numeric strings; both end in
                            // the catch block and a false result.
                            currentValue = Convert.ToByte(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.Byte);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.Byte, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.SByte:
                        if (currentValue.GetType() != typeof(sbyte))
                        {
                            // Range is -128 to 127, so an input of 200 throws OverflowException
                            // and the method returns false.
                            currentValue = Convert.ToSByte(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.SByte);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.SByte, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.UInt16:
                        if (currentValue.GetType() != typeof(UInt16))
                        {
                            // A negative number such as -1 throws OverflowException here, as does
                            // anything above 65535.
                            currentValue = Convert.ToUInt16(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.UInt16);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.UInt16, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.Int16:
                        if (currentValue.GetType() != typeof(Int16))
                        {
                            // Range is -32768 to 32767; 40000 throws OverflowException.
                            currentValue = Convert.ToInt16(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.Int16);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.Int16, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.UInt32:
                        if (currentValue.GetType() != typeof(uint))
                        {
                            // A negative input such as -5 throws OverflowException and the method
                            // returns false.
                            currentValue = Convert.ToUInt32(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.UInt32);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.UInt32, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.Int32:
                        if (currentValue.GetType() != typeof(int))
                        {
                            // Values outside the Int32 range, e.g. a long of 3000000000, throw
                            // OverflowException.
                            currentValue = Convert.ToInt32(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.Int32);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.Int32, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.Boolean:
                        if (currentValue.GetType() != typeof(bool))
                        {
                            // Nonzero numbers become true and zero false; strings must read "True"
                            // or "False" in any letter case, otherwise FormatException is thrown.
                            currentValue = Convert.ToBoolean(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.Boolean);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.Boolean, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.Float:
                        if (currentValue.GetType() != typeof(float))
                        {
                            // A double such as 0.1 is rounded to the nearest float, so the value
                            // exposed can differ slightly from the driver's double.
                            currentValue = Convert.ToSingle(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.Float);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.Float, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    case DataTypes.Double:
                        if (currentValue.GetType() != typeof(double))
                        {
                            // Double is the data type used for the EGU and raw range variables
                            // created in SetSymbolSignalCondNodes.
                            currentValue = Convert.ToDouble(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.Double);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.Double, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    // handle all enums as int32s
                    case 3016:
                    case 3037:
                    case 3039:
                    case 3041:
                    case 3045:
                    case 3047:
                    case 3050:
                    case 3052:
                    case 3053:
                    case 3054:
                        // These listed data type identifiers share the Int32 path: a value boxed
                        // as an enum is converted to its underlying number by Convert.ToInt32 and
                        // exposed as an Int32 scalar.
                        if (currentValue.GetType() != typeof(int))
                        {
                            currentValue = Convert.ToInt32(currentValue);
                        }
                        valueAsVariant = new Variant(currentValue, TypeInfo.Scalars.Int32);
                        if (createAddressInfoObject)
                            solneniaPropertyAddressInfoObject = new CHFBDrvPropertyAddressInfo(CreateOPCUAPropertyDataSourceObject(nodeId, TypeInfo.Scalars.Int32, valueAsVariant), driverObjectName, propertyName, drvProperyName, browseName);
                        break;

                    default:
                        // In create mode the node is left without an address info object, and the
                        // method still returns true because bSuccess is untouched here.
                        string msg = String.Format("SetPropertyAddressInfoAtVariableNode{0}: data type {1} not yet supported!", propertyName, dataTypeNodeId.Identifier);
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, msg);
                        logger.LogError(msg);
                        break;
                }

                // Create mode attaches the new object as the node's variable configuration; update
                // mode instead reaches the object already attached to the node and replaces its
                // value, which is why a create pass must come first for the same nodeId.
                if (createAddressInfoObject)
                {
                    // Attached only when a supported type produced an object, so an unsupported
                    // type leaves any previous configuration as it was.
                    if (solneniaPropertyAddressInfoObject != null)
                        m_server.NodeManager.SetVariableConfiguration(nodeId, Attributes.NodeId, solneniaPropertyAddressInfoObject);
                }
                else
                {
                    // we need to set the new value to the existing address info object
                    UnifiedAutomation.UaServer.NodeAttributeHandle nodeAttributeHandle;
                    // The handle's UserData is where the object attached in create mode is found;
                    // if the lookup does not return Good, nothing is updated and the method still
                    // returns true.
                    if (m_server.NodeManager.GetNodeHandle(m_server.DefaultRequestContext, nodeId, Attributes.Value, out nodeAttributeHandle) == StatusCodes.Good)
                    {
                        // UserData of any other type, or null, skips the update silently.
                        if ((nodeAttributeHandle.UserData as CHFBDrvPropertyAddressInfo) != null)
                        {
                            // var is the value object held by the address info object attached in
                            // create mode.
                            CHFBDrvPropertyValue var = (nodeAttributeHandle.UserData as CHFBDrvPropertyAddressInfo).Value;
                            // Only scalar value objects receive the new variant; other
                            // CHFBDrvPropertyValue kinds are left unchanged.
                            if (var is CDrvPropertyValueOfScalarType)
                            {
                                (var as CDrvPropertyValueOfScalarType).Value = valueAsVariant;
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                // Short notice for the log viewer; the full exception and its stack trace go to
                // the logger on the next line.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetPropertyAddressInfoAtPropertyNode: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Derives the child node id from the parent id string and browse name, and the driver
        /// object name from the parent address info object plus symbolName, then delegates to
        /// SetPropertyAddressInfoAtPropertyNode and returns its result. Example: parent
        /// "Root.Sym1.AddressInfo" with browse name "ShMemOffset" gives node id
        /// "Root.Sym1.AddressInfo.ShMemOffset", and DrvObjectName "Drv" with symbolName "Sym1"
        /// gives object name "Drv.Sym1".
        /// </summary>
        private Boolean SetSymbolChildNodeValue(string symbolName, string nodeIdStringParent, string adressInfoValueBrowseName, string addressInfoPropertyName,
            CHFBDrvProcessDataAddressInfo parentValueAddressInfoObject, NodeId dataTypeNodeId,
            CHFBDrvPropertyValue.EPropertyType propertyType, object currentValue, Boolean addNodesToNodeManager)
        {
            // Reflects the delegated call's result unless an exception is thrown in this method
            // itself, e.g. reading DrvObjectName from a null parentValueAddressInfoObject.
            Boolean bSuccess = true;

            // propertyChild
            try
            {
                String nodeIdStringValueChild = "";
                NodeId nodeIdValueParent = new NodeId(nodeIdStringParent, m_server.InstanceNamespaceIndex);
                nodeIdStringValueChild = nodeIdStringParent + "." + adressInfoValueBrowseName; ;
                // Registers the child id once, so repeated update passes over the same symbol find
                // it present and add no duplicate.
                if (!m_ServerNodeList.Contains(nodeIdStringValueChild))
                {
                    m_ServerNodeList.Add(nodeIdStringValueChild);
                }
                // Child ids, like all ids built in this file, are placed in the server's instance
                // namespace.
                NodeId nodeId = new NodeId(nodeIdStringValueChild, m_server.InstanceNamespaceIndex);

                String objectName = String.Format("{0}.{1}", parentValueAddressInfoObject.DrvObjectName, symbolName);
                String browseName = adressInfoValueBrowseName;
                // The same addressInfoPropertyName is passed below as both the property name and
                // the driver property name.
                String propertyName = addressInfoPropertyName;
                // Both branches make the same call and differ only in the createAddressInfoObject
                // flag they pass.
                if (addNodesToNodeManager)
                {
                    bSuccess = SetPropertyAddressInfoAtPropertyNode(nodeId, dataTypeNodeId,
                        objectName, propertyName, propertyName, browseName, currentValue, true);
                }
                else
                {
                    bSuccess = SetPropertyAddressInfoAtPropertyNode(nodeId, dataTypeNodeId,
                                                objectName, propertyName, propertyName, browseName, currentValue, false);
                }
            }
            catch (System.Exception exc)
            {
                // The caller receives false; the log viewer gets a short notice and the logger the
                // exception details.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSymbolChildNodeValue: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Publishes the symbol's configuration under a node with id
        /// nodeIdBase.symbolName.AddressSettings by passing the symbol object to
        /// AddDriverObjectNodes, and adds the elapsed time of two steps to the running counters
        /// cumRt1 and cumRt2.
        /// </summary>
        private Boolean SetSymbolPhysAddressInfoNodes(String nodeIdBase, String symbolName, CHFBDrvProcessDataAddressInfo addressInfoObject, Boolean addNodesToNodeManager)
        {
            Boolean bSuccess = true; // we set it false only if somthing went wrong

            String currentNodeIdString = "";
            String currentBrowseName = "";

            try
            {
                // AddressInfo parent node, general info about the drivers address information of this driver object instance
                CICSDrvSymbol symbolInfo = addressInfoObject.SymbolInfo;
                // Fixed browse name of the parent node under which the symbol's configuration
                // properties are added.
                currentBrowseName = "AddressSettings";
                currentNodeIdString = nodeIdBase + "." + symbolName + "." + currentBrowseName;
                m_ServerNodeList.Add(currentNodeIdString);
                NodeId nId = new NodeId(currentNodeIdString, m_server.InstanceNamespaceIndex);
                // Start time of the GetPropertyValues("Configuration") call; its duration is added
                // to cumRt1.
                DateTime t1 = System.DateTime.Now;
                symbolInfo.GetPropertyValues("Configuration");
                DateTime t2 = System.DateTime.Now;
                // Each tick count is cut to its low 32 bits before the subtraction, so the
                // increment is the difference of those truncated values rather than of the full
                // 64-bit counts.
                cumRt1 = cumRt1 + (UInt32)t2.Ticks - (UInt32)t1.Ticks;
                // AddDriverObjectNodes receives the symbol object, its Name, the AddressSettings
                // node id and id string, the browse name and the create flag; its duration is
                // added to cumRt2.
                AddDriverObjectNodes(addressInfoObject.SymbolInfo, addressInfoObject.SymbolInfo.Name, nId, currentNodeIdString, currentBrowseName, addNodesToNodeManager);
                t1 = System.DateTime.Now;
                // t1 is reused as the end time of the second measurement, while t2 serves as its
                // start time.
                cumRt2 = cumRt2 + (UInt32)t1.Ticks - (UInt32)t2.Ticks;


            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSymbolPhysAddressInfoNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Publishes the symbol's shared-memory addressing as UInt32 children of
        /// nodeIdBase.symbolName.AddressInfo: ShMemOffset and DBLoadIndex for every symbol, BitNo
        /// only when DataType is sysByteBin1 and AddressType is Standard, and Length only when
        /// DataType is sysChar255Asc. The results of the child calls are not checked, so this
        /// method returns false only when an exception reaches its own catch block.
        /// </summary>
        private Boolean SetSymbolTiaAddressInfoNodes(String nodeIdBase, String symbolName, CHFBDrvProcessDataAddressInfo addressInfoObject, Boolean addNodesToNodeManager)
        {
            Boolean bSuccess = true;

            try
            {
                // AddressInfo parent node, general info about the drivers address information of this driver object instance
                CICSDrvSymbol symbolInfo = addressInfoObject.SymbolInfo;
                // This parent id is recorded in m_ServerNodeList and used as the prefix of each
                // child id; no node is created for it in this method.
                String nodeIdString = nodeIdBase + "." + symbolName + ".AddressInfo";
                m_ServerNodeList.Add(nodeIdString);
                String propertyName;
                // ShMemOffset
                propertyName = CICSDrvObjectBase.GetPropertyName<UInt32>(() => addressInfoObject.SymbolInfo.TiaShMemOffset);
                SetSymbolChildNodeValue(symbolName, nodeIdString, "ShMemOffset", propertyName, addressInfoObject,
                                        DataTypeIds.UInt32, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.TiaShMemOffset, addNodesToNodeManager);
                // DBLoadIndex
                propertyName = CICSDrvObjectBase.GetPropertyName<UInt32>(() => addressInfoObject.SymbolInfo.TiaBlockInitIndex);
                // Browse name and driver property differ here: the node "DBLoadIndex" carries
                // TiaBlockInitIndex.
                SetSymbolChildNodeValue(symbolName, nodeIdString, "DBLoadIndex", propertyName, addressInfoObject,
                                        DataTypeIds.UInt32, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.TiaBlockInitIndex, addNodesToNodeManager);
                // BitNo (if needed/available)
                if ((CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType == CICSDrv.EDataTypeNum_t.sysByteBin1 && addressInfoObject.SymbolInfo.AddressType == EAddressType.Standard)
                {
                    propertyName = CICSDrvObjectBase.GetPropertyName<UInt32>(() => addressInfoObject.SymbolInfo.BitNo);
                    SetSymbolChildNodeValue(symbolName, nodeIdString, "BitNo", propertyName, addressInfoObject,
                                            DataTypeIds.UInt32, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.BitNo, addNodesToNodeManager);
                }
                // Length (if string)
                if ((CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType == CICSDrv.EDataTypeNum_t.sysChar255Asc)
                {
                    propertyName = CICSDrvObjectBase.GetPropertyName<UInt32>(() => addressInfoObject.SymbolInfo.StringLen);
                    SetSymbolChildNodeValue(symbolName, nodeIdString, "Length", propertyName, addressInfoObject,
                                            DataTypeIds.UInt32, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.StringLen, addNodesToNodeManager);
                }

            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSymbolTiaAddressInfoNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Publishes the symbol's selected signal-conditioning entry under
        /// nodeIdBase.symbolName.SignalConditioning. Name and Description are always published as
        /// strings. EGU_Min and EGU_Max are published for the EGU_MinMax and EGU_Raw_MinMax
        /// parameter sets, and RawMin and RawMax for EGU_Raw_MinMax only. In create mode it also
        /// creates missing Double variables and deletes existing ones the current parameter set
        /// does not use; in update mode it only refreshes values.
        /// </summary>
        private Boolean SetSymbolSignalCondNodes(String nodeIdBase, String symbolName, CHFBDrvProcessDataAddressInfo addressInfoObject, Boolean addNodesToNodeManager)
        {
            Boolean bSuccess = true;
            // These lists are filled by GetPropertiesOfOpcUaCategory and read in step: an entry's
            // index in the group-name list is used to read the driver-name list.
            List<String> scPropertyProjectNamesSelected = null;
            List<String> scPropertyDrvNamesSelected = null;
            List<String> scPropertyGroupNamesSelected = null;
            List<Type> scPropertyTypesSelected = null;
            List<Boolean> scPropertyWriteableSelected = null;
            List<Boolean> scPropertyOpcUaPublicSelected = null;
            String propertyName = String.Empty;
            String propertyValue = String.Empty;

            try
            {
                CICSDrvSymbol symbolInfo = addressInfoObject.SymbolInfo;

                // Nothing is published when the category query returns false or when the
                // driver-name, group-name or type list comes back null.
                if (symbolInfo.GetPropertiesOfOpcUaCategory("SigCond", out scPropertyDrvNamesSelected, out scPropertyProjectNamesSelected, out scPropertyGroupNamesSelected, out scPropertyTypesSelected,
                    out scPropertyWriteableSelected, out scPropertyOpcUaPublicSelected))
                {
                    if ((scPropertyDrvNamesSelected != null) && (scPropertyGroupNamesSelected != null) && (scPropertyTypesSelected != null))
                    {
                        // create OPC-UA data driver NodeIds which make potentially writeable properties severely tuneable in SOLNENIA
                        CreateVariableSettings createVarSettings = null;
                        // Collects node ids to delete so that removal happens only after all
                        // lookups and value updates are done.
                        List<NodeId> itemsToDelete = new List<NodeId>();

                        NodeId nodeIdBaseRoot = new NodeId(nodeIdBase + "." + symbolName, m_server.InstanceNamespaceIndex);

                        String nodeIdStringBaseSc = nodeIdBase + "." + symbolName + ".SignalConditioning";
                        // Registered once so repeated passes add no duplicate; the
                        // SignalConditioning node itself is not created in this method.
                        if (!m_ServerNodeList.Contains(nodeIdStringBaseSc))
                        {
                            m_ServerNodeList.Add(nodeIdStringBaseSc);
                        }
                        NodeId nodeIdBaseSc = new NodeId(nodeIdStringBaseSc, m_server.InstanceNamespaceIndex);

                        // get the actually selected signal conditioning object
                        CSigCondEntry selectedSigCondObject = m_signalCondList.FirstOrDefault(X => X.SigCondId == addressInfoObject.SymbolInfo.SigCond);
                        // Continues only when an entry whose SigCondId equals the symbol's SigCond
                        // exists and its id is not negative; otherwise no node is created, updated
                        // or deleted.
                        if((selectedSigCondObject != null) && (selectedSigCondObject.SigCondId >= 0))
                        {
                            // name, description
                            propertyName = "Name";
                            // Name and Description carry the entry's own name and description,
                            // tagged sigCondProp, not values read from the symbol.
                            SetSymbolChildNodeValue(symbolName, nodeIdStringBaseSc, propertyName, propertyName, addressInfoObject,
                                                    DataTypeIds.String, CHFBDrvPropertyValue.EPropertyType.sigCondProp, selectedSigCondObject.SigCondName, addNodesToNodeManager);

                            propertyName = "Description";
                            SetSymbolChildNodeValue(symbolName, nodeIdStringBaseSc, propertyName, propertyName, addressInfoObject,
                                                    DataTypeIds.String, CHFBDrvPropertyValue.EPropertyType.sigCondProp, selectedSigCondObject.SigCondDescription, addNodesToNodeManager);

                            // EGU_Min
                            propertyName = "EGU_Min";
                            // The EGU nodes are looked up before the parameter-set check so that
                            // one lookup serves both the create branch and the delete branch.
                            NodeId propNodeId = new NodeId(nodeIdStringBaseSc + "." + propertyName, m_server.InstanceNamespaceIndex);
                            InstanceNode nodeOld = m_server.NodeManager.FindInMemoryNode(propNodeId) as InstanceNode;

                            // EGU_Max
                            propertyName = "EGU_Max";
                            NodeId propNodeId1 = new NodeId(nodeIdStringBaseSc + "." + propertyName, m_server.InstanceNamespaceIndex);
                            InstanceNode nodeOld1 = m_server.NodeManager.FindInMemoryNode(propNodeId1) as InstanceNode;

                            // Example: EGU_MinMax creates or refreshes EGU_Min and EGU_Max and, in
                            // create mode, queues any existing RawMin and RawMax nodes for
                            // deletion; EGU_Raw_MinMax keeps all four; any other parameter set
                            // queues each of the four that exists.
                            if ((selectedSigCondObject.ParamSetId == CSigCondEntry.EParamSetId.EGU_MinMax) ||
                                (selectedSigCondObject.ParamSetId == CSigCondEntry.EParamSetId.EGU_Raw_MinMax))
                            {
                                // EGU_Min
                                propertyName = "EGU_Min";
                                // A variable is created only in create mode and only when no node
                                // with that id is in memory, so a repeated create pass reuses the
                                // node instead of requesting a duplicate id.
                                if (addNodesToNodeManager)
                                {
                                    if (nodeOld == null)
                                    {
                                        // Each range variable is a read-only Double property under
                                        // the SignalConditioning node; its browse name uses the
                                        // type namespace index, while its node id uses the
                                        // instance namespace index.
                                        createVarSettings = new CreateVariableSettings
                                        {
                                            // mandatory parameters
                                            ParentNodeId = nodeIdBaseSc,
                                            ParentAsOwner = true,  // create the node with Object as component
                                            ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.HasProperty, // the Object is a Property of its Parent
                                            RequestedNodeId = propNodeId,
                                            BrowseName = new QualifiedName(propertyName, m_server.TypeNamespaceIndex),
                                            TypeDefinitionId = VariableTypeIds.PropertyType, // the type definition of the created variable
                                            DataType = DataTypeIds.Double,
                                            AccessLevel = AccessLevels.CurrentRead,
                                        };
                                        // The variable must exist before SetSymbolChildNodeValue
                                        // attaches the address info object to it in create mode.
                                        m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, createVarSettings);
                                    }
                                }

                                // add the virtual property for the modifyable SymbolProperties
                                propertyValue = scPropertyDrvNamesSelected[scPropertyGroupNamesSelected.IndexOf(propertyName)];
                                // propertyValue is the driver property name found at the index of
                                // "EGU_Min" in the group-name list; if that group name is missing,
                                // IndexOf yields -1, the indexer throws and the catch block
                                // returns false. The value exposed is symbolInfo.EGUMin.
                                SetSymbolChildNodeValue(symbolName, nodeIdStringBaseSc, propertyName, propertyValue,
                                                        addressInfoObject, DataTypeIds.Double, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.EGUMin, addNodesToNodeManager);

                                // EGU_Max
                                propertyName = "EGU_Max";
                                if (addNodesToNodeManager)
                                {
                                    // Same create-once rule as EGU_Min, using the lookup made for
                                    // propNodeId1 before the branch.
                                    if (nodeOld1 == null)
                                    {
                                        createVarSettings = new CreateVariableSettings
                                        {
                                            // mandatory parameters
                                            ParentNodeId = nodeIdBaseSc,
                                            ParentAsOwner = true,  // create the node with Object as component
                                            ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.HasProperty, // the Object is a Property of its Parent
                                            RequestedNodeId = propNodeId1,
                                            BrowseName = new QualifiedName(propertyName, m_server.TypeNamespaceIndex),
                                            TypeDefinitionId = VariableTypeIds.PropertyType, // the type definition of the created variable
                                            DataType = DataTypeIds.Double,
                                            AccessLevel = AccessLevels.CurrentRead,
                                        };
                                        m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, createVarSettings);
                                    }
                                }

                                // add the virtual property for the modifyable SymbolProperties
                                propertyValue = scPropertyDrvNamesSelected[scPropertyGroupNamesSelected.IndexOf(propertyName)];
                                // EGU_Max carries symbolInfo.EGUMax, and its driver property name
                                // is looked up through the group-name index just as for EGU_Min.
                                SetSymbolChildNodeValue(symbolName, nodeIdStringBaseSc, propertyName, propertyValue,
                                                        addressInfoObject, DataTypeIds.Double, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.EGUMax, addNodesToNodeManager);
                            }
                            else
                            {
                                // delete the physUnit nodes from the node manager
                                if (addNodesToNodeManager)
                                {
                                    // Ids are only collected here, and only in create mode; update
                                    // passes never remove nodes.
                                    if (nodeOld != null)
                                        itemsToDelete.Add(propNodeId);
                                    if (nodeOld1 != null)
                                        itemsToDelete.Add(propNodeId1);
                                }
                            }

                            // raw range
                            propertyName = "RawMin";
                            NodeId propNodeId2 = new NodeId(nodeIdStringBaseSc + "." + propertyName, m_server.InstanceNamespaceIndex);
                            // RawMin and RawMax are looked up before their branch for the same
                            // reason as the EGU pair.
                            InstanceNode nodeOld2 = m_server.NodeManager.FindInMemoryNode(propNodeId2) as InstanceNode;
                            propertyName = "RawMax";
                            NodeId propNodeId3 = new NodeId(nodeIdStringBaseSc + "." + propertyName, m_server.InstanceNamespaceIndex);
                            InstanceNode nodeOld3 = m_server.NodeManager.FindInMemoryNode(propNodeId3) as InstanceNode;

                            // Only EGU_Raw_MinMax keeps the raw range nodes; EGU_MinMax and any
                            // other set fall to the delete branch.
                            if ((selectedSigCondObject.ParamSetId == CSigCondEntry.EParamSetId.EGU_Raw_MinMax))
                            {
                                // RawMin
                                propertyName = "RawMin";
                                if (addNodesToNodeManager)
                                {
                                    if (nodeOld2 == null)
                                    {
                                        createVarSettings = new CreateVariableSettings
                                        {
                                            // mandatory parameters
                                            ParentNodeId = nodeIdBaseSc,
                                            ParentAsOwner = true,  // create the node with Object as component
                                            ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.HasProperty, // the Object is a Property of its Parent
                                            RequestedNodeId = propNodeId2,
                                            BrowseName = new QualifiedName(propertyName, m_server.TypeNamespaceIndex),
                                            TypeDefinitionId = VariableTypeIds.PropertyType, // the type definition of the created variable
                                            DataType = DataTypeIds.Double,
                                            AccessLevel = AccessLevels.CurrentRead,
                                        };
                                        m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, createVarSettings);
                                    }
                                }

                                // add the virtual property for the modifyable SymbolProperties
                                propertyValue = scPropertyDrvNamesSelected[scPropertyGroupNamesSelected.IndexOf(propertyName)];
                                // RawMin carries symbolInfo.HwoParam1, and RawMax below carries
                                // HwoParam2.
                                SetSymbolChildNodeValue(symbolName, nodeIdStringBaseSc, propertyName, propertyValue,
                                                        addressInfoObject, DataTypeIds.Double, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.HwoParam1, addNodesToNodeManager);

                                // RawMax
                                propertyName = "RawMax";
                                if (addNodesToNodeManager)
                                {
                                    if (nodeOld3 == null)
                                    {
                                        createVarSettings = new CreateVariableSettings
                                        {
                                            // mandatory parameters
                                            ParentNodeId = nodeIdBaseSc,
                                            ParentAsOwner = true,  // create the node with Object as component
                                            ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.HasProperty, // the Object is a Property of its Parent
                                            RequestedNodeId = propNodeId3,
                                            BrowseName = new QualifiedName(propertyName, m_server.TypeNamespaceIndex),
                                            TypeDefinitionId = VariableTypeIds.PropertyType, // the type definition of the created variable
                                            DataType = DataTypeIds.Double,
                                            AccessLevel = AccessLevels.CurrentRead,
                                        };
                                        m_server.NodeManager.CreateVariable(m_server.DefaultRequestContext, createVarSettings);
                                    }
                                }
                                // add the virtual property for the modifyable SymbolProperties
                                propertyValue = scPropertyDrvNamesSelected[scPropertyGroupNamesSelected.IndexOf(propertyName)];
                                // An exception thrown while reading the RawMax driver name aborts
                                // the method before the deletion loop, so nodes queued earlier in
                                // this call stay in place.
                                SetSymbolChildNodeValue(symbolName, nodeIdStringBaseSc, propertyName, propertyValue,
                                                        addressInfoObject, DataTypeIds.Double, CHFBDrvPropertyValue.EPropertyType.driverObjectProp, symbolInfo.HwoParam2, addNodesToNodeManager);
                            }
                            else
                            {
                                // delete the physUnit nodes from the node manager
                                if (addNodesToNodeManager)
                                {
                                    // Existing raw range nodes are queued only when they were
                                    // found in memory before the branch.
                                    if (nodeOld2 != null)
                                        itemsToDelete.Add(propNodeId2);
                                    if (nodeOld3 != null)
                                        itemsToDelete.Add(propNodeId3);
                                }
                            }
                            // delete all the nodes which are not needed anymore
                            if (addNodesToNodeManager)
                            {
                                // Deletes each queued node through the node manager with the third
                                // argument true, after every create and update in this call has
                                // run.
                                foreach (NodeId nId in itemsToDelete)
                                {
                                    m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nId, true);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                // Any exception in the lookups, node creation or deletion above ends here and the
                // method returns false.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSymbolSignalCondNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                bSuccess = false;
            }

            return bSuccess;
        }
    }
}
