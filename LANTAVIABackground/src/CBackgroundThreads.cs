/*
 * Runs the OPC UA server's background work on one dedicated thread, started by the constructor, as
 * a state machine that reads requests from serverThreadMessageQueue. It brings up the UA server,
 * connects the driver process and builds the server and channel nodes, then polls the driver
 * whenever the queue is empty. mainState records the lifecycle phase and serverThreadState names
 * the next step; each loop pass runs exactly one step and then checks for a stop request. Other
 * threads reach it only through messages, and several requests are answered by posting the same
 * message object back on its ResponseQueue. Stop publishes a wait handle that the loop reads as
 * the stop request: channel threads are ended and the driver is disconnected before the handle is
 * set.
 */
namespace LANTAVIA.Background {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Runtime.Remoting;
  using System.Security.Cryptography.X509Certificates;
  using System.Threading;
  using ObvaVia;
  using SOLNENIAClassLibrary;
  using LANTAVIA.GCHelper;
  using LANTAVIA.LogMessageBuffer;
  using LANTAVIA.Logger;
  using LANTAVIADrvClassLibrary;
  using GalvaVan.LANTAVIA_SRV_UA;
  using ServerService;
  using UnifiedAutomation.UaBase;
  using UnifiedAutomation.UaServer;

  public partial class CBackgroundThreads {
    private readonly object m_agentThreadListLock = new object();

    /// <summary>
    /// The only way into the server thread. The foreground and the channel threads post requests
    /// here. It is created in the constructor before the thread starts, so the loop never reads a
    /// null queue.
    /// </summary>
    public CThreadMessageQueue serverThreadMessageQueue;
    protected CThreadMessageQueue forgroundMessageQueue;

    #region pivate data
    private Thread serverThread = null;
    /// <summary>
    /// Doubles as the stop request. While it is null the loop runs on; once Stop assigns it, the
    /// check after the next step switches to the terminate sequence, and the thread sets it when
    /// the loop has ended.
    /// </summary>
    private ManualResetEvent stoppedServerThreadEvent = null;
    private CErrorLogger logger = null;
    private CHFBOPCUAServerService parent;
    private ApplicationInstance m_application;
    private List<CThreadMessage> m_expectedResponses = new List<CThreadMessage>();
    private string m_ApplicationUriFromAppConfig = null;
    // OPC UA Server manager
    private CICSServerManager m_server;
    private List<int> m_fieldHandles;
    private EventFilter m_filter;
    private Node m_ServerNode;
    private NodeId m_opcServerNodeID;
    /// <summary>
    /// Filled by unshown code, keyed by string. TerminateChannelThreads uses each value's
    /// MessageQueue to send the terminate request and its ThreadObject to poll IsAlive.
    /// </summary>
    private Dictionary<string, CChannelThreadData> m_channelThreads;
    private CHFBDrv m_solneniaDrv;
    private CHFBDrvPropertyChangedSink m_drvPropertyChangeSink;
    private uint m_drvPropertyChangeSinkCookie;
    private NodeId m_nodeIdDrvRoot;
    private List<CSigCondEntry> m_signalCondList;
    private List<CHwoEntry> m_hwoList;
    /// <summary>
    /// Also serves as the lock object for GetAllLogViewerMessages. It is created by Server_Thread,
    /// not by the constructor.
    /// </summary>
    private List<CLogMessageBufferElement> m_logViewerEventRingBuffer;
    /// <summary>
    /// Cleared before every AddServerNodes run, so a repeated run starts from an empty list.
    /// </summary>
    private List<string> m_ServerNodeList;
    private List<string> m_ServerNodeListCopy;
    private Dictionary<string, CICSDrvObjectBase> m_DrvObjectDict;
    private Dictionary<string, CHFBDrvPropertyValue> m_DrvVariablesDict;
    private Dictionary<string, CHFBDrvPropertyValue> m_DrvPropertiesDict;
    private Process m_ourProcess;
    /// <summary>
    /// The same instance is also stored in the static
    /// CHFBDrvProcessDataAddressInfo.GCHandleCookieTable when Server_Thread starts.
    /// </summary>
    private CGCHandleCookieTable m_GCHandleCookieTable;

    private uint cumRt1 = 0;
    private uint cumRt2 = 0;

    // exception registration counter
    private uint exceptionRegCounter = 0;
    /// <summary>
    /// Deregistrations are counted apart from registrations. Both counters are uint, so they wrap
    /// to 0 after 4294967295 calls.
    /// </summary>
    private uint exceptionUnregCounter = 0;
    private uint valueChangeCallbackCounter = 0;


    #endregion

    /// <summary>
    /// The server thread is already running when the constructor returns, so parent must supply
    /// Logger and ForgroundMessageQueue before this call. Until a serverStart message arrives, the
    /// thread stays in CheckMessageQueue with mainState serverStopped, polling the driver when
    /// idle.
    /// </summary>
    public CBackgroundThreads(CHFBOPCUAServerService parent) {
      this.parent = parent;
      this.logger = this.parent.Logger;
      this.forgroundMessageQueue = this.parent.ForgroundMessageQueue;

      // Queue for incoming messages from foreground UI (for service thread)
      serverThreadMessageQueue = new CThreadMessageQueue();

      // Thread defaults to a foreground thread. Apart from a fatal exception, only a Stop call
      // leads the loop to End, so the process keeps running until Stop has been handled.
      serverThread = new Thread(Server_Thread);
      serverThread.Start();
    }


    public CErrorLogger Logger {
      get {
        return this.logger;
      }
    }

    /// <summary>
    /// Signals the server thread to terminate and waits up to 10 seconds for it
    /// </summary>
    public void Stop() {
      // Assigning the field is the stop signal itself. The loop notices it after finishing its
      // current step, runs TerminateChannelThreads and then DiconnectFromDriverProcess, and sets
      // this event on exit.
      stoppedServerThreadEvent = new ManualResetEvent(false);
      // Waits at most 10000 ms. If the thread has not reached the end of its state machine by
      // then, Stop returns anyway, closes the event and drops it, so a thread that ends later has
      // no event to set.
      stoppedServerThreadEvent.WaitOne(10000, true);
      stoppedServerThreadEvent.Close();
      stoppedServerThreadEvent = null;
    }

    /// <summary>
    /// ApplicationUri laut App.config
    /// </summary>
    public string ApplicationUriFromAppConfig {
      get { return this.m_ApplicationUriFromAppConfig; }
    }

    /// <summary>
    /// request all messages currently saved in the log viewer buffer
    /// </summary>
    public List<CLogMessageBufferElement> GetAllLogViewerMessages() {
      // Stays null if the copy fails, so callers must handle a null result.
      List<CLogMessageBufferElement> rc = null;

      // Called before Server_Thread has created the buffer, the lock on a null reference throws
      // ArgumentNullException; the catch logs it and the method returns null.
      try {
        // collect all message in the buffer
        lock (m_logViewerEventRingBuffer) {
          // A snapshot copy is returned, so the caller can iterate it without holding the lock.
          // Entries added later do not show up in it.
          rc = this.m_logViewerEventRingBuffer.ToList();
        }
      } catch (Exception e) {
        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: GetAllLogViewerMessages: Exception! See the log file for a detailed fault description");
        this.logger.LogException(e, e.StackTrace);
      }

      return rc;
    }

    /// <summary>
    /// Register or deaktivate a condition at the driver
    /// Use only LANTAVIADrv!
    /// </summary>
    public bool RegisterDataChangeExceptionAtDriver(bool register, UInt32 dataBlockHandle, UInt32 exceptionAddressParam1, UInt32 exceptionAddressParam2, UInt32 exceptionAddressParam3, String exceptionAddressParam4, byte fixBlockType, byte eguType, UInt16 noOfElements, IntPtr cookie) {

      // Both branches make the same driver call with the current process id and the OPC UA
      // exception queue; only the register flag and the counter differ. The byte arguments are
      // cast straight to the driver's block-type and engineering-unit enums.
      bool rc = true;
      try {

        if (register) {
          exceptionRegCounter++;
          // Logs only at every 100th call: 100, 200, 300 and so on. The count from 1 to 99 writes
          // nothing.
          if ((exceptionRegCounter % 100) == 0) {
            logger.LogDebugHist(string.Format("SOLNENIA UA Server Thread::RegisterException called {0} times!", this.exceptionRegCounter));
          }

          // m_ourProcess is set at the top of Server_Thread. A call before that throws, and the
          // catch below returns false.
          rc = m_solneniaDrv.RegisterException(this.m_ourProcess.Id, CICSDrv.CONST_EXCEPTION_QUEUE_OPCUA, true, dataBlockHandle, exceptionAddressParam1, exceptionAddressParam2, exceptionAddressParam3, exceptionAddressParam4, (CICSDrv.EFIXBlockTyp_t)fixBlockType, cookie, (CICSDrv.EEguTyp_t)eguType, noOfElements);
          if (!rc) {
            // A false result from the driver is returned as is. The server loop maps it to
            // ERR_REG_EXC_FAILED.
            this.logger.LogError(string.Format("SOLNENIA UA Server Thread::RegisterException failed! Last hr = {0}", this.m_solneniaDrv.Last_COM_HResult));
          }
        } else {
          this.exceptionUnregCounter++;
          if ((this.exceptionUnregCounter % 100) == 0) {
            this.logger.LogDebugHist(string.Format("SOLNENIA UA Server Thread::DeregisterException called {0} times!", this.exceptionUnregCounter));
          }

          rc = m_solneniaDrv.RegisterException(this.m_ourProcess.Id, CICSDrv.CONST_EXCEPTION_QUEUE_OPCUA, false, dataBlockHandle, exceptionAddressParam1, exceptionAddressParam2, exceptionAddressParam3, exceptionAddressParam4, (CICSDrv.EFIXBlockTyp_t)fixBlockType, cookie, (CICSDrv.EEguTyp_t)eguType, noOfElements);
          if (!rc) {
            this.logger.LogError(string.Format("SOLNENIA UA Server Thread::RegisterException failed! Last hr = {0}", this.m_solneniaDrv.Last_COM_HResult));
          }
        }
      } catch (Exception e) {
        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: RegisterDataChangeExceptionAtDriver: Exception! See the log file for a detailed fault description");
        this.logger.LogException(e, e.StackTrace);
        // A thrown exception and a refused registration both give false, so callers cannot tell
        // them apart.
        rc = false;
      }
      return rc;
    }



    #region Server thread
    /// <summary>
    /// This thread is the engines of the agent and the matching OPC UA processor.
    /// This thread:
    /// - Manges the connect, disconnect methods of
    ///   a) OPC UA server
    ///   b) SOLNENIA driver process
    /// - Starts the UA namespace manager
    /// - Add the OPC UA nodes to the UA server after the namespace manger was started
    /// - Manages the configuration of SOLNENIA channels and symbols
    /// </summary>
    private void Server_Thread() {
      // itmp and dateTime1 hold the licence outcome for PollExceptionsAtDrv: 1 when licensed, -1
      // in demo mode. dateTime1 is reset when the driver connects without a licence.
      int itmp = -1;
      DateTime dateTime1 = DateTime.Now;

      // Its Id identifies this process in every exception registration at the driver.
      this.m_ourProcess = Process.GetCurrentProcess();

      this.m_channelThreads = new Dictionary<string, CChannelThreadData>();

      // new list for all server node IDs
      this.m_ServerNodeList = new List<string>();


      // dictionary for all driver objects (node Id and driver objects)
      this.m_DrvObjectDict = new Dictionary<string, CICSDrvObjectBase>();

      // dictionary for the drv objects and SOLNENIA properties and values of variables
      this.m_DrvVariablesDict = new Dictionary<string, CHFBDrvPropertyValue>();

      // dictionary for the drv objects and SOLNENIA properties and values of properties of variables
      this.m_DrvPropertiesDict = new Dictionary<string, CHFBDrvPropertyValue>();

      // The chained assignment makes the static property and the field refer to one table.
      CHFBDrvProcessDataAddressInfo.GCHandleCookieTable = this.m_GCHandleCookieTable = new CGCHandleCookieTable();

      // Two levels of state: mainState is the lifecycle phase (stopped, waiting for the node
      // manager, terminating and so on), and serverThreadState is the step to run on the next
      // pass.
      EMainOperations mainState = EMainOperations.serverStopped;
      EServerThreadStates serverThreadState = EServerThreadStates.CheckMessageQueue;

      // some states need to store dynamic content or return values between two cycles.
      String nodeIdStringServer = "";
      // Declared outside the loop so it survives between passes. ReloadConfigFromBGS relies on it
      // still holding the serverReload request read on the previous pass.
      CThreadMessage currentMessage = null;
      DateTime dtCurr = DateTime.Now;
      // Starts at thread start, so the first client contact update runs on the first idle pass
      // after m_server exists.
      DateTime dtSessionlastContactTime = DateTime.Now;

      // Try block
      try {
        // 100 is only the initial capacity of the list.
        this.m_logViewerEventRingBuffer = new List<CLogMessageBufferElement>(100);

        // Main statemachine of the driver
        String s = "SOLNENIA UA Server Thread: Started";
        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, s);


        // MAIN LOOP - statemachine
        while (serverThreadState != EServerThreadStates.End) {
          try {

            // state machine of main thread
            switch (serverThreadState) {
              case EServerThreadStates.CheckMessageQueue:
                // Query for incoming messages. Messages are either responses or requests.
                s = "SOLNENIA UA Server Thread: Check Message Queue";

                // Only one message is handled per pass. A null from Remove is ignored, and the
                // state stays CheckMessageQueue.
                if (serverThreadMessageQueue.Count > 0) {
                  // read from queue. Its a raw request or response
                  currentMessage = serverThreadMessageQueue.Remove();
                  if (currentMessage == null) {
                    // Nothing to do...
                  } else {
                    switch (currentMessage.MsgId) {
                      // received commands from foreground are requests
                      case CThreadMessage.EMessageID.serverStart:
                        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Start command received!");
                        // Starts the startup chain: ReadConfig, StartUAStuff, then a wait in
                        // CheckMessageQueue for nodeManagerStarted or nodeManagerStartException.
                        serverThreadState = EServerThreadStates.ReadConfig;
                        break;

                      // received commands from foreground are requests
                      case CThreadMessage.EMessageID.serverStop:
                        // Only mainState changes, and the next step stays CheckMessageQueue. With
                        // mainState back at serverStopped, a later configLoad request is accepted
                        // again.
                        mainState = EMainOperations.serverStopped;
                        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Stop command received!!");
                        break;

                      // received commands from foreground are requests
                      case CThreadMessage.EMessageID.serverReload:
                        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Reload command received");
                        // The next pass answers this same message from ReloadConfigFromBGS,
                        // because no other message is read in between.
                        serverThreadState = EServerThreadStates.ReloadConfigFromBGS;
                        break;

                      case CThreadMessage.EMessageID.nodeManagerStarted:
                        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: UA node manager successfully started");
                        // Resumes the startup chain that StartUAStuff left waiting in
                        // CheckMessageQueue: log viewer nodes, server methods, driver connect,
                        // server nodes, then channel nodes.
                        mainState = EMainOperations.buildNamespaceAgent;
                        serverThreadState = EServerThreadStates.AddServerNodeAndStartLogViewerStuff;
                        break;

                      // received commands from foreground are requests
                      case CThreadMessage.EMessageID.nodeManagerStartException:
                        // The server stays stopped and the next step stays CheckMessageQueue, so
                        // only a new serverStart retries the startup.
                        this.parent.Logger.LogException(currentMessage.Exception);
                        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Exception during start of UA node manager\nSee error log for detailed error information");
                        mainState = EMainOperations.serverStopped;
                        break;

                      // received from channel thread
                      case CThreadMessage.EMessageID.registerException:
                        // A message with this id that is not a CServerThreadMessageRegisterExc
                        // makes the as cast yield null. The resulting exception lands in the
                        // loop's catch, and no response is sent.
                        if (this.RegisterDataChangeExceptionAtDriver(
                            ((currentMessage as CServerThreadMessageRegisterExc)).registerException,
                            ((currentMessage as CServerThreadMessageRegisterExc)).dataBlockHandle,
                            ((currentMessage as CServerThreadMessageRegisterExc)).exceptionAddressParam1,
                            ((currentMessage as CServerThreadMessageRegisterExc)).exceptionAddressParam2,
                            ((currentMessage as CServerThreadMessageRegisterExc)).exceptionAddressParam3,
                            ((currentMessage as CServerThreadMessageRegisterExc)).exceptionAddressParam4,
                            ((currentMessage as CServerThreadMessageRegisterExc)).blockType,
                            ((currentMessage as CServerThreadMessageRegisterExc)).eguType,
                            ((currentMessage as CServerThreadMessageRegisterExc)).noOfElements,
                            ((currentMessage as CServerThreadMessageRegisterExc)).cookie)) {
                          // The caller reads only BG_ErrorCode. ERR_OK means the driver accepted
                          // the registration or deregistration.
                          currentMessage.BG_ErrorCode = EBackgroundErrorCodes.ERR_OK;
                        } else {
                          currentMessage.BG_ErrorCode = EBackgroundErrorCodes.ERR_REG_EXC_FAILED;
                        }

                        // The request object itself is returned. Unlike the reload responses,
                        // MsgSource and MsgDest are not swapped here.
                        if (currentMessage.ResponseQueue != null) {
                          // return the request with the result error code
                          currentMessage.ResponseQueue.Add(currentMessage);
                        }
                        break;

                      case CThreadMessage.EMessageID.reloadChannels:
                        // The reload runs synchronously within this pass, so the response is
                        // posted only after it returns. ResponseQueue is used here without a null
                        // check; for a request without one, the reload still runs and the throw
                        // then lands in the loop's catch.
                        this.ReloadChannels();
                        // The request becomes its own response by swapping source and destination.
                        // BG_ErrorCode is not set in this branch.
                        var mdest = currentMessage.MsgDest;
                        currentMessage.MsgDest = currentMessage.MsgSource;
                        currentMessage.MsgSource = mdest;
                        currentMessage.ResponseQueue.Add(currentMessage);
                        break;
                      case CThreadMessage.EMessageID.reloadSymbolsFolder:
                        // ParentNodeId selects the symbols folder to rebuild.
                        this.ReloadSymbols((currentMessage as CServerThreadMessageSymbolReload).ParentNodeId);
                        var mdest2 = currentMessage.MsgDest;
                        currentMessage.MsgDest = currentMessage.MsgSource;
                        currentMessage.MsgSource = mdest2;
                        currentMessage.ResponseQueue.Add(currentMessage);
                        break;
                      case CThreadMessage.EMessageID.reloadSingleSymbol:
                        this.ReloadSingleSymbol((currentMessage as CServerThreadMessageSymbolReload).ParentNodeId, (currentMessage as CServerThreadMessageSymbolReload).SymbolNodeId);
                        var mdest3 = currentMessage.MsgDest;
                        currentMessage.MsgDest = currentMessage.MsgSource;
                        currentMessage.MsgSource = mdest3;
                        currentMessage.ResponseQueue.Add(currentMessage);
                        break;
                      case CThreadMessage.EMessageID.configLoad:
                        // Accepted only while mainState is serverStopped. The reload then runs
                        // ReloadChannels followed by NodeAddChannels.
                        if (mainState == EMainOperations.serverStopped) {

                          this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Loading configuration...");

                          var configFilePath = (currentMessage as CServerThreadMessage).configFile;

                          // Change the rotState from the previous state
                          mainState = EMainOperations.ChannelReload;
                          // The file path read above is not handed to any following step.
                          serverThreadState = EServerThreadStates.ReloadChannels;
                        } else {
                          this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Configuration load request not allowed while server is running");

                        }
                        break;

                      default:
                        break;
                    }
                  }
                } else {
                  // No message. Wait a little bit and give here a chance to check the CPU consumption on the server
                  // Otherwise this Thread would consume a 100%.
                  Thread.Sleep(15);
                  // With an empty queue the idle path runs PollDrvProperties, then PollDrvExceptions,
                  // then UpdateClientLastContactTime, then back to CheckMessageQueue. Driver polling therefore
                  // only happens while no messages are waiting.
                  serverThreadState = EServerThreadStates.PollDrvProperties;
                }
                break;

              case EServerThreadStates.ReloadChannels:
                // Channel nodes are deleted first and then rebuilt by NodeAddChannels under the
                // server node held in nodeIdStringServer.
                this.DeleteAllChannelNodesAndTheirChildren();
                serverThreadState = EServerThreadStates.NodeAddChannels;
                break;

              case EServerThreadStates.ReadConfig:
                this.LoadConfigFromAppConfigFile();

                // A serverRestarting pass skips StartUAStuff and the wait for the node manager,
                // and goes straight to adding the server nodes.
                if (mainState == EMainOperations.serverRestarting) {
                  serverThreadState = EServerThreadStates.NodeAddServerNodes;
                } else {
                  // Load the App.Config and start the server
                  serverThreadState = EServerThreadStates.StartUAStuff;
                  mainState = EMainOperations.ConfigurationLoaded;
                }
                break;

              case EServerThreadStates.StartUAStuff:
                // After StartUAStuff the thread goes back to the queue and waits for
                // nodeManagerStarted or nodeManagerStartException. Idle driver polling keeps
                // running while it waits.
                this.StartUAStuff();
                mainState = EMainOperations.waitForNodeManagerStarted;
                serverThreadState = EServerThreadStates.CheckMessageQueue;
                break;

              case EServerThreadStates.UpdateClientLastContactTime:
                // The deadline advances from its old value, not from now, so after a stall it
                // catches up on consecutive idle passes. With the deadline at t=0 s and now at
                // t=17 s, the update runs four times in a row, at deadlines 0, 5, 10 and 15, until
                // the deadline of 20 s lies ahead.
                if (DateTime.Now >= dtSessionlastContactTime) {
                  this.SessionUpdateClientLastContactTime();
                  dtSessionlastContactTime = dtSessionlastContactTime + new TimeSpan(0, 0, 5);
                }
                serverThreadState = EServerThreadStates.CheckMessageQueue;
                break;

              case EServerThreadStates.AddServerNodeAndStartLogViewerStuff:
                // nodeIdStringServer is filled through ref here and then used by AddServerNodes,
                // AddChannelNodes and ReloadConfigFromBGS. Until this step succeeds, it keeps its
                // initial value.
                if (this.AddServerNodeAndStartLogViewerStuff(ref nodeIdStringServer)) {
                  serverThreadState = EServerThreadStates.AddServerMethodes;
                } else {
                  this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Failed to initialize Log Viewer Variable!");
                  mainState = EMainOperations.serverStopped;
                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                }
                break;

              case EServerThreadStates.AddServerMethodes:
                // A failure in any startup step sets mainState to serverStopped and returns to the
                // queue, so a new serverStart is needed.
                if (this.AddServerMethodes()) {
                  this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: All Server Method Nodes added!");
                  serverThreadState = EServerThreadStates.ConnectToDriverProcess;
                } else {
                  this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Failed to add Server Methods!");
                  mainState = EMainOperations.serverStopped;
                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                }
                break;

              case EServerThreadStates.ConnectToDriverProcess:
                this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Trying to connect Driver Background Process...");
                if (this.ConnectToDriverProcess()) {
                  this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Driver Background Process connected!");

                  // Check if the license is available after connecting.
                  if (!m_solneniaDrv.LicenseDemoMode && m_solneniaDrv.LicenseForOPCUA) {
                    itmp = 1;
                    this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: 'OPC UA' license found! Server runs in licensed mode!");
                  } else {
                    itmp = -1;
                    // Marks when demo mode began; the time is passed to PollExceptionsAtDrv on
                    // every idle pass.
                    dateTime1 = DateTime.Now;
                    this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.warning, "SOLNENIA UA Server Thread: No 'OPC UA' license found! Server runs in demo mode!");
                  }
                  serverThreadState = EServerThreadStates.NodeAddServerNodes;
                } else {
                  this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Failed to connect to Driver Background Process!");
                  mainState = EMainOperations.serverStopped;
                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                }
                break;

              case EServerThreadStates.NodeAddServerNodes:
                this.m_ServerNodeList.Clear();
                // The server node's display name is fixed here; its node id comes from the earlier
                // log viewer step.
                if (this.AddServerNodes("SOLNENIA-Server", nodeIdStringServer, addNodesToNodeManager: true)) {

                  serverThreadState = EServerThreadStates.NodeAddChannels;
                } else {
                  this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Failed to add driver's configuration and statistics nodes!");
                  mainState = EMainOperations.serverStopped;
                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                }
                break;


              case EServerThreadStates.NodeAddChannels:
                // Success ends the startup chain, and the thread returns to handling messages and
                // idle polling.
                if (this.AddChannelNodes(nodeIdStringServer, addNodesToNodeManager: true)) {
                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                } else {
                  this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Failed to add the channels to UA node manager!");
                  mainState = EMainOperations.serverStopped;
                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                }
                break;

              case EServerThreadStates.ReloadConfigFromBGS:
                if (ReloadConfigFromBGS(nodeIdStringServer)) {
                  // The outcome goes back on the requester's queue with source and destination
                  // swapped: ERR_OK here, ERR_ADD_NODES_FAILED on failure.
                  if (currentMessage != null && currentMessage.ResponseQueue != null) {
                    currentMessage.BG_ErrorCode = LANTAVIA.Logger.EBackgroundErrorCodes.ERR_OK;
                    var mdest = currentMessage.MsgDest;
                    currentMessage.MsgDest = currentMessage.MsgSource;
                    currentMessage.MsgSource = mdest;
                    currentMessage.ResponseQueue.Add(currentMessage);
                  }

                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                } else {
                  if (currentMessage != null && currentMessage.ResponseQueue != null) {
                    currentMessage.BG_ErrorCode = LANTAVIA.Logger.EBackgroundErrorCodes.ERR_ADD_NODES_FAILED;
                    var mdest = currentMessage.MsgDest;
                    currentMessage.MsgDest = currentMessage.MsgSource;
                    currentMessage.MsgSource = mdest;
                    currentMessage.ResponseQueue.Add(currentMessage);
                  }
                  serverThreadState = EServerThreadStates.CheckMessageQueue;
                }
                break;

              case EServerThreadStates.PollDrvProperties:
                // The idle path is PollDrvProperties, PollDrvExceptions, then
                // UpdateClientLastContactTime once m_server exists, then back to
                // CheckMessageQueue, with a 15 ms sleep each round.
                this.PollPropertiesAtDrv();
                serverThreadState = EServerThreadStates.PollDrvExceptions;
                break;

              case EServerThreadStates.PollDrvExceptions:
                // itmp is passed by reference, so PollExceptionsAtDrv can change the licence state
                // value that later passes see.
                this.PollExceptionsAtDrv(ref itmp, dateTime1);
                // The sessions exist only once the UA server has been built.
                serverThreadState = m_server != null ? EServerThreadStates.UpdateClientLastContactTime : EServerThreadStates.CheckMessageQueue;
                break;

              case EServerThreadStates.TerminateChannelThreads:
                this.parent.Logger.LogInformation("SOLNENIA UA Server Thread: Termination of channel threads");
                // With no channel threads, the next state is chosen at once in the else branch
                // below, using the same rules.
                if (this.m_channelThreads.Count > 0) {
                  this.parent.Logger.LogInformation("SOLNENIA UA Server Thread: Send terminate message to channel threads");
                  // Send terminate to the channel threads
                  foreach (var ct in m_channelThreads.Values) {
                    // One new terminate request per channel thread, addressed from the server
                    // thread to AgentThread.
                    var terminateThreadMessage = new CThreadMessage(CThreadMessage.EMessageType.Request, CThreadMessage.EMessageID.treadTerminate);
                    terminateThreadMessage.MsgDest = CThreadMessage.EMessageSrcDestThread.AgentThread;
                    terminateThreadMessage.MsgSource = CThreadMessage.EMessageSrcDestThread.ServerThread;
                    ct.MessageQueue.AddPriorized(terminateThreadMessage);
                  }

                  // wait until all channel threads has been terminated.
                  bool isAliveAny = false;
                  // Polls every 250 ms for at most 10 s, which is about 40 checks before giving
                  // up.
                  var waitEndTime = DateTime.Now + new TimeSpan(0, 0, 10);
                  do {
                    isAliveAny = false;
                    // loop cnd and check alive state
                    foreach (var ct in m_channelThreads.Values) {
                      // update aliveFlag with OR
                      isAliveAny |= ct.ThreadObject.IsAlive;
                    }
                    if (isAliveAny) {
                      this.parent.Logger.LogInformation("SOLNENIA UA Server Thread: At least one channel thread still running!");
                      Thread.Sleep(250);
                    } else {
                      this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: All channel threads are terminated!");
                      // The next step depends on why the threads were stopped: disconnecting the
                      // driver when terminating, reloading channels when restarting, and otherwise
                      // returning to the queue.
                      if (mainState == EMainOperations.serverTerminate) {
                        // Disconnect from the driver
                        serverThreadState = EServerThreadStates.DiconnectFromDriverProcess;
                      } else if (mainState == EMainOperations.serverRestarting) {
                        serverThreadState = EServerThreadStates.ReloadChannels;
                      } else {
                        serverThreadState = EServerThreadStates.CheckMessageQueue;
                      }
                    }
                  } while (isAliveAny && (DateTime.Now < waitEndTime));

                  // On timeout serverThreadState is left unchanged, so the next pass sends the
                  // terminate requests again and waits up to another 10 s. Stop itself returns
                  // after its own 10 s.
                  if (isAliveAny) {
                    this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.warning,
                      "SOLNENIA UA Server Thread: Channel thread termination timed-out!");
                  }
                } else {

                  if (mainState == EMainOperations.serverTerminate) {
                    // Disconnect from the driver
                    serverThreadState = EServerThreadStates.DiconnectFromDriverProcess;
                  } else if (mainState == EMainOperations.serverRestarting) {
                    serverThreadState = EServerThreadStates.ReloadChannels;
                  } else {
                    serverThreadState = EServerThreadStates.CheckMessageQueue;
                  }
                }
                break;

              case EServerThreadStates.DiconnectFromDriverProcess:
                // Last step of the terminate sequence; End then leaves the loop.
                this.DisconnectFromDriverProcess();
                this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Driver Background Process disconnected!");
                serverThreadState = EServerThreadStates.End;
                break;

              default:
                break;
            }

            // Runs after every step that did not throw, and it overrides whatever next state that
            // step chose. A stop request can therefore cut the startup chain short. Because
            // mainState becomes serverTerminate, it fires only once.
            if (mainState != EMainOperations.serverTerminate && serverThreadState != EServerThreadStates.End && this.stoppedServerThreadEvent != null) {
              // Stop event ( kein abgeschlossener Task)
              serverThreadState = EServerThreadStates.TerminateChannelThreads;
              mainState = EMainOperations.serverTerminate;
              this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: stop event");
            }

          }
          // Runtime exceptions
          catch (Exception ex) {
            // The step that threw is abandoned. For a request message this means no response is
            // posted.
            this.parent.Logger.LogException(ex, ex.StackTrace);
            this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Exception! See the log file for a detailed fault description");
            // A failed step of the terminate sequence ends the thread; the stop check would not fire again.
            serverThreadState = mainState == EMainOperations.serverTerminate ? EServerThreadStates.End : EServerThreadStates.CheckMessageQueue;
          }
        }

        // stop solnenia
        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: State machine exit");

        // if the stop method was called, signal the waiting caller
        this.stoppedServerThreadEvent?.Set();
      }
      // Fatal exceptions
      catch (Exception ex) {
        // A fatal exception skips setting the stop event, so a waiting Stop call returns only
        // after its 10 s timeout.
        this.parent.Logger.LogException(ex, ex.StackTrace);
        this.parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: Server_Thread: Exception! See the log file for a detailed fault description");
      }

      // Logged on every exit path, after both the normal loop end and a fatal exception.
      this.parent.Logger.LogInformation("SOLNENIA UA Server Thread: Terminated");
    }
    #endregion
  }
}
