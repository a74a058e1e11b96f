/*
 * Keeps the OPC UA nodes for a driver object's symbols in step with the symbol lists the driver
 * returns. Each symbol handle is resolved to a full I/O address, and that address is parsed into
 * an address-info object that is bound to a node under a Symbols folder or a branch node. Node ids
 * are the parent identifier and the symbol name joined by a dot. AddDriverObjectSymbolNodes does
 * the first population and also records each symbol in m_DrvObjectDict. The Update methods later
 * refresh existing nodes, add missing ones and delete any Organizes child whose browse name the
 * driver no longer returns, re-registering the data change exception at the driver when a
 * monitored symbol's address moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;

namespace LANTAVIA.Background
{
    public partial class CBackgroundThreads
    {
        #region Private Methods

        /// <summary>
        /// Resolves a symbol handle to its driver-side full address and parses that address into
        /// the SymbolInfo of addressInfoObject, returning true only when both steps succeed. The
        /// ref parameter is never reassigned; only its members change, so a failure at the property
        /// or parse step leaves it as it was. Every failure, including an exception, is reported
        /// here, and callers only see the boolean.
        /// </summary>
        private bool FillAddressInfoObjectFromPhysicalSymbolObject(string symbolName, uint symbolHandle, ref GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject)
        {
            bool rc = true;

            try
            {
                // Get full address of symbol.
                LANTAVIADrvClassLibrary.CICSDrvSymbol physSymbol = new LANTAVIADrvClassLibrary.CICSDrvSymbol();

                // Assign symbol handle, from which symbol name can be determined, if necesssary!
                physSymbol.Handle = (int)symbolHandle;

                // GetPropertyValue takes a lambda naming the property to fetch for the handle just
                // set; a false result means FullAddress could not be read, so no parsing is
                // attempted.
                if (physSymbol.GetPropertyValue(() => physSymbol.FullAddress))
                {
                    // Parse symbol's full address.
                    //
                    // The NIOAddressInfo structure contains a submember called SymbolInfo, which is of NIOSymbol_t type.
                    // This structure keeps all total information about the addressed I/O datum except for the symbol name.
                    // To keep the link to the symbol name, store the symbol handle in this object!
                    LANTAVIADrvClassLibrary.CICSDrvSymbol parsedPhysSymbol = null;
                    // ParseIOAddressAtDrv fills a fresh symbol object through the ref argument;
                    // both a false return and a true return with a null object count as a parse
                    // failure and produce the same message.
                    if(NIOWrapper.NIOAPI.ParseIOAddressAtDrv(physSymbol.FullAddress, ref parsedPhysSymbol))
                    {
                        if (parsedPhysSymbol != null)
                        {
                            // The parsed object replaces the previous SymbolInfo outright instead
                            // of changing it, which lets UpdateSingleSymbolNode keep a reference
                            // to the old object and compare the old and new addresses afterwards.
                            addressInfoObject.SymbolInfo  = parsedPhysSymbol;
                            addressInfoObject.SymbolInfo.Handle = (int)symbolHandle;

                            string memAreaAsString;
                            // TryGetKey searches the name-to-enum dictionary by value, turning the
                            // parsed MemArea enum back into its name so MemAreaString can show it
                            // as text.
                            LANTAVIADrvClassLibrary.CICSDrvDataBlock.MemArea_Name2EnumDictionary.TryGetKey(addressInfoObject.SymbolInfo.MemArea, out memAreaAsString);

                            addressInfoObject.MemAreaString = memAreaAsString;
                        }
                        else
                        {
                            string errorStr = string.Format("SOLNENIA UA Server Thread: FillAddressInfoObjectFromPhysicalSymbolObject: Failed to parse the I/O address {0} of symbol {1}!",
                                                        physSymbol.FullAddress, symbolName);

                            // Each error goes to two sinks: the parent's log viewer and
                            // this.logger.
                            this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, errorStr);
                            this.logger.LogError(errorStr);

                            rc = false;
                        }
                    }
                    else
                    {
                        string errorStr = string.Format("SOLNENIA UA Server Thread: FillAddressInfoObjectFromPhysicalSymbolObject: Failed to parse the I/O address {0} of symbol {1}!",
                            physSymbol.FullAddress, symbolName);

                        this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, errorStr);
                        this.logger.LogError(errorStr);

                        rc = false;
                    }
                }
                else
                {
                    string errorStr = string.Format("SOLNENIA UA Server Thread: FillAddressInfoObjectFromPhysicalSymbolObject: Failed to get property values of symbol {0}!", symbolName);
                    
                    this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, errorStr);
                    this.logger.LogError(errorStr);

                    rc = false;
                }
            }
            catch (Exception ein)
            {
                // On an exception, only a short note goes to the log viewer, while the exception
                // and its stack trace go to the logger.
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: FillAddressInfoObjectFromPhysicalSymbolObject: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);

                rc = false;
            }

            // rc starts true and is only ever lowered, so true means every step of the resolution
            // chain succeeded.
            return rc;
        }

        /// <summary>
        /// Uses the same resolution chain as the physical variant, but it also rejects a parsed
        /// symbol whose ParseError is non-zero, and it does not set Handle or MemAreaString
        /// afterwards. Its three parse-failure messages end in "Error path 1" to "Error path 3", so
        /// a log entry shows which check failed.
        /// </summary>
        private bool FillAddressInfoObjectFromHierarchicalSymbolObject(string symbolName, uint symbolHandle, ref GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject)
        {
            bool rc = true;

            try
            {
                // Get full address of symbol.
                LANTAVIADrvClassLibrary.CICSDrvSymbol hierSymbol = new LANTAVIADrvClassLibrary.CICSDrvSymbol();

                // Assign symbol handle, from which symbol name can be determined, if necesssary!
                hierSymbol.Handle = (int)symbolHandle;

                if (hierSymbol.GetPropertyValue(() => hierSymbol.FullAddress))
                {
                    // Parse symbol's full address.
                    //
                    // The NIOAddressInfo structure contains a submember called SymbolInfo, which is of NIOSymbol_t type.
                    // This structure keeps all total information about the addressed I/O datum except for the symbol name.
                    // To keep the link to the symbol name, store the symbol handle in this object!
                    LANTAVIADrvClassLibrary.CICSDrvSymbol parsedHierSymbol = null;
                    if (NIOWrapper.NIOAPI.ParseIOAddressAtDrv(hierSymbol.FullAddress, ref parsedHierSymbol))
                    {
                        if (parsedHierSymbol != null)
                        {
                            addressInfoObject.SymbolInfo = parsedHierSymbol;
                            // SymbolInfo has already been replaced when ParseError is checked, so
                            // a non-zero code leaves the rejected symbol in addressInfoObject
                            // while the method returns false.
                            if(addressInfoObject.SymbolInfo.ParseError != 0)
                            {
                                // Error
                                string errorStr = string.Format("SOLNENIA UA Server Thread: FillAddressInfoObjectFromHierarchicalSymbolObject: Failed to parse the I/O address {0} of symbol {1}! Error path 1",
                                                                hierSymbol.FullAddress, symbolName);

                                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, errorStr);
                                this.logger.LogError(errorStr);

                                rc = false;
                            }
                        }
                        else
                        {
                            string errorStr = string.Format("SOLNENIA UA Server Thread: FillAddressInfoObjectFromHierarchicalSymbolObject: Failed to parse the I/O address {0} of symbol {1}! Error path 2",
                                                            hierSymbol.FullAddress, symbolName);

                            this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, errorStr);
                            this.logger.LogError(errorStr);

                            rc = false;
                        }
                    }
                    else
                    {
                        string errorStr = string.Format("SOLNENIA UA Server Thread: FillAddressInfoObjectFromHierarchicalSymbolObject: Failed to parse the I/O address {0} of symbol {1}!  Error path 3",
                            hierSymbol.FullAddress, symbolName);

                        this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, errorStr);
                        this.logger.LogError(errorStr);

                        rc = false;
                    }
                }
                else
                {
                    string errorStr = string.Format("SOLNENIA UA Server Thread: FillAddressInfoObjectFromHierarchicalSymbolObject: Failed to get property values of symbol {0}!", symbolName);
                   
                    this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, errorStr);
                    this.logger.LogError(errorStr);

                    rc = false;
                }
            }
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: FillAddressInfoObjectFromHierarchicalSymbolObject: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);

                rc = false;
            }

            return rc;
        }

        /// <summary>
        /// Builds an address-info object whose identifier is the parent folder identifier, a dot
        /// and the symbol name, fills it from the hierarchical symbol and passes it to
        /// SetSingleHierachicalLeafSymbolNode. For example, folder identifier "Line1.Symbols.DB5"
        /// and symbol "Speed" give "Line1.Symbols.DB5.Speed". Failures of the fill or set step are
        /// only logged and leave rc true; only an exception makes the method return false.
        /// </summary>
        private bool AddSingleHierachicalLeafSymbolNode(string driverObjectName, NodeId symbolsFolderNodeId, uint symbolHandle, string symbolName, bool addNodesToNodeManager)
        {
            bool rc = true;

            try
            {
                string symbolsFolderNodeIdIdentifier = symbolsFolderNodeId.Identifier.ToString();

                GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject =
                    new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo(symbolsFolderNodeIdIdentifier + "." + symbolName);
                // DrvObjectName links the address info to its driver object; neither fill method
                // touches it, so it must be set here.
                addressInfoObject.DrvObjectName = driverObjectName;

                if (FillAddressInfoObjectFromHierarchicalSymbolObject(symbolName, symbolHandle, ref addressInfoObject))
                {
                    if (!SetSingleHierachicalLeafSymbolNode(true, symbolsFolderNodeIdIdentifier, symbolsFolderNodeId, symbolName, addressInfoObject, addNodesToNodeManager))
                    {
                        this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleHierachicalLeafSymbolNode: SetSingleHierachicalLeafSymbolNode() returned with error");
                    }
                }
                else
                {
                    this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleHierachicalLeafSymbolNode: FillAddressInfoObjectFromHierarchicalSymbolObject() returned with error");
                }
            }
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleHierachicalLeafSymbolNode: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);
                rc = false;
            }

            return rc;
        }

        /// <summary>
        /// Creates only an object node for a branch below the given parent, through
        /// SetSingleBranchSymbolNode with addNode set to true; no address is resolved for a branch.
        /// As in the leaf variant, a false result from the set step is logged without changing rc.
        /// </summary>
        private bool AddSingleHierachicalBranchSymbolNode(string driverObjectName, NodeId symbolsFolderNodeId, uint symbolHandle, string symbolName)
        {
            bool rc = true;

            try
            {
                string symbolsFolderNodeIdIdentifier = symbolsFolderNodeId.Identifier.ToString();

                if (!SetSingleBranchSymbolNode(true,
                                          symbolsFolderNodeIdIdentifier,
                                          symbolsFolderNodeId,
                                          symbolName))
                {
                    this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleHierachicalBranchSymbolNode: SetSingleBranchSymbolNode() returned with error!");
                }
            }
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleHierachicalBranchSymbolNode: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);
                rc = false;
            }

            return rc;
        }

        /// <summary>
        /// Flat counterpart of the hierarchical leaf method: the address comes from
        /// FillAddressInfoObjectFromPhysicalSymbolObject, so Handle and MemAreaString are set, and
        /// SetSingleFlatPhysicalSymbolNode builds the node. addNodesToNodeManager is passed through
        /// unchanged: AddDriverObjectSymbolNodes forwards its own flag, and
        /// UpdateAllSymbolNodesOfDriverObject passes true. Failures of fill or set are only logged;
        /// rc turns false only on an exception.
        /// </summary>
        private bool AddSingleFlatPhysicalSymbolNode(string driverObjectName, NodeId symbolsFolderNodeId, uint symbolHandle, string symbolName, bool addNodesToNodeManager)
        {
            bool rc = true;

            try
            {
                string symbolsFolderNodeIdIdentifier = symbolsFolderNodeId.Identifier.ToString();

                GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject =
                    new GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo(symbolsFolderNodeIdIdentifier + "." + symbolName);
                addressInfoObject.DrvObjectName = driverObjectName;

                if (FillAddressInfoObjectFromPhysicalSymbolObject(symbolName, symbolHandle, ref addressInfoObject))
                {
                    if (!SetSingleFlatPhysicalSymbolNode(symbolsFolderNodeIdIdentifier, symbolsFolderNodeId, symbolName, addressInfoObject, addNodesToNodeManager))
                    {
                        this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleFlatPhysicalSymbolNode: SetSingleFlatPhysicalSymbolNode() returned with error!");
                    }
                }
                else
                {
                    this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleFlatPhysicalSymbolNode: FillAddressInfoObjectFromPhysicalSymbolObject() returned with error!");
                }
            }
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddSingleFlatPhysicalSymbolNode: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);
                rc = false;
            }

            return rc;
        }

        /// <summary>
        /// Refreshes an existing flat symbol node from a newly obtained handle without recreating
        /// it. The address-info object is found as the UserData of the child variable
        /// "&lt;folder&gt;.&lt;name&gt;.Value"; for folder "Press.Symbols" and name "Temp", the
        /// lookup uses "Press.Symbols.Temp.Value". When that variable or its UserData is missing,
        /// the method does nothing and returns true. It has no catch of its own, so exceptions
        /// reach the caller's handler.
        /// </summary>
        private bool UpdateSingleSymbolNode(string driverObjectName, NodeId symbolsFolderNodeId, Node symbolNode, uint symbolHandle, string symbolName)
        {
            bool rc = true;

            // The address info bound to the Value node is refreshed in place, so its value and the
            // subscriptions on it stay; then it is rebound as AddSingleFlatPhysicalSymbolNode does
            // without adding nodes.
            string symbolsFolderNodeIdIdentifier = symbolsFolderNodeId.Identifier.ToString();
            // The as-casts and the ?. operator turn a missing node, a non-variable node or
            // UserData of another type into null instead of an exception.
            var addressInfoObject = (m_server.NodeManager.FindInMemoryNode(new NodeId(symbolsFolderNodeIdIdentifier + "." + symbolName + ".Value", m_server.InstanceNamespaceIndex)) as VariableNode)?.UserData as GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo;
            // symbolBefore keeps the current SymbolInfo reference; the fill step assigns a new
            // parsed object rather than changing this one, so the old address stays readable for
            // the comparison below.
            var symbolBefore = addressInfoObject?.SymbolInfo;
            if (addressInfoObject != null && FillAddressInfoObjectFromPhysicalSymbolObject(symbolName, symbolHandle, ref addressInfoObject))
            {
                // rc is the result of this rebind alone, which runs with addNodesToNodeManager
                // false; a failed fill above skips it and leaves rc true.
                rc = SetSingleFlatPhysicalSymbolNode(symbolsFolderNodeIdIdentifier, symbolsFolderNodeId, symbolName, addressInfoObject, false);

                // A moved address takes the exception of the kept subscriptions along: deregistered
                // at the old address, then registered at the new one with the same cookie.
                lock (addressInfoObject.Value.MonitoredItems)
                {
                    // Holding the lock on MonitoredItems keeps its Count stable while this
                    // decision is made and the driver calls run. Nothing is re-registered when the
                    // address is unchanged or when no items are monitored.
                    if (addressInfoObject.SymbolInfo.FullAddress != symbolBefore.FullAddress && addressInfoObject.Value.MonitoredItems.Count > 0)
                    {
                        // The array fixes the order: the old symbol goes first with a first
                        // argument of false, then the new one with true. For a move from address A
                        // to address B, the driver is called for A with false, then for B with
                        // true.
                        foreach (var symbol in new[] { symbolBefore, addressInfoObject.SymbolInfo })
                        {
                            // Every field the driver call needs comes from the symbol of the
                            // current iteration, with the enums narrowed to the byte, uint and
                            // ushort parameter widths; AcquireCookie is called once per iteration.
                            RegisterDataChangeExceptionAtDriver(symbol != symbolBefore, symbol.DBNo, (uint)symbol.MemArea, symbol.TiaShMemOffset, symbol.BitNo, symbol.FullAddress, (byte)symbol.DataType, (byte)symbol.EguType, (ushort)symbol.ArraySize, addressInfoObject.AcquireCookie());
                        }
                    }
                }
            }

            return rc;
        }
        
        /// <summary>
        /// Re-synchronises one symbol node with the driver. It reads the node's browse name and
        /// fetches the driver's flat symbol list. The node is then refreshed from the handle at the
        /// matching index, or deleted with its children when the name is gone. The handle and name
        /// lists are parallel, so for names ["A","B"] with handles [10,20], node "B" gets index 1
        /// and handle 20. A missing node or a failed fetch is only logged; rc becomes false only on
        /// an exception.
        /// </summary>
        private bool UpdateSingleSymbolNodeOfDriverObject(LANTAVIADrvClassLibrary.CICSDrvObjectsWhSymbolList drvObject, string driverObjectName, NodeId driverObjectNodeId, NodeId symbolNodeId)
        {
            bool rc = true;

            try
            {
                // The as-cast gives null both for an absent node and for a node that is not an
                // InstanceNode, and both cases take the logged else branch.
                InstanceNode symbolNode = m_server.NodeManager.FindInMemoryNode(symbolNodeId) as InstanceNode;

                if (symbolNode != null)
                {
                    string symbolName = symbolNode.BrowseName.Name;

                    List<uint> handlesList = new List<uint>();
                    List<string> symbolsList = new List<string>();

                    // An empty path with false is the same call UpdateAllSymbolNodesOfDriverObject
                    // makes, so both methods see the same flat list.
                    if (drvObject.GetSymbols("", false, ref handlesList, ref symbolsList))
                    {
                        // The parent passed on is "<driver object identifier>.Symbols", the folder
                        // where UpdateAllSymbolNodesOfDriverObject places flat symbol nodes.
                        NodeId entryParentNodeId = new NodeId(driverObjectNodeId.Identifier.ToString() + ".Symbols", m_server.InstanceNamespaceIndex);
                        
                        int handleIndex = -1;
                        // IndexOf matches names exactly and returns the first hit, so if a name
                        // appears twice, the first handle is used.
                        if ((handleIndex = symbolsList.IndexOf(symbolName)) >= 0)
                        {
                            UpdateSingleSymbolNode(driverObjectName, entryParentNodeId, symbolNode, handlesList[handleIndex], symbolName);
                        }
                        else
                        {
                            // The trailing true deletes the node's children as well, matching the
                            // recursive pruning in the sync methods.
                            m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, symbolNodeId, true);
                        }
                    }
                    else
                    {
                        this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: UpdateSingleSymbolNodeOfDriverObject: Symbol not found in BGS!");
                    }
                }
                else
                {
                    this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: UpdateSingleSymbolNodeOfDriverObject: Symbol node not in node manager!");
                }
            }
            catch (Exception exIn)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: UpdateSingleSymbolNodeOfDriverObject: Exception! See the log file for a detailed fault description");
                this.logger.LogException(exIn, exIn.StackTrace);
                rc = false;
            }

            return rc;
        }

        /// <summary>
        /// Fully re-synchronises a driver object's flat Symbols folder in two passes. The first
        /// pass walks the driver's list, refreshing nodes that exist, adding missing ones with
        /// addNodesToNodeManager true and collecting every name. The second pass deletes each
        /// forward Organizes child of "&lt;identifier&gt;.Symbols" whose browse name was not
        /// collected. Pruning must come after the first pass because it needs the complete name
        /// list.
        /// </summary>
        private bool UpdateAllSymbolNodesOfDriverObject(LANTAVIADrvClassLibrary.CICSDrvObjectsWhSymbolList drvObject, string driverObjectName, NodeId driverObjectNodeId)
        {
            bool rc = true;

            try
            {
                List<uint> handlesList = new List<uint>();
                List<string> symbolsList = new List<string>();

                //
                // Get all symbols currently known by BGS.
                //
                // Note:
                // Bit-addressed symbols appear with handles of physical address offset, i.e. address % 8 = 0 => address does not appear in symbols list. 
                //
                if (drvObject.GetSymbols("", false, ref handlesList, ref symbolsList))
                {
                    string symbolsParentIdentifier = driverObjectNodeId.Identifier.ToString() + ".Symbols";
                    NodeId entriesParentNodeId = new NodeId(symbolsParentIdentifier, m_server.InstanceNamespaceIndex);

                    int i = 0;
                    // bgsSymbolsList holds every name the driver returned in this call and is the
                    // only criterion for keeping a child node.
                    List<string> bgsSymbolsList = new List<string>();
                    string symbolName = string.Empty;
                    
                    // Loop through retrieved symbols
                    foreach (uint symbolHandle in handlesList)
                    {
                        // Get symbol name from symbol name list with current loop index and save it in a list too.
                        symbolName = symbolsList[i++];
                        bgsSymbolsList.Add(symbolName);

                        // The id follows the same dotted scheme the add methods use, so this
                        // lookup finds the nodes created earlier.
                        NodeId symbolNodeId = new NodeId(symbolsParentIdentifier + "." + symbolName, m_server.InstanceNamespaceIndex);

                        Node symbolNode = m_server.NodeManager.FindInMemoryNode(symbolNodeId);

                        //
                        // Determine whether symbol is already registered in node manager.
                        // If yes, then update its node, otherwise, add a new node.
                        //
                        if (symbolNode != null)
                        {
                            UpdateSingleSymbolNode(driverObjectName, entriesParentNodeId, symbolNode, symbolHandle, symbolName);
                        }
                        else
                        {
                            AddSingleFlatPhysicalSymbolNode(driverObjectName, entriesParentNodeId, symbolHandle, symbolName, true);
                        }
                    }

                    //
                    // Now check, whether symbols in nodemanager still exist or not!
                    // In the latter case, delete their nodes recursively!
                    //
                    List<ReferenceNode> childNodes = (m_server.NodeManager.FindInMemoryNode(entriesParentNodeId) as InstanceNode).FindAllReferences();

                    // If the Symbols folder node is missing, the cast above yields null and
                    // FindAllReferences throws; the catch then logs and returns false.
                    InstanceNode childEntryNode = null;

                    // Only Organizes references are examined, the type used when symbol nodes are
                    // created; the IsInverse test skips inverse references, which point to the
                    // folder's parent rather than to its children.
                    foreach (ReferenceNode symbolReference in childNodes.Where(X => X.ReferenceTypeId == ReferenceTypeIds.Organizes))
                    {
                        if (!symbolReference.IsInverse)
                        {
                            //
                            // Get all symbol entries from node manager node
                            //

                            childEntryNode = m_server.NodeManager.FindInMemoryNode(symbolReference.TargetId.ToNodeId(m_server.NamespaceUris)) as InstanceNode;

                            // Children are matched by browse name only, not by node id, so a child
                            // is kept whenever the driver still returns a symbol with the same
                            // name.
                            if (!bgsSymbolsList.Contains(childEntryNode.BrowseName.Name))
                            {
                                m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, childEntryNode.NodeId, true);
                            }
                        }
                    }
                }
                else
                {
                    this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: UpdateAllSymbolNodesOfDriverObject: Failed to get symbols from BGS!");
                }
            }
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: UpdateAllSymbolNodesOfDriverObject: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);
                rc = false;
            }

            return rc;
        }

        /// <summary>
        /// Re-synchronises the children of one branch node. Leaves come first from
        /// GetSymbols(branchSymbolPath, true) and are refreshed or added as leaf nodes. Next,
        /// GetSymbols(branchSymbolPath, false) is walked, skipping handles already seen as leaves,
        /// and the remaining entries are refreshed or added as branch nodes. Last, each forward
        /// Organizes child whose browse name came from neither pass is deleted with its subtree.
        /// Nothing happens, and rc stays true, when the branch node is not in the node manager.
        /// </summary>
        private bool UpdateTiaSymbolNodesOfTiaDB(LANTAVIADrvClassLibrary.CICSDrvObjectsWhSymbolList drvObject, string driverObjectName, NodeId driverObjectNodeId, string branchSymbolPath, NodeId branchSymbolNodeId)
        {
            bool rc = true;

            try
            {
                List<uint> leafHandlesList = new List<uint>();
                List<string> leafSymbolsList = new List<string>();

                List<uint> brancheHandlesList = new List<uint>();
                List<string> brancheSymbolsList = new List<string>();

                int i = 0;
                List<string> bgsSymbolsList = new List<string>();
                string symbolName = "";

                // This type test guards the whole sync, and the later as-cast on the same id
                // relies on it.
                if (m_server.NodeManager.FindInMemoryNode(branchSymbolNodeId) is InstanceNode)
                {
                    // A failed GetSymbols call skips only its own pass; its names are then missing
                    // from bgsSymbolsList, so the pruning below removes the children those names
                    // would have kept.
                    if (drvObject.GetSymbols(branchSymbolPath, true, ref leafHandlesList, ref leafSymbolsList))
                    {
                        if ((leafHandlesList != null) && (leafSymbolsList != null))
                        {
                            // i is reset before each pass because it indexes the name list that
                            // runs parallel to the handle list being walked.
                            i = 0;

                            // Loop through retrieved symbols
                            foreach (uint symbolHandle in leafHandlesList)
                            {
                                // Get symbol name from symbol name list with current loop index and save it in a list too.
                                symbolName = leafSymbolsList[i++];
                                bgsSymbolsList.Add(symbolName);

                                // With ?., a null identifier yields the id ".<name>" instead of
                                // throwing.
                                NodeId symbolNodeId = new NodeId(branchSymbolNodeId.Identifier?.ToString() + "." + symbolName, m_server.InstanceNamespaceIndex);

                                Node symbolNode = m_server.NodeManager.FindInMemoryNode(symbolNodeId);

                                //
                                // Determine whether symbol is already registered in node manager.
                                // If yes, then update its node, otherwise, add a new node.
                                //
                                if (symbolNode != null)
                                {
                                    // An existing node is refreshed through
                                    // UpdateSingleSymbolNode, which acts only if a "<node>.Value"
                                    // variable carries address info.
                                    UpdateSingleSymbolNode(driverObjectName, branchSymbolNodeId, symbolNode, symbolHandle, symbolName);
                                }
                                else
                                {
                                    AddSingleHierachicalLeafSymbolNode(driverObjectName, branchSymbolNodeId, symbolHandle, symbolName, true);
                                }
                            }
                        }
                    }
                    if (drvObject.GetSymbols(branchSymbolPath, false, ref brancheHandlesList, ref brancheSymbolsList))
                    {
                        if ((brancheHandlesList != null) && (brancheSymbolsList != null))
                        {
                            i = 0;

                            // Loop through retrieved symbols
                            foreach (uint symbolHandle in brancheHandlesList)
                            {
                                // Get symbol name from symbol name list with current loop index and save it in a list too.
                                symbolName = brancheSymbolsList[i++];
                                bool branchAdded = true;

                                // Handles already handled as leaves are skipped, so an entry
                                // present in both lists gets only its leaf node and its name is
                                // not collected twice.
                                if (!leafHandlesList.Contains(symbolHandle))
                                {
                                    bgsSymbolsList.Add(symbolName);

                                    NodeId symbolNodeId = new NodeId(branchSymbolNodeId.Identifier?.ToString() + "." + symbolName, m_server.InstanceNamespaceIndex);

                                    Node symbolNode = m_server.NodeManager.FindInMemoryNode(symbolNodeId);

                                    //
                                    // Determine whether symbol is already registered in node manager.
                                    // If yes, then update its node, otherwise, add a new node.
                                    //
                                    if (symbolNode != null)
                                    {
                                        // A branch node made by SetSingleBranchSymbolNode changes
                                        // here only if a "<node>.Value" variable with address info
                                        // exists below it.
                                        UpdateSingleSymbolNode(driverObjectName, branchSymbolNodeId, symbolNode, symbolHandle, symbolName);
                                    }
                                    else
                                    {
                                        branchAdded = AddSingleHierachicalBranchSymbolNode(driverObjectName, branchSymbolNodeId, symbolHandle, symbolName);
                                    }
                                }
                            }
                        }
                    }

                    //
                    // Now check, whether symbols in nodemanager still exist or not!
                    // In the latter case, delete their nodes recursively!
                    //
                    List<ReferenceNode> childNodes = (m_server.NodeManager.FindInMemoryNode(branchSymbolNodeId) as InstanceNode)
                                                        .FindAllReferences();

                    InstanceNode childEntryNode = null;

                    foreach (ReferenceNode symbolReference in childNodes.Where(X => X.ReferenceTypeId == ReferenceTypeIds.Organizes))
                    {
                        if (!symbolReference.IsInverse)
                        {
                            //
                            // Get all symbol entries from node manager node
                            //

                            childEntryNode = m_server.NodeManager.FindInMemoryNode(symbolReference.TargetId.ToNodeId(m_server.NamespaceUris)) as InstanceNode;

                            // The names from both passes are checked together, so leaf and branch
                            // children are judged by one combined list.
                            if (!bgsSymbolsList.Contains(childEntryNode.BrowseName.Name))
                            {
                                m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, childEntryNode.NodeId, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: UpdateTiaSymbolNodesOfTiaDB: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);

                rc = false;
            }

            return rc;
        }

        /// <summary>
        /// Task-returning wrapper around AddDriverObjectSymbolNodes; since the body has no await,
        /// the work runs synchronously on the calling thread and the task is already complete when
        /// it is returned.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> AddDataBlockSymbolNodesAsync(LANTAVIADrvClassLibrary.CICSDrvObjectsWhSymbolList drvobject, string driverObjectName, 
                                                                               string parentSymbol, bool leafs, NodeId symbolParentNodeId, string symbolParentIdentifier, bool addNodesToNodeManager)
        {
            return
                this.AddDriverObjectSymbolNodes(drvobject, driverObjectName, parentSymbol, leafs, symbolParentNodeId, symbolParentIdentifier, addNodesToNodeManager);
        }

        /// <summary>
        /// Adds the first set of flat symbol nodes for a driver object whose SymbolStructure reads
        /// back as HIERARCHICAL. For any other structure, or when the property cannot be read,
        /// nothing is added and true is returned. Each leaf handle from GetSymbols(string.Empty,
        /// true) goes with its parallel name to AddSingleFlatPhysicalSymbolNode. On success, a
        /// "&lt;driver object&gt;.&lt;symbol&gt;" key in m_DrvObjectDict maps to a new symbol
        /// object that carries only the handle. The count and elapsed time are then reported to the
        /// log viewer.
        /// </summary>
        private bool AddDriverObjectSymbolNodes
            (
                LANTAVIADrvClassLibrary.CICSDrvObjectsWhSymbolList   drvobject,
                string                                          driverObjectName,
                string                                          parentSymbol, 
                bool                                            leafs,
                NodeId                                          symbolParentNodeId, 
                string                                          symbolParentIdentifier,
                bool                                            addNodesToNodeManager
            )
        {
            bool    rc = true;

            List<uint>      symbolHandlesList   = new List<uint>();
            List<string>    symbolsNamesList    = new List<string>();

			// i indexes symbolsNamesList in step with the handle being walked, and it advances for
			// every handle, whether or not that handle's node was added.
			int i = 0;

            try
            {
                // The && short-circuits, so SymbolStructure is compared only after
                // GetPropertyValue has fetched it.
                if (   (drvobject.GetPropertyValue(() => drvobject.SymbolStructure))
                    &&  (drvobject.SymbolStructure == LANTAVIADrvClassLibrary.ESymbolStruct.HIERARCHICAL))
                {
					// The measured span covers both the symbol fetch and all node additions.
					DateTime before = System.DateTime.Now;

					// Get all appearing symbol names from BGS
					if (drvobject.GetSymbols(string.Empty, true, ref symbolHandlesList, ref symbolsNamesList))
					{
						if ((symbolHandlesList != null) && (symbolsNamesList != null))
						{
							// cumRt1 and cumRt2 are reset to zero for each driver object before
							// its symbols are walked.
							cumRt1 = 0;
							cumRt2 = 0;

							// Loop through retrieved symbols.
							//
							// Note:
							// in symbols list (hierarchical data type bool) only those symbols appear that have no bit offset (i.e. % 8 == 0).
							foreach (uint symbolHandle in symbolHandlesList)
							{
								// Add node for selected symbol.
								if (AddSingleFlatPhysicalSymbolNode(driverObjectName, symbolParentNodeId, symbolHandle, symbolsNamesList[i], addNodesToNodeManager))
								{
									// For example, driver object "Press" and symbol "Temp" give
									// the key "Press.Temp".
									string driverObjectFullname = string.Format("{0}.{1}", driverObjectName, symbolsNamesList[i]);

									// A duplicate key is only traced, so the first symbol object
									// stored under a key stays in the dictionary.
									if (!m_DrvObjectDict.ContainsKey(driverObjectFullname))
									{

										LANTAVIADrvClassLibrary.CICSDrvSymbol symbol = new LANTAVIADrvClassLibrary.CICSDrvSymbol();
										symbol.Handle = (int)symbolHandle;

										m_DrvObjectDict.Add(driverObjectFullname, symbol);
									}
									else
                                    {
                                        System.Diagnostics.Trace.WriteLine(string.Format("AddDriverObjectSymbolNodes: Duplicate driver object {0}!", driverObjectFullname));
                                    }
								}
								else
								{
									System.Diagnostics.Trace.WriteLine("AddDriverObjectSymbolNodes: AddSingleFlatPhysicalSymbolNode() failed!");
								}

								i++;
							}
						}

						// If GetSymbols succeeds but returns a null list, the loop is skipped and
						// the entry below reports 0 symbols.
						TimeSpan runTime = System.DateTime.Now - before;

						// The count reported is i, the number of handles walked, including those
						// whose node could not be added; with 3 handles and one failure, it still
						// reports 3.
						this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.information, string.Format("DriverObject '{0}': {1} symbols added! runtime = {2}", drvobject.Name, i, runTime.TotalSeconds));
					}
				}
			}
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddDriverObjectSymbolNodes: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);

                rc = false;
            }

            return rc;
        }
    
        /// <summary>
        /// Picks the type definition for a symbol node from its data type, value type and address
        /// type, returning an id in the type namespace, or null when no case matches or an
        /// exception occurs. For BOOLEAN, Input/Output gives 1034 and Data/System gives 1035. For
        /// DWORD, arrays give 1026 or 1027 and scalars 1028 or 1029. Other data types give
        /// 1030/1031 for arrays and 1032/1033 for scalars. For example, a scalar DWORD at a Memory
        /// address maps to 1029.
        /// </summary>
        private NodeId GetSymbolTypeDefinitionId(GalvaVan.LANTAVIA_SRV_UA.CHFBDrvProcessDataAddressInfo addressInfoObject)
        {
            NodeId typeDefintionNodeId = null;

            try
            {
                // Set proper type definition
                switch ((LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addressInfoObject.SymbolInfo.DataType)
                {
                    case LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t.BOOLEAN:

                        // For BOOLEAN, the value type is not consulted, and any address type not
                        // listed here leaves the result null.
                        switch (addressInfoObject.SymbolInfo.AddressType)
                        {
                            case LANTAVIADrvClassLibrary.EAddressType.Input:
                            case LANTAVIADrvClassLibrary.EAddressType.Output:
                                typeDefintionNodeId = new NodeId(1034, m_server.TypeNamespaceIndex);
                                break;
                            case LANTAVIADrvClassLibrary.EAddressType.Data:
                            case LANTAVIADrvClassLibrary.EAddressType.System:
                                typeDefintionNodeId = new NodeId(1035, m_server.TypeNamespaceIndex);
                                break;
                        }

                        break;
                    case LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t.DWORD:

                        // ValueArray selects the array ids; every other value type takes the
                        // scalar ids.
                        if (addressInfoObject.SymbolInfo.ValueType == LANTAVIADrvClassLibrary.EValueType.ValueArray)
                        {
                            switch (addressInfoObject.SymbolInfo.AddressType)
                            {
                                case LANTAVIADrvClassLibrary.EAddressType.Input:
                                case LANTAVIADrvClassLibrary.EAddressType.Output:
                                    typeDefintionNodeId = new NodeId(1026, m_server.TypeNamespaceIndex);
                                    break;
                                case LANTAVIADrvClassLibrary.EAddressType.Data:
                                case LANTAVIADrvClassLibrary.EAddressType.Memory:
                                case LANTAVIADrvClassLibrary.EAddressType.System:
                                    // Only the DWORD branch lists Memory alongside Data and
                                    // System.
                                    typeDefintionNodeId = new NodeId(1027, m_server.TypeNamespaceIndex);
                                    break;
                            }
                        }
                        else
                        {
                            switch (addressInfoObject.SymbolInfo.AddressType)
                            {
                                case LANTAVIADrvClassLibrary.EAddressType.Input:
                                case LANTAVIADrvClassLibrary.EAddressType.Output:
                                    typeDefintionNodeId = new NodeId(1028, m_server.TypeNamespaceIndex);
                                    break;
                                case LANTAVIADrvClassLibrary.EAddressType.Data:
                                case LANTAVIADrvClassLibrary.EAddressType.Memory:
                                case LANTAVIADrvClassLibrary.EAddressType.System:
                                    typeDefintionNodeId = new NodeId(1029, m_server.TypeNamespaceIndex);
                                    break;
                            }
                        }

                        break;
                    default:

                        // In this branch only Input, Output, Data and System are matched, so a
                        // Memory address leaves the result null.
                        if (addressInfoObject.SymbolInfo.ValueType == LANTAVIADrvClassLibrary.EValueType.ValueArray)
                        {
                            switch (addressInfoObject.SymbolInfo.AddressType)
                            {
                                case LANTAVIADrvClassLibrary.EAddressType.Input:
                                case LANTAVIADrvClassLibrary.EAddressType.Output:
                                    typeDefintionNodeId = new NodeId(1030, m_server.TypeNamespaceIndex);
                                    break;
                                case LANTAVIADrvClassLibrary.EAddressType.Data:
                                case LANTAVIADrvClassLibrary.EAddressType.System:
                                    typeDefintionNodeId = new NodeId(1031, m_server.TypeNamespaceIndex);
                                    break;
                            }
                        }
                        else
                        {
                            switch (addressInfoObject.SymbolInfo.AddressType)
                            {
                                case LANTAVIADrvClassLibrary.EAddressType.Input:
                                case LANTAVIADrvClassLibrary.EAddressType.Output:
                                    typeDefintionNodeId = new NodeId(1032, m_server.TypeNamespaceIndex);
                                    break;
                                case LANTAVIADrvClassLibrary.EAddressType.Data:
                                case LANTAVIADrvClassLibrary.EAddressType.System:
                                    typeDefintionNodeId = new NodeId(1033, m_server.TypeNamespaceIndex);
                                    break;
                            }
                        }

                        break;
                }
            }
            catch (Exception exIn)
            {
                // The exception is logged and not rethrown, and the method then returns whatever
                // id had been assigned so far.
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: GetSymbolTypeDefinitionId: Exception! See the log file for a detailed fault description");
                this.logger.LogException(exIn, exIn.StackTrace);
            }

            return typeDefintionNodeId;
        }

        /// <summary>
        /// Creates an object node for a branch symbol when addNode is true; with false it does
        /// nothing and returns true. The requested id is "&lt;folder identifier&gt;.&lt;symbol
        /// name&gt;" in the instance namespace. The node hangs below the folder through a forward
        /// Organizes reference, the reference type the sync methods filter on when pruning.
        /// </summary>
        private bool SetSingleBranchSymbolNode(bool addNode, string symbolsFolderIdentifier, NodeId symbolsFolderNodeId, string symbolName)
        {
            bool rc = true;

            try
            {
                NodeId typeDefintionNodeId = null;

                NodeId requestedNodeId = new NodeId(symbolsFolderIdentifier + "." + symbolName, m_server.InstanceNamespaceIndex);
                if (addNode)
                {
                    //
                    // Set proper type definition.
                    //
                    typeDefintionNodeId = new NodeId(1025, m_server.TypeNamespaceIndex);

                    //
                    // Do node creation
                    //
                    CreateObjectSettings createObjectSettings =
                        new CreateObjectSettings
                        {
                            ParentNodeId = symbolsFolderNodeId,
                            ParentAsOwner = true,
                            // Specify reference type from Namespace 0: Organizes forward references
                            ReferenceTypeId = ReferenceTypeIds.Organizes,
                            // Use a namespace 1 node id: 'Die_Positiv.Symbols.<Tag name>'
                            RequestedNodeId = requestedNodeId,
                            // Specify child node's browse name. Child node id and child node display name is set automatically.
                            BrowseName = new QualifiedName(symbolName, m_server.TypeNamespaceIndex),
                            TypeDefinitionId = typeDefintionNodeId
                        };

                    // The node is created with the server's default request context rather than a
                    // client session's context.
                    m_server.NodeManager.CreateObject(
                        m_server.DefaultRequestContext,
                        createObjectSettings
                    );
                }
            }
            catch (StatusException)
            {
                // StatusException is caught ahead of the general handler, so SDK status failures
                // get their own short message without a logged stack trace; both handlers set rc
                // to false.
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread:SetSingleBranchSymbolNode: Status exception!");
                rc = false;
            }
            catch (Exception ein)
            {
                this.parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SetSingleBranchSymbolNode: Exception! See the log file for a detailed fault description");
                this.logger.LogException(ein, ein.StackTrace);
                rc = false;
            }

            return rc;
        }
 
        #endregion 
    }
}
