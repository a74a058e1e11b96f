/*
 * Defines the messages and queues the background service's threads use to talk to each other, the
 * shared enums for logging, errors, access rights and service state, and three server-thread
 * helpers. A sender builds a CThreadMessage, or a subclass carrying a payload for its message id,
 * sets the source, destination and optional reply queue, and puts it on a CThreadMessageQueue; the
 * consumer polls that queue with Remove. The helpers push a bad status to monitored items, publish
 * log-viewer text as UA events while keeping a bounded copy of recent events, and build select
 * clauses for an event filter. All three catch their own exceptions and report them to the log
 * viewer and logger instead of rethrowing.
 */
using GalvaVan.LANTAVIA_SRV_UA;
using ServerService;
using System;
using System.Collections.Generic;
using System.Threading;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using LANTAVIA.LogMessageBuffer;
using LANTAVIA.Logger;
using DateTime = System.DateTime;
using Exception = System.Exception;

namespace LANTAVIA.Background
{
    static class CServerConstants
    {
        public const int CONFIG_SAVE_CYCLE_SECONDS = 30;
        public const string ROOT_NODE_IDENTIFIER = "SOLNENIA-Server";
        public const int DEMO_TIME_MINUTES = 120;
    }

    public partial class CBackgroundThreads
    {
        /// <summary>
        /// Only None is defined, so any foreground error code set on a message is currently always
        /// None.
        /// </summary>
        public enum EForgroundErrorCodes
        {
            None,
        }

        /// <summary>
        /// Base envelope for all inter-thread messages. Only type and id are fixed by the
        /// constructor; routing, the reply queue and the error fields are set through properties
        /// afterwards and stay at their defaults (null or the first enum member) if the sender
        /// leaves them unset.
        /// </summary>
        public class CThreadMessage
        {
            public enum EMessageSrcDestThread
            {
                Foreground,
                ServerThread,
                AgentThread,
                CommunicationThread,
                UAServerManager,
                UAMethodDispatcher
            }

            public enum EMessageID
            {
                none,
                treadTerminate,
                endpointList,
                serverStart,
                serverStop,
                serverReload,
                configLoad,
                addAgent,
                startAgent,
                addDevice,
                connectToAgentOrDevice,
                deviceCurrentData,
                deviceSampleData,
                deviceErrorMsg,
                nodeManagerStarted,
                nodeManagerStartException,
                registerException,
                reloadChannels,
                reloadSymbolsFolder,
                reloadSingleSymbol,
                reloadTiaBranch,
                sessionCreated,
                sessionActivated,
                sessionClosed,
                sessionUpdateClientLastContactTime
            };

            public enum EMessageType
            {
                Request,
                Response,
                Indication,
            };

            public CThreadMessage(EMessageType _type, EMessageID _id)
            {
                MsgType = _type;
                MsgId = _id;
            }

            public EMessageSrcDestThread MsgSource { get; set; }
            public EMessageSrcDestThread MsgDest { get; set; }

            public EMessageType MsgType { get; set; }
            public EMessageID MsgId { get; set; }

            /// <summary>
            /// Holds a CThreadMessageQueue reference so a reply can be placed on a queue the sender
            /// owns rather than on the receiver's own queue.
            /// </summary>
            public CThreadMessageQueue ResponseQueue { get; set; }

            public EForgroundErrorCodes FG_ErrorCode { get; set; }
            public string FunctionStepWhError { get; set; }
            public EBackgroundErrorCodes BG_ErrorCode { get; set; }
            public string ErrorText { get; set; }
            public Exception Exception { get; set; }
        }

        /// <summary>
        /// Mutex-guarded list used as a FIFO between threads. Every operation except Count takes
        /// the mutex. System.Threading.Mutex has thread affinity, so each WaitOne is released by
        /// the same thread inside the same call.
        /// </summary>
        public class CThreadMessageQueue
        {
            List<CBackgroundThreads.CThreadMessage> queue = null;
            System.Threading.Mutex mtx = null;

            public CThreadMessageQueue()
            {
                queue = new List<CThreadMessage>();
                mtx = new System.Threading.Mutex();
            }

            /// <summary>
            /// Read without taking the mutex, so the value is only a snapshot; a following Remove
            /// can still return null if another thread emptied the queue in between.
            /// </summary>
            public int Count
            {
                get
                {
                    return queue.Count;
                }
            }

            public void Clear()
            {
                mtx.WaitOne();
                queue.Clear();
                mtx.ReleaseMutex();
            }

            public void Add(CThreadMessage req)
            {
                mtx.WaitOne();
                queue.Add(req);
                mtx.ReleaseMutex();
            }

            /// <summary>
            /// Inserts at the head so the message is removed next. Example: the queue holds [A, B];
            /// AddPriorized(C) gives [C, A, B] and Remove returns C. Two priority inserts come out
            /// in reverse order: after AddPriorized(D), the queue is [D, C, A, B].
            /// </summary>
            public void AddPriorized(CThreadMessage req)
            {
                mtx.WaitOne();
                queue.Insert(0, req);
                mtx.ReleaseMutex();
            }

            /// <summary>
            /// Never blocks. It returns null when the queue is empty, so callers must poll and
            /// handle null. Removing index 0 shifts the rest of the list, making each Remove linear
            /// in the queue length.
            /// </summary>
            public CThreadMessage Remove()
            {
                CBackgroundThreads.CThreadMessage result = null;

                mtx.WaitOne();
                if (queue.Count > 0)
                {
                    result = queue[0];
                    queue.RemoveAt(0);
                }
                mtx.ReleaseMutex();
                return result;
            }
        }

        /// <summary>
        /// Message subclasses add public payload fields for specific message ids. A receiver must
        /// cast to the matching subclass before reading them, and a payload the sender never set
        /// keeps its default value.
        /// </summary>
        public class CServerThreadMessage : CThreadMessage
        {
            public string configFile;

            public CServerThreadMessage(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }
        }

        public class CServerThreadMessageStart : CThreadMessage
        {
            public int infoValue;

            public CServerThreadMessageStart(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }
        }

        public class CServerThreadMessageSymbolReload : CThreadMessage
        {
            public NodeId ParentNodeId;
            public NodeId SymbolNodeId;

            public CServerThreadMessageSymbolReload(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }

        }
        public class CServerThreadMessageChannelReload : CThreadMessage
        {
            public CServerThreadMessageChannelReload(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }

        }


        public class CServerThreadMessageAgentDevice : CThreadMessage
        {
            public string agent_name;
            public string device_name;
            public CServerThreadMessageAgentDevice(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }
        }

        public class CServerThreadMessageEndpoint : CThreadMessage
        {
            public string endpoint_EndpointUrl;
            public string endpoint_error;
            public string endpoint_SecurityPolicyUri;
            public string endpoint_SecurityMode;
            public string endpoint_TransportProfileUri;

            public CServerThreadMessageEndpoint(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }
        }

        public class CServerThreadMessageSession : CThreadMessage
        {
            public string session_Name;
            public string session_TransportProtocol;
            public string session_SecurityPolicyUri_Mode;
            public string session_ClientConnectionTime;
            public string session_LastUpdateTime;
            public string session_Identity;

            public CServerThreadMessageSession(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }
        }

        /// <summary>
        /// The payload fields are plain values copied into the message, except cookie, which is an
        /// IntPtr passed through as it is.
        /// </summary>
        public class CServerThreadMessageRegisterExc : CThreadMessage
        {
            public Boolean registerException;
            public uint dataBlockHandle;
            public uint exceptionAddressParam1;
            public uint exceptionAddressParam2;
            public uint exceptionAddressParam3;
            public string exceptionAddressParam4;
            public byte blockType;
            public byte eguType;
            public UInt16 noOfElements;
            public IntPtr cookie;

            public CServerThreadMessageRegisterExc(EMessageType _type, EMessageID _id) : base(_type, _id)
            { }
        }

        public class CSystemFunction
        {
            public int Address;
            public int Function;

            public CSystemFunction()
            {
            }
        }

        /// <summary>
        /// Per-channel bundle that gives each channel its own worker Thread and its own message
        /// queue next to its settings.
        /// </summary>
        private class CChannelThreadData
        {
            public string AgentsFolderNodeIdString { get; set; }
            public int RetryDelayTime { get; set; }
            public string TraceFileBasePath { get; set; }
            public int MaxTraceFilesPerFolder { get; set; }
            public string SimulationFileBasePath { get; set; }
            public Thread ThreadObject { get; set; }
            public CThreadMessageQueue MessageQueue { get; set; }

        }

        enum EMainOperations
        {
            None,
            waitForNodeManagerStarted,
            buildNamespaceAgent,
            serverStopped,
            serverStarted,
            serverRestarting,
            serverTerminate,
            ChannelReload,
            SymbolReload,
            ConfigurationLoaded,
        }

        enum EServerThreadStates
        {
            None,
            CheckMessageQueue,
            ReadConfig,
            StartUAStuff,
            AddServerNodeAndStartLogViewerStuff,
            AddServerMethodes,
            ConnectToDriverProcess,
            DiconnectFromDriverProcess,
            NodeAddServerNodes,
            NodeAddChannels,
            ReloadConfigFromBGS,
            ReloadChannels,
            ReloadSymbols,
            UpdateClientLastContactTime,
            TerminateChannelThreads,
            PollDrvProperties,
            PollDrvExceptions,
            End
        };

        /// <summary>
        /// Status and HasValue are set even when no monitored items exist. The DataValue sent
        /// carries only a status and the two timestamps, with no value. One DataValue instance is
        /// shared by all callbacks. If one callback throws, the remaining items are not notified.
        /// </summary>
        void WriteBadStatusToNodeManager(CHFBDrvProcessValue valueEntry, DateTime timestamp, StatusCode valueStatusCode)
        {
            // The entry's status and timestamp are updated before the try, so the entry reflects
            // the bad status even if notifying the subscribers fails.
            valueEntry.Status = valueStatusCode;
            valueEntry.HasValue = true;
            (valueEntry as CDrvProcessValueOfScalarType).Timestamp = timestamp;
            try
            {
                if (valueEntry.MonitoredItems != null)
                {
                    DataValue tempDataValue = new DataValue();
                    tempDataValue.SourceTimestamp = timestamp;
                    // SourceTimestamp is the caller's time, while ServerTimestamp is the moment of
                    // sending, so the two can differ.
                    tempDataValue.ServerTimestamp = DateTime.UtcNow;
                    tempDataValue.StatusCode = valueStatusCode;
                    foreach (CHFBDrvProcessMonitoredItem drvProcessMonitoredItem in valueEntry.MonitoredItems)
                    {
                        drvProcessMonitoredItem.Callback(null, drvProcessMonitoredItem.ItemHandle, tempDataValue, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so the caller carries on as if the
                // write had completed.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: WriteBadStatusToNodeManager: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(ex, ex.StackTrace);
            }
        }

        /// <summary>
        /// Forwards the parent's log-viewer messages, so every message raised there also becomes a
        /// UA event and an entry in the ring buffer.
        /// </summary>
        private void Parent_NewLogViewerMessageEvent(object sender, CNewLogViewerMessageEventEventArgs e)
        {
            SendLogViewerMessage(e.MessageType, e.Message);
        }

        /// <summary>
        /// Maps the log type to an event severity: error becomes High, warning Medium and
        /// information MediumLow; dummy, debugCOM and debugHist fall through to Low.
        /// </summary>
        private void SendLogViewerMessage(ELOG_ENTRY_TYPES messageType, string message)
        {
            try
            {
                EventSeverity eventSerivity;
                switch (messageType)
                {
                    case ELOG_ENTRY_TYPES.error:
                        eventSerivity = EventSeverity.High;
                        break;
                    case ELOG_ENTRY_TYPES.warning:
                        eventSerivity = EventSeverity.Medium;
                        break;
                    case ELOG_ENTRY_TYPES.information:
                        eventSerivity = EventSeverity.MediumLow;
                        break;
                    default:
                        eventSerivity = EventSeverity.Low;
                        break;
                }

                // The event text combines the enum name and the message, for example
                // ELOG_ENTRY_TYPES.warning with "disk low" gives "warning;disk low". The separate
                // fields hold the bare message and the numeric type.
                var ev = new GenericEvent(m_server.FilterManager);
                ev.Initialize(
                    null,
                    new NodeId(1003, m_server.TypeNamespaceIndex),
                    m_opcServerNodeID,
                    "SOLNENIA-Server",
                    eventSerivity,
                    new LocalizedText(string.Format("{0};{1}", messageType, message))
                );
                // the update the event fields that have meanings defined
                // Time uses the same UTC instant as the buffered copy of the event.
                ev.Set(ev.ToPath(new QualifiedName("Time", m_server.TypeNamespaceIndex)), DateTime.UtcNow);
                ev.Set(ev.ToPath(new QualifiedName("Message", m_server.TypeNamespaceIndex)), message);
                // Stores the enum's underlying number, so warning is sent as 2. Reordering
                // ELOG_ENTRY_TYPES would change what clients receive.
                ev.Set(ev.ToPath(new QualifiedName("MessageType", m_server.TypeNamespaceIndex)), (UInt16)messageType);

                // Keeps at most the 100 newest events: while 100 or more entries are present the
                // oldest is dropped, so after the Add the count is never above 100. Any other code
                // touching this buffer must lock the same object.
                lock (m_logViewerEventRingBuffer)
                {
                    while (m_logViewerEventRingBuffer.Count >= 100)
                        m_logViewerEventRingBuffer.RemoveAt(0);
                    m_logViewerEventRingBuffer.Add(new CLogMessageBufferElement(ev, message, (UInt16)messageType));
                }
                // call ReportEvent on the Node that detected the condition
                m_server.ReportEvent(ev.SourceNode, ev);
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: SendLogViewerMessage: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(ex, ex.StackTrace);
            }


        }
        /// <summary>
        /// Appends one field handle and one select clause as a pair, so index i in m_fieldHandles
        /// describes clause i in m_filter. Every early return adds both or neither, which keeps the
        /// two lists aligned.
        /// </summary>
        private void AddField(RequestContext context, FilterManager filterManager, string eventType, string browsePath, NamespaceTable sourceNamespaceUris)
        {
            try
            {
                NodeId typeDefinitionId = ObjectTypeIds.BaseEventType;

                // An empty event type, or one that fails to parse, falls back to BaseEventType
                // instead of aborting the field.
                if (!String.IsNullOrEmpty(eventType))
                {
                    try
                    {
                        typeDefinitionId = (NodeId)ExpandedNodeId.Parse(
                            eventType,
                            sourceNamespaceUris,
                            context.NamespaceUris);
                    }
                    catch (Exception e)
                    {
                        TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error parsing EventTypeId in event history file. EventTypeId='{0}'", eventType);
                        typeDefinitionId = ObjectTypeIds.BaseEventType;
                    }
                }

                SimpleAttributeOperand clause = new SimpleAttributeOperand();
                clause.TypeDefinitionId = typeDefinitionId;
                clause.AttributeId = (String.IsNullOrEmpty(browsePath)) ? Attributes.NodeId : Attributes.Value;
                // An empty browse path selects the event's own NodeId attribute under
                // ConditionType, with a null field name for its handle.
                if (String.IsNullOrEmpty(browsePath))
                {
                    clause.TypeDefinitionId = ObjectTypeIds.ConditionType;
                    m_fieldHandles.Add(filterManager.CreateFieldHandle(null));
                    m_filter.SelectClauses.Add(clause);
                    return;
                }

                QualifiedName[] browsePaths = null;
                // A browse path that cannot be converted is traced and skipped, so that field is
                // missing from the filter rather than failing the whole set.
                try
                {
                    browsePaths = AbsoluteName.ToQualifiedNames(browsePath, sourceNamespaceUris, context.NamespaceUris);
                    clause.BrowsePath.AddRange(browsePaths);
                    m_fieldHandles.Add(filterManager.CreateFieldHandle(AbsoluteName.ToString(browsePaths)));
                    m_filter.SelectClauses.Add(clause);
                }
                catch (Exception e)
                {
                    TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error parsing BrowsePath in event history file. BrowsePath='{0}'", browsePath);
                    return;
                }
            }
            catch (Exception ex)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: AddField: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(ex, ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// Carries an error code and text fixed at construction. Only Handled can be changed after
    /// that.
    /// </summary>
    public class CBackgroundPopupMessageEventArgs : System.EventArgs
    {
        private string errorText;
        private int errorCode;

        public CBackgroundPopupMessageEventArgs(int _errorCode, string _errorText)
        {
            errorCode = _errorCode;
            errorText = _errorText;
        }

        public bool Handled
        {
            get;
            set; // the one that subscribes should notify this object that he handled the event he has to set this property
        }

        public string ErrorText
        {
            get { return errorText; }
        }

        public int ErrorCode
        {
            get { return errorCode; }
        }
    }
}

namespace TelsaLin.EvleNix
{
    /// <summary>
    /// A delegate with the same name and signature is also declared in GalvaVan.LANTAVIA_SRV_UA.
    /// Delegate types with the same shape are still distinct types, so an instance of one cannot be
    /// assigned to the other without wrapping.
    /// </summary>
    public delegate void DataVariableChanged(GalvaVan.LANTAVIA_SRV_UA.CDrvPropertyValueOfScalarType datasource);
}

namespace GenericParsing
{
    public enum EFieldType
    {
        Delimited,
        FixedWidth,
    }
}

namespace LANTAVIA.Logger
{
    /// <summary>
    /// ERR_OK is the first member, so a message whose BG_ErrorCode was never set reads as ERR_OK.
    /// </summary>
    public enum EBackgroundErrorCodes
    {
        ERR_OK,
        ERR_EXCEPTION,
        ERR_SQL_EXCEPTION,
        ERR_DB_NOT_OPEN,
        ERR_DUPLICATE_ENTRY,
        ERR_ENTRY_NOT_FOUND,
        ERR_NO_DATA,
        ERR_NO_START_FOUND,
        ERR_SECTION_FORMAT,
        ERR_NO_PROBE,
        ERR_ADD_NODES_FAILED,
        ERR_NODE_MANAGER_STARTUP_EXCEPION,
        ERR_NODE_MANAGER_DISPATCH_METHODE_EXCEPION,
        ERR_MT_CONNECT_ERROR,
        ERR_LIVE_AGENT_CALL_FAILED,
        ERR_COMM_INVALID_CURRENT_URI,
        ERR_SIM_PATH_NOT_EXISTING,
        ERR_SIM_PROBE_FILE_NOT_EXISTING,
        ERR_SIM_CURRENT_FILE_NOT_EXISTING,
        ERR_REG_EXC_FAILED,
    }
}

namespace GalvaVan.LANTAVIA_SRV_UA
{
    public delegate void DataVariableChanged(CDrvPropertyValueOfScalarType datasource);

    public enum EAccessControlGroup
    {
        None,
        John,
        Operators,
        Root,
    }

    /// <summary>
    /// Bit flags: the group rights use bits 1, 2 and 4 and the other rights use 8, 16 and 32. The
    /// combined values OR them together; for example ReadWrite = 1|2|8|16 = 27, and Browse = 4|32 =
    /// 36.
    /// </summary>
    [System.Flags]
    public enum EAccessPermissions
    {
        GroupRead = 1,
        GroupWrite = 2,
        GroupBrowse = 4,
        GroupReadWrite = GroupRead | GroupWrite,
        OtherRead = 8,
        OtherWrite = 16,
        OtherBrowse = 32,
        OtherReadWrite = OtherRead | OtherWrite,
        Read = GroupRead | OtherRead,
        Write = GroupWrite | OtherWrite,
        Browse = GroupBrowse | OtherBrowse,
        ReadWrite = Read | Write,
    }
}

namespace ServerService
{
    /// <summary>
    /// The members take the default values 0 to 5 in declaration order (dummy = 0, error = 1 and so
    /// on). These numbers are sent with each log event, so new members should go at the end.
    /// </summary>
    public enum ELOG_ENTRY_TYPES
    {
        dummy,
        error,
        warning,
        information,
        debugCOM,
        debugHist,
    }

    public enum ETraceLevel
    {
        None,
        Error,
        ErrorAndWarning,
        ErrorWarningAndInfo,
        Detailed,
    }

    /// <summary>
    /// The values 1 to 7 match the Windows service control manager's SERVICE_* current-state
    /// constants.
    /// </summary>
    public enum ServiceState
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
        SERVICE_CONTINUE_PENDING = 5,
        SERVICE_PAUSE_PENDING = 6,
        SERVICE_PAUSED = 7,
    }

    /// <summary>
    /// The field order and the 32-bit sizes mirror the Win32 SERVICE_STATUS structure, so
    /// reordering the fields would break any use that depends on that layout.
    /// </summary>
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }
}
