/*
 * Builds the OPC UA side of the driver connection. It attaches numbered system-function records to
 * the server's method nodes. It creates or reuses the SOLNENIADrv COM driver instance and
 * subscribes to its property-change events. It then walks the driver, its channels and each
 * channel's devices, producing node ids and, on request, UA nodes. Driver-side objects are
 * registered by name in m_DrvObjectDict, every node id string produced is appended to
 * m_ServerNodeList, and Tag on the driver and on each channel holds its node id. AddServerNodes
 * and AddChannelNodes use m_solneniaDrv without a null check, so ConnectToDriverProcess has to
 * have set it first.
 */
using System;
using System.Collections.Generic;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using ObvaVia;
using SOLNENIAClassLibrary;
using LANTAVIA.Logger;

using LANTAVIADrvClassLibrary;
using GalvaVan.LANTAVIA_SRV_UA;
using NIOWrapper;
using ServerService;

namespace LANTAVIA.Background
{
    //Class to start background threads like driver process connection, server startup etc...
    //--------------------------------------------------------------------------------------------------------------------------
    public partial class CBackgroundThreads
    {
        /// <summary>
        /// Attaches a CSystemFunction record as user data to each of nineteen named method children
        /// of the server node m_opcServerNodeID. Every record uses Address 0, so only its Function
        /// number, 1 to 19 in the order listed, tells the methods apart. The calls run in sequence:
        /// if one throws, the records already set stay attached, the rest are skipped, and false is
        /// returned.
        /// </summary>
        private bool AddServerMethodes()
        {
            bool retValue = true;
            try
            {
                // The browse name is qualified with the type namespace index, not the instance
                // namespace index used for the driver and channel node ids below.
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("GetPropertyData", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 1 }
                                                     );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("SetPropertyData", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 2 }
                                                     );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("ValidateCertificate", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 3 }
                                                     );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("GetCurrentCertificate", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 4 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("CreateCertificate", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 5 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("SaveConfiguration", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 6 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("ReloadServer", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 7 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("RegisterServerAtGDS", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 8 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("UpdateTrustListFromGDS", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 9 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("UpdateTrustListAtLDS", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 10 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("StartCertificateRequestAtGDS", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 11 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("FinishCertificateRequestAtGDS", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 12 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("FindGDServers", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 13 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("GetGDSEndpointUrls", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 14 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("GetCertsFromStore", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 15 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("SaveCertificateToStore", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 16 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("MoveCertificateFromTo", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 17 }
                                                    );
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("RemoveCertificateFrom", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 18 }
                                                    );
                // TestEndpoint is the last entry with Function 19, and each number from 1 to 19 is
                // used exactly once in this list.
                m_server.NodeManager.SetChildUserData(m_opcServerNodeID,
                                                        new QualifiedName("TestEndpoint", m_server.TypeNamespaceIndex),
                                                        new CSystemFunction() { Address = 0, Function = 19 }
                                                    );
            }
            catch (System.Exception exc)
            {
                // The log viewer gets only a short notice; the exception with its stack trace goes
                // to the log file through the logger. The other methods here report exceptions the
                // same way.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddServerMethodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool ConnectToDriverProcess()
        {
            // Makes sure a driver instance exists. If its last COM result is S_OK, it wires up
            // property-change events, reads the Configuration group, waits for license data and
            // loads the driver-specific NIO library. The method returns true only when the license
            // information became valid; every other path logs an error and returns false.
            bool retValue = true;
            try
            {
                // Reuses an existing instance: only the first call, or a call after
                // DisconnectFromDriverProcess has cleared the field, creates a new CHFBDrv.
                if (m_solneniaDrv is null)
                {
                    // Driver instance does not exist yet: create and initialize it:
                    m_solneniaDrv = new CHFBDrv();
                    // A nonzero result from Initialize marks the connection as failed, and the COM
                    // HResult is reported. The instance is kept in m_solneniaDrv, so a later call will
                    // not try Initialize again.
                    if (m_solneniaDrv.Initialize() != (int)CICSDrvOLEWrapper.Hresult.S_OK)
                    {
                        string s = string.Format("SOLNENIA UA Server Thread: Connect to SOLNENIADrv process failed with hResult {0}!", m_solneniaDrv.Last_COM_HResult);
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, s);
                        logger.LogError(s);
                        // Execution continues after this failure, and the Last_COM_HResult check
                        // below decides whether anything further is done with the instance.
                        retValue = false;
                    }
                }

                // The check reads Last_COM_HResult rather than the Initialize result, so it also
                // applies to an instance kept from an earlier call. The sink is created and
                // subscribed before any property group is requested.
                if (m_solneniaDrv != null && m_solneniaDrv.Last_COM_HResult == (int)CICSDrvOLEWrapper.Hresult.S_OK)
                {
                    // Create a sink object which will receive the property change events from the SOLNENIADrv:
                    m_drvPropertyChangeSink = new CHFBDrvPropertyChangedSink();

                    // Connect the sink object with the SOLNENIADrv static COM object:
                    m_solneniaDrv.ConnectToPropertyChangeSink(m_drvPropertyChangeSink, ref m_drvPropertyChangeSinkCookie);

                    // Now tell to the sink object the event handler to handle the callback events from the SOLNENIADrv static COM object:
                    m_drvPropertyChangeSink.ServerObjectPropertyChanged += new ServerObjectPropertyChangedEventHandler(SOLNENIADrv_ServerObjectPropertyChanged);

                    // Get Configuration property group:
                    m_solneniaDrv.GetPropertyValues("Configuration");

                    // Get License property group:
                    DateTime t1 = DateTime.Now + new TimeSpan(0, 0, 30);     // 30 sec timeout
                    // Requests the License group at least once, then repeats the request without
                    // pausing until LicenseInfoValid is true or t1, 30 seconds after the start,
                    // has passed. If valid data arrives with the third request, the loop ends
                    // after three calls; if it never arrives, requests continue for the full 30
                    // seconds.
                    do
                    {
                        m_solneniaDrv.GetPropertyValues("License");
                    } while (!m_solneniaDrv.LicenseInfoValid && DateTime.Now < t1);
                    // The outcome of the wait sets the return value; a timeout is reported as
                    // missing license information.
                    if (m_solneniaDrv.LicenseInfoValid)
                    {
                        retValue = true;
                    }
                    else
                    {
                        string s = "SOLNENIA UA Server Thread: The SOLNENIADrv process does not provide the license information!";
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, s);
                        logger.LogError(s);
                        retValue = false;
                    }

                    // Runs whether the license check succeeded or timed out, as long as the
                    // driver's last COM result was S_OK.
                    NIOAPI.NIO.LoadDriverSpecificNioDLL("SOLNENIA");
                }
                else
                {
                    // Reached when the driver's last COM result is not S_OK; no sink is created
                    // and no property group is read in that case.
                    string s = "SOLNENIA UA Server Thread: Unable to connect to SOLNENIADrv process!";
                    parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, s);
                    logger.LogError(s);
                    retValue = false;
                }
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: ConnectToDriverProcess: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool DisconnectFromDriverProcess()
        {
            // Deinitializes the driver and clears m_solneniaDrv, so the next
            // ConnectToDriverProcess builds a fresh instance. With no instance it does nothing and
            // returns true. If Deinitialize throws, the field keeps the old instance and false is
            // returned.
            bool retValue = true;
            try
            {
                if (m_solneniaDrv != null)
                {
                    m_solneniaDrv.Deinitialize();
                    m_solneniaDrv = null;
                }
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: DisconnectFromDriverProcess: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool SOLNENIADrv_ServerObjectPropertyChanged(object sender, ServerObjectPropertyChangedEventArgs e)
        {
            // Server object has changed: reload its symbols:
            if (e.Operation == 1u)
            {
                // Raised through the property-change sink subscribed in ConnectToDriverProcess.
                // Only Operation 1 triggers ReloadSymbols for the named object; any other value is
                // ignored. The handler returns true in every case and has no try block of its own,
                // so an exception from ReloadSymbols propagates to whatever raised the event.
                ReloadSymbols(e.ObjectName);
            }
            return true;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool LoadDriversSignalConditionsList()
        {
            // Rebuilds m_signalCondList from the driver's signal-conditioning strings, one
            // CSigCondEntry per string, in the order they are delivered. It needs m_solneniaDrv to
            // be set; a null driver throws inside the try and the method returns false.
            bool retValue = true;
            try
            {
                // Load signal conditioning list of driver object:
                List<string> sigCondList = null;
                // The field is replaced before the driver is queried. On a null result it ends up
                // empty rather than keeping entries from an earlier call, and on an exception it
                // holds only the entries added before the failure.
                m_signalCondList = new List<CSigCondEntry>();
                m_solneniaDrv.GetSigCondList(ref sigCondList);
                // A null list counts as failure and is reported as empty. A non-null list with no
                // strings returns true and leaves the field with zero entries.
                if (sigCondList != null)
                {
                    foreach (string l in sigCondList)
                    {
                        m_signalCondList.Add(new CSigCondEntry(l));
                    }
                }
                else
                {
                    string s = "SOLNENIA UA Server Thread: Signal Conditioning List is empty!";
                    parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, s);
                    logger.LogError(s);
                    retValue = false;
                }
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: LoadDriversSignalConditionsList: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool LoadDriversHardwareOptionsList()
        {
            // Works like LoadDriversSignalConditionsList, but wraps each hardware-option string in
            // a CHwoEntry and stores it in m_hwoList. The list is replaced before the query, so a
            // null result leaves it empty and returns false.
            bool retValue = true;
            try
            {
                // Load HW options list of driver object:
                List<string> hwoList = null;
                m_hwoList = new List<CHwoEntry>();
                m_solneniaDrv.GetHardwareOptionList(ref hwoList);
                if (hwoList != null)
                {
                    foreach (string l in hwoList)
                    {
                        m_hwoList.Add(new CHwoEntry(l));
                    }
                }
                else
                {
                    string s = "SOLNENIA UA Server Thread: Hardware Options List is empty!";
                    parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, s);
                    logger.LogError(s);
                    retValue = false;
                }
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: LoadDriversHardwareOptionsList: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool AddServerNodes(string driverObjectName, string nodeIdStringServer, bool addNodesToNodeManager)
        {
            // Registers the driver under driverObjectName, refreshes its signal-conditioning and
            // hardware-option lists and its Configuration and Statistics groups. It then records
            // and builds nodes for the root, five property subgroups and a Symbols folder under
            // nodeIdStringServer. The two list loaders log their own failures; their results are
            // not checked, so node building goes on. With addNodesToNodeManager false, the ids are
            // still recorded and each builder is called with false.
            bool retValue = true;
            string nodeString;
            NodeId nodeIdDrvSub = null;
            // Dictionary.Add throws for a name that is already registered. A second call with the
            // same driverObjectName therefore ends in the catch block, returning false before any
            // node id is recorded.
            try
            {
                // Add the driver object to the global driver objects dictionary:
                m_DrvObjectDict.Add(driverObjectName, m_solneniaDrv);

                // Load the list of signal conditions from the connected driver process:
                LoadDriversSignalConditionsList();

                // Load the list of hardware options from the connected driver process:
                LoadDriversHardwareOptionsList();

                // Get Configuration property group:
                m_solneniaDrv.GetPropertyValues("Configuration");

                // Get Statistics property group:
                m_solneniaDrv.GetPropertyValues("Statistics");

                // subgroup names the property group that AddDriverObjectNodes builds for the given
                // node. Root uses the server id string itself, with no suffix.
                string subgroup = "";

                //-- Root ----------------------------------------------------------------------------------------------------
                subgroup = "Root";
                // Example: with nodeIdStringServer "Drv1", the ids become "Drv1",
                // "Drv1.ConfigurationTotals", "Drv1.CommunicationTotals", "Drv1.WriteQueue",
                // "Drv1.Performance", "Drv1.LicenseInformation" and "Drv1.Symbols", all in the
                // instance namespace.
                nodeString = nodeIdStringServer;
                m_ServerNodeList.Add(nodeString);
                m_nodeIdDrvRoot = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                // The root id is kept both in m_nodeIdDrvRoot and in the driver's Tag, just as
                // each channel's Tag later holds that channel's own node id.
                m_solneniaDrv.Tag = m_nodeIdDrvRoot;
                AddDriverObjectNodes(m_solneniaDrv, driverObjectName, m_nodeIdDrvRoot, nodeString, subgroup, addNodesToNodeManager);

                //-- ConfigurationTotals
                subgroup = "ConfigurationTotals";
                nodeString = nodeIdStringServer + "." + subgroup;
                m_ServerNodeList.Add(nodeString);
                nodeIdDrvSub = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                AddDriverObjectNodes(m_solneniaDrv, driverObjectName, nodeIdDrvSub, nodeString, subgroup, addNodesToNodeManager);
                //--------------

                //-- CommunicationTotals
                subgroup = "CommunicationTotals";
                nodeString = nodeIdStringServer + "." + subgroup;
                m_ServerNodeList.Add(nodeString);
                nodeIdDrvSub = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                AddDriverObjectNodes(m_solneniaDrv, driverObjectName, nodeIdDrvSub, nodeString, subgroup, addNodesToNodeManager);
                //--------------

                //-- WriteQueue
                subgroup = "WriteQueue";
                // WriteQueue and LicenseInformation are built only for the driver object; channels
                // get only the ConfigurationTotals, CommunicationTotals and Performance subgroups.
                nodeString = nodeIdStringServer + "." + subgroup;
                m_ServerNodeList.Add(nodeString);
                nodeIdDrvSub = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                AddDriverObjectNodes(m_solneniaDrv, driverObjectName, nodeIdDrvSub, nodeString, subgroup, addNodesToNodeManager);
                //--------------

                //-- Performance ---------------------------------------------------------------------------------------------
                subgroup = "Performance";
                nodeString = nodeIdStringServer + "." + subgroup;
                m_ServerNodeList.Add(nodeString);
                nodeIdDrvSub = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                AddDriverObjectNodes(m_solneniaDrv, driverObjectName, nodeIdDrvSub, nodeString, subgroup, addNodesToNodeManager);
                //--------------

                //-- LicenseInformation --------------------------------------------------------------------------------------
                subgroup = "LicenseInformation";
                nodeString = nodeIdStringServer + "." + subgroup;
                m_ServerNodeList.Add(nodeString);
                nodeIdDrvSub = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                AddDriverObjectNodes(m_solneniaDrv, driverObjectName, nodeIdDrvSub, nodeString, subgroup, addNodesToNodeManager);
                //--------------

                //-- Symbols -------------------------------------------------------------------------------------------------
                nodeString = nodeIdStringServer + ".Symbols";
                // Symbols goes through AddDriverObjectSymbolNodes instead of AddDriverObjectNodes
                // and has no subgroup name.
                m_ServerNodeList.Add(nodeString);
                nodeIdDrvSub = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                AddDriverObjectSymbolNodes(m_solneniaDrv, driverObjectName, string.Empty, true, nodeIdDrvSub, nodeString, addNodesToNodeManager);
                //--------------
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddServerNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool AddChannelNodes(string nodeIdStringServer, bool addNodesToNodeManager)
        {
            // Records the Channels folder id under the server id, refreshes the driver's channel
            // list and builds each channel's nodes. A channel whose name is already in
            // m_DrvObjectDict is not added again, so the first object registered under that name
            // stays, but the channel's nodes are still built. Per-channel failures are handled
            // inside AddNodesOfSingleChannel, whose result is not used, so they neither stop the
            // loop nor change this result.
            bool retValue = true;
            try
            {
                NodeId nodeIdChannelsFolder = new NodeId(nodeIdStringServer + ".Channels", m_server.InstanceNamespaceIndex);
                // Identifier is the string passed to the constructor, so the recorded value is for
                // example "Drv1.Channels".
                m_ServerNodeList.Add(nodeIdChannelsFolder.Identifier.ToString());
                if (addNodesToNodeManager)
                {
                    // The folder gets its node manager configuration only when nodes are
                    // requested; otherwise only its id is recorded.
                    m_server.NodeManager.SetVariableConfiguration(nodeIdChannelsFolder, 0u, "ChannelsFolder");
                }
                // ChannelList is read right after GetChannelList refreshes it from the driver
                // process.
                m_solneniaDrv.GetChannelList();

                // Now handle the channel objects of the driver object:
                foreach (CICSDrvChannel channel in m_solneniaDrv.ChannelList)
                {
                    // Add the channel object to the global driver objects dictionary:
                    if (!m_DrvObjectDict.ContainsKey(channel.Name))
                    {
                        m_DrvObjectDict.Add(channel.Name, channel);
                    }
                    AddNodesOfSingleChannel(nodeIdChannelsFolder, channel, addNodesToNodeManager);
                }
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddChannelNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool AddNodesOfSingleChannel(NodeId nodeIdChannelsFolder, CICSDrvChannel channel, bool addNodesToNodeManager)
        {
            // Builds one channel: its node id and Tag, a type chosen from CommWay, the UA object
            // if requested, then Root, three subgroup nodes, Symbols and the device folder with
            // its devices.
            bool retValue = true;
            NodeId nodeIdChSub = null;
            try
            {
                // Create a new node for the channel object and use a name which is composed of the channels folder node id and the channel name
                string nodeString = ((string)nodeIdChannelsFolder.Identifier) + "." + channel.Name;
                // Example: folder "Drv1.Channels" and channel "Ch1" give "Drv1.Channels.Ch1". The
                // cast to string requires the folder id to have a string identifier, which
                // AddChannelNodes supplies.
                NodeId nodeIdObjInstance1 = new NodeId(nodeString, m_server.InstanceNamespaceIndex);
                // The id is recorded and Tag set before the CommWay check. A channel with an
                // unlisted communication way therefore still has its id and Tag, but nothing else
                // is built for it.
                m_ServerNodeList.Add(nodeIdObjInstance1.Identifier.ToString());
                // Store the channel node also in channel instance:
                channel.Tag = nodeIdObjInstance1;

                // Now select the type of the new node depending on used communication way in channel
                // of the instance to create the appropriate UA driver template node
                NodeId objTypeNodeId = null;
                // Each communication way maps to a fixed object type node in the type namespace.
                // RS232, RS422 and serial USB share one type, while Ethernet, combined PLC, 1394,
                // RS485 and ELC PLC each have their own. Any CommWay not listed leaves
                // objTypeNodeId null.
                switch (channel.CommWay)
                {
                    // Ethernet:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_ETHERNET_NUMBER:
                        objTypeNodeId = new NodeId(1039u, m_server.TypeNamespaceIndex);
                        break;
                    // Serial:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_RS232_NUMBER:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_RS422_NUMBER:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_SERUSB_NUMBER:
                        objTypeNodeId = new NodeId(1041u, m_server.TypeNamespaceIndex);
                        break;
                    // Combined PLC:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_COMBINEDPLC_NUMBER:
                        objTypeNodeId = new NodeId(1042u, m_server.TypeNamespaceIndex);
                        break;
                    // Serial 1394:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_I1394_NUMBER:
                        objTypeNodeId = new NodeId(1043u, m_server.TypeNamespaceIndex);
                        break;
                    // Serial 485:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_RS485_NUMBER:
                        objTypeNodeId = new NodeId(1044u, m_server.TypeNamespaceIndex);
                        break;
                    // ELC PLC:
                    case CICSDrvChannel.ECommWay_t.LANTAVIA_CCONFIG_COMMWAY_ELCPLC_NUMBER:
                        objTypeNodeId = new NodeId(1045u, m_server.TypeNamespaceIndex);
                        break;
                }

                // Create node for this specific channel type in the server and in the UA node manager:
                if (objTypeNodeId != null)
                {
                    // This inner try catches only StatusException. Any other exception reaches the
                    // outer catch and makes the result false.
                    try
                    {
                        // Create node in UA server only if requested:
                        string subNodeString;
                        // With addNodesToNodeManager false, no UA object is created, but property
                        // values are still requested and the child builders still run with the
                        // same flag.
                        if (addNodesToNodeManager)
                        {
                            CreateObjectSettings csO = new CreateObjectSettings();
                            csO.ParentNodeId = nodeIdChannelsFolder;
                            // The Channels folder serves as parent, as notifier parent and, with
                            // ParentAsOwner set, as owner. The channel object is linked by an
                            // Organizes reference and gets the id computed above.
                            csO.ParentAsOwner = true;
                            csO.ReferenceTypeId = ReferenceTypeIds.Organizes;
                            csO.RequestedNodeId = nodeIdObjInstance1;
                            // The browse name uses the type namespace index, while the node id
                            // itself uses the instance namespace index.
                            csO.BrowseName = new QualifiedName(channel.Name, m_server.TypeNamespaceIndex);
                            csO.TypeDefinitionId = objTypeNodeId;
                            csO.NotifierParent = nodeIdChannelsFolder;

                            // If the requested node id is already in use, this throws a
                            // StatusException handled below. The rest of this channel, including
                            // its devices, is then skipped.
                            m_server.NodeManager.CreateObject(m_server.DefaultRequestContext, csO);
                        }

                        //-- Initial Instance Properties -------------------------------------------------------------------
                        string subgroup = "";

                        // Request initial property value sets for new channel object
                        channel.GetPropertyValues("Configuration");
                        // Configuration and Statistics are requested for the channel before any of
                        // its subgroup nodes are built, as is done for the driver in
                        // AddServerNodes.
                        channel.GetPropertyValues("Statistics");

                        //-- Root ------------------------------------------------------------------------------------
                        subgroup = "Root";
                        // Root uses the channel's own id, which was already recorded above, so it
                        // is not added to m_ServerNodeList a second time.
                        AddDriverObjectNodes(channel, channel.Name, nodeIdObjInstance1, nodeString, subgroup, addNodesToNodeManager);

                        //-- ConfigurationTotals
                        subgroup = "ConfigurationTotals";
                        // Example: "Drv1.Channels.Ch1.ConfigurationTotals"; CommunicationTotals
                        // and Performance follow the same form.
                        subNodeString = nodeString + "." + subgroup;
                        m_ServerNodeList.Add(subNodeString);
                        nodeIdChSub = new NodeId(subNodeString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(channel, channel.Name, nodeIdChSub, subNodeString, subgroup, addNodesToNodeManager);

                        //-- CommunicationTotals
                        subgroup = "CommunicationTotals";
                        subNodeString = nodeString + "." + subgroup;
                        m_ServerNodeList.Add(subNodeString);
                        nodeIdChSub = new NodeId(subNodeString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(channel, channel.Name, nodeIdChSub, subNodeString, subgroup, addNodesToNodeManager);

                        //-- Performance -----------------------------------------------------------------------------
                        subgroup = "Performance";
                        subNodeString = nodeString + "." + subgroup;
                        m_ServerNodeList.Add(subNodeString);
                        nodeIdChSub = new NodeId(subNodeString, m_server.InstanceNamespaceIndex);
                        AddDriverObjectNodes(channel, channel.Name, nodeIdChSub, subNodeString, subgroup, addNodesToNodeManager);

                        //-- Symbols ----------------------------------------------------------------------------------
                        subNodeString = nodeString + ".Symbols";
                        m_ServerNodeList.Add(subNodeString);
                        nodeIdChSub = new NodeId(subNodeString, m_server.InstanceNamespaceIndex);
                        // Symbols ends up at, for example, "Drv1.Channels.Ch1.Symbols". The device
                        // folder is built next from the same channel node string.
                        AddDriverObjectSymbolNodes(channel, channel.Name, string.Empty, true, nodeIdChSub, subNodeString, addNodesToNodeManager);

                        // Add the device nodes:
                        AddDeviceNodes(nodeString, channel, addNodesToNodeManager);
                    }
                    catch (StatusException exc)
                    {
                        // Neither branch sets retValue, so a StatusException here still returns
                        // true. A duplicate node id is reported in both the viewer and the log
                        // file; any other status error goes only to the log file.
                        if (exc.StatusCode == StatusCodes.BadNodeIdExists)
                        {
                            string s = string.Format("SOLNENIA UA Server Thread: Channel '{0}': Node Id '{1}' is already in use!", channel.Name, nodeIdObjInstance1.Identifier);
                            parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, s);
                            logger.LogError(s);
                        }
                        else
                        {
                            logger.LogException(exc);
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddNodesOfSingleChannel: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }

        //--------------------------------------------------------------------------------------------------------------------------
        private bool AddDeviceNodes(string nodeIdStringChannel, CICSDrvChannel channel, bool addNodesToNodeManager)
        {
            // Records "<channel id>.Devices", for example "Drv1.Channels.Ch1.Devices", refreshes
            // the channel's device list from the driver process and builds each device's nodes. As
            // with channels, a device name already registered keeps its first dictionary entry,
            // its nodes are still built, and the result of AddNodesOfSingleDevice is not used.
            bool retValue = true;
            try
            {
                // Add folder for devices:
                NodeId nodeIdDevicesFolder = new NodeId(nodeIdStringChannel + ".Devices", m_server.InstanceNamespaceIndex);
                m_ServerNodeList.Add(nodeIdDevicesFolder.Identifier.ToString());
                if (addNodesToNodeManager)
                {
                    // Like the Channels folder, the Devices folder is configured in the node
                    // manager only when nodes are requested.
                    m_server.NodeManager.SetVariableConfiguration(nodeIdDevicesFolder, 0u, "DevicesFolder");
                }

                // Read the device list of the specific channel instance from the connected driver process:
                channel.GetDeviceList();

                // Now handle the device objects of the driver object:
                foreach (CICSDrvDevice device in channel.DeviceList)
                {
                    // Add the device object to the global driver objects dictionary:
                    if (!m_DrvObjectDict.ContainsKey(device.Name))
                    {
                        // Device names share m_DrvObjectDict with driver and channel names, so a
                        // device named like an already registered channel or driver gets no entry
                        // of its own.
                        m_DrvObjectDict.Add(device.Name, device);
                    }
                    AddNodesOfSingleDevice(nodeIdDevicesFolder, device, addNodesToNodeManager);
                }
            }
            catch (System.Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddDeviceNodes: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                retValue = false;
            }
            return retValue;
        }
    }
}
