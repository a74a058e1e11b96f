// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaServer): the server manager, its in-memory address space, events and the host-side client entries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnifiedAutomation.UaBase;

namespace UnifiedAutomation.UaServer
{
    /// <summary>
    /// An OPC UA server in memory: namespaces, address space, sessions, monitored items and
    /// events. The public Create/Activate/CloseSession, Read, CreateMonitoredItem,
    /// SubscribeEvents ... are what the SDK's network stack would call for a client.
    /// </summary>
    public class ServerManager
    {
        #region Fields
        internal readonly object m_addressSpaceLock = new object();
        internal readonly Dictionary<NodeId, Node> m_nodes = new Dictionary<NodeId, Node>();
        private readonly List<MonitoredItemHandle> m_monitoredItems = new List<MonitoredItemHandle>();
        private readonly List<EventSubscription> m_eventSubscriptions = new List<EventSubscription>();
        #endregion

        #region Construction
        public ServerManager()
        {
            NamespaceUris = new NamespaceTable();
            DefaultRequestContext = new RequestContext(this);
            FilterManager = new FilterManager();
            SessionManager = new SessionManager(this);
            MessageContext = new ServiceMessageContext();
            CreateStandardNodes();
        }

        /// <summary>
        /// The standard nodes of namespace 0 that the project and its information model refer to.
        /// </summary>
        private void CreateStandardNodes()
        {
            // Namespace 0 here holds only these types plus the Objects and Server objects, and the
            // Server object has no children such as ServerStatus. An OPC UA server's namespace 0
            // holds the whole standard address space.
            AddStandardType(ObjectTypeIds.BaseObjectType, "BaseObjectType", NodeClass.ObjectType, null);
            AddStandardType(ObjectTypeIds.FolderType, "FolderType", NodeClass.ObjectType, ObjectTypeIds.BaseObjectType);
            AddStandardType(ObjectTypeIds.ServerType, "ServerType", NodeClass.ObjectType, ObjectTypeIds.BaseObjectType);
            AddStandardType(ObjectTypeIds.BaseEventType, "BaseEventType", NodeClass.ObjectType, ObjectTypeIds.BaseObjectType);
            AddStandardType(ObjectTypeIds.ConditionType, "ConditionType", NodeClass.ObjectType, ObjectTypeIds.BaseEventType);
            AddStandardType(ObjectTypeIds.GeneralModelChangeEventType, "GeneralModelChangeEventType", NodeClass.ObjectType, ObjectTypeIds.BaseEventType);
            AddStandardType(VariableTypeIds.BaseVariableType, "BaseVariableType", NodeClass.VariableType, null);
            AddStandardType(VariableTypeIds.BaseDataVariableType, "BaseDataVariableType", NodeClass.VariableType, VariableTypeIds.BaseVariableType);
            AddStandardType(VariableTypeIds.PropertyType, "PropertyType", NodeClass.VariableType, VariableTypeIds.BaseVariableType);

            Node objects = AddNode(new ObjectNode { NodeId = ObjectIds.ObjectsFolder, BrowseName = new QualifiedName("Objects"), NodeClass = NodeClass.Object, TypeDefinitionId = ObjectTypeIds.FolderType }, null, null, null);
            AddNode(new ObjectNode { NodeId = ObjectIds.Server, BrowseName = new QualifiedName("Server"), NodeClass = NodeClass.Object, TypeDefinitionId = ObjectTypeIds.ServerType }, objects, ReferenceTypeIds.Organizes, null);
        }

        private void AddStandardType(NodeId nodeId, string name, NodeClass nodeClass, NodeId superTypeId)
        {
            AddNode(new TypeNode { NodeId = nodeId, BrowseName = new QualifiedName(name), NodeClass = nodeClass, SuperTypeId = superTypeId }, null, null, null);
        }
        #endregion

        #region Properties
        public NamespaceTable NamespaceUris { get; }
        public RequestContext DefaultRequestContext { get; }
        public FilterManager FilterManager { get; }
        public SessionManager SessionManager { get; }
        public ServiceMessageContext MessageContext { get; }

        /// <summary>
        /// The application that started this server (null before Start).
        /// </summary>
        public ApplicationInstance Application { get; private set; }
        public bool IsRunning { get; private set; }
        #endregion

        #region Start
        /// <summary>
        /// Called by ApplicationInstance.Start: the server namespace (the application URI) is added,
        /// then OnRootNodeManagerStarted runs.
        /// </summary>
        internal void Start(ApplicationInstance application)
        {
            if (IsRunning)
                throw new StatusException(StatusCodes.BadInvalidState, "The server is already running.");
            Application = application;
            if (!string.IsNullOrEmpty(application.ApplicationUri))
                NamespaceUris.GetIndexOrAppend(application.ApplicationUri);
            OnRootNodeManagerStarted();
            IsRunning = true;
        }

        /// <summary>
        /// A derived server creates and starts its node managers here.
        /// </summary>
        protected virtual void OnRootNodeManagerStarted()
        {
        }
        #endregion

        #region Address space
        internal Node FindNode(NodeId nodeId)
        {
            if (nodeId == null)
                return null;
            lock (m_addressSpaceLock)
            {
                Node node;
                return m_nodes.TryGetValue(nodeId, out node) ? node : null;
            }
        }

        /// <summary>
        /// Adds the node and, with a parent, the reference parent -> node (and its inverse).
        /// </summary>
        internal Node AddNode(Node node, Node parent, NodeId referenceTypeId, BaseNodeManager owner)
        {
            lock (m_addressSpaceLock)
            {
                if (m_nodes.ContainsKey(node.NodeId))
                    throw new StatusException(StatusCodes.BadNodeIdExists, $"Node {node.NodeId} exists.");
                node.m_syncRoot = m_addressSpaceLock;
                node.m_owner = owner;
                if (node.DisplayName == null)
                    node.DisplayName = new LocalizedText(node.BrowseName?.Name);
                m_nodes.Add(node.NodeId, node);
                if (parent != null)
                {
                    AddReference(parent, referenceTypeId, node);
                    InstanceNode instance = node as InstanceNode;
                    if (instance != null)
                        instance.Parent = parent;
                }
                return node;
            }
        }

        internal void AddReference(Node source, NodeId referenceTypeId, Node target)
        {
            lock (m_addressSpaceLock)
            {
                source.m_references.Add(new ReferenceNode(referenceTypeId, false, target));
                target.m_references.Add(new ReferenceNode(referenceTypeId, true, source));
            }
        }

        /// <summary>
        /// Removes the node and every reference to it; with deleteChildren also the nodes whose
        /// parent it is (recursively), else those children lose their parent.
        /// </summary>
        internal void RemoveNode(Node node, bool deleteChildren)
        {
            lock (m_addressSpaceLock)
            {
                foreach (ReferenceNode reference in node.m_references.ToArray())
                {
                    InstanceNode child = reference.Target as InstanceNode;
                    if (!reference.IsInverse && child != null && child.Parent == node)
                    {
                        if (deleteChildren)
                            RemoveNode(child, true);
                        else
                            child.Parent = null;
                    }
                }
                foreach (ReferenceNode reference in node.m_references)
                    reference.Target.m_references.RemoveAll(X => X.Target == node);
                node.m_references.Clear();
                m_nodes.Remove(node.NodeId);
                node.m_syncRoot = null;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Delivers the event to the event subscriptions when its source node is the Server object
        /// or reaches it through notifier references (NotifierParent).
        /// </summary>
        public void ReportEvent(NodeId sourceNodeId, GenericEvent e)
        {
            // Each subscription's callback gets the whole event, because no select or where clause
            // is applied. An OPC UA server sends only the selected fields, and only for events
            // that pass the where clause.
            if (e == null || !ReachesServerObject(sourceNodeId))
                return;
            EventSubscription[] subscriptions;
            lock (m_eventSubscriptions)
            {
                subscriptions = m_eventSubscriptions.ToArray();
            }
            foreach (EventSubscription subscription in subscriptions)
            {
                subscription.Callback(e);
            }
        }

        private bool ReachesServerObject(NodeId sourceNodeId)
        {
            HashSet<NodeId> visited = new HashSet<NodeId>();
            Queue<Node> pending = new Queue<Node>();
            Node source = FindNode(sourceNodeId);
            if (source != null)
                pending.Enqueue(source);
            lock (m_addressSpaceLock)
            {
                while (pending.Count > 0)
                {
                    Node node = pending.Dequeue();
                    if (node.NodeId == ObjectIds.Server)
                        return true;
                    if (!visited.Add(node.NodeId))
                        continue;
                    foreach (ReferenceNode reference in node.m_references)
                    {
                        if (reference.IsInverse && reference.ReferenceTypeId == ReferenceTypeIds.HasNotifier)
                            pending.Enqueue(reference.Target);
                    }
                }
            }
            return false;
        }
        #endregion

        #region Host side: sessions
        public Session CreateSession(string sessionName)
        {
            // No session timeout is set or enforced here, and Touch only records the last contact
            // time. An OPC UA server closes a session that stays inactive longer than its timeout.
            if (!IsRunning)
                throw new StatusException(StatusCodes.BadServerHalted);
            EndpointDescription endpoint = Application.Endpoints.FirstOrDefault();
            Session session = new Session(sessionName, endpoint);
            SessionManager.Add(session);
            return session;
        }

        public void ActivateSession(Session session, UserIdentity identity)
        {
            CheckSession(session);
            // The identity is stored without any check. In OPC UA, ActivateSession validates the
            // client's user identity token.
            session.Identity = identity;
            session.Touch();
            SessionManager.Activate(session);
        }

        /// <summary>
        /// Ends the session's monitored items and event subscriptions, then closes it.
        /// </summary>
        public void CloseSession(Session session)
        {
            CheckSession(session);
            MonitoredItemHandle[] items;
            lock (m_monitoredItems)
            {
                items = m_monitoredItems.Where(X => X.Session == session).ToArray();
            }
            foreach (MonitoredItemHandle item in items)
            {
                DeleteMonitoredItem(item);
            }
            lock (m_eventSubscriptions)
            {
                m_eventSubscriptions.RemoveAll(X => X.Session == session);
            }
            SessionManager.Close(session);
        }

        private void CheckSession(Session session)
        {
            if (session == null || !SessionManager.Contains(session))
                throw new StatusException(StatusCodes.BadSessionIdInvalid);
        }
        #endregion

        #region Host side: read and monitor values
        /// <summary>
        /// Reads the Value attribute through the Read hook of the node's node manager.
        /// </summary>
        public DataValue Read(Session session, NodeId nodeId)
        {
            NodeAttributeHandle handle;
            StatusCode status = GetValueHandle(session, nodeId, out handle);
            if (status.IsBad())
                return new DataValue { StatusCode = status, ServerTimestamp = DateTime.UtcNow };
            session.Touch();
            BaseNodeManager owner = handle.Node.m_owner;
            return (owner != null) ? owner.CallRead(DefaultRequestContext, handle) : BaseNodeManager.ReadValue(handle);
        }

        /// <summary>
        /// Starts monitoring the Value attribute through the node manager's StartDataChangeMonitoring
        /// hook; a bad status is thrown as StatusException.
        /// </summary>
        public MonitoredItemHandle CreateMonitoredItem(Session session, NodeId nodeId, DataChangeEventHandler callback)
        {
            NodeAttributeHandle handle;
            StatusCode status = GetValueHandle(session, nodeId, out handle);
            if (status.IsBad())
                throw new StatusException(status);
            session.Touch();
            MonitoredItemHandle item = new MonitoredItemHandle(session, handle);
            BaseNodeManager owner = handle.Node.m_owner;
            status = (owner != null) ? owner.CallStartDataChangeMonitoring(DefaultRequestContext, item, callback) : BaseNodeManager.StartDefaultMonitoring(item, callback);
            if (status.IsBad())
                throw new StatusException(status);
            lock (m_monitoredItems)
            {
                m_monitoredItems.Add(item);
            }
            return item;
        }

        public void DeleteMonitoredItem(MonitoredItemHandle itemHandle)
        {
            lock (m_monitoredItems)
            {
                if (!m_monitoredItems.Remove(itemHandle))
                    return;
            }
            BaseNodeManager owner = itemHandle.NodeHandle.Node.m_owner;
            if (owner != null)
                owner.CallStopDataChangeMonitoring(DefaultRequestContext, itemHandle);
        }

        private StatusCode GetValueHandle(Session session, NodeId nodeId, out NodeAttributeHandle handle)
        {
            handle = null;
            if (session == null || !SessionManager.Contains(session))
                return StatusCodes.BadSessionIdInvalid;
            VariableNode node = FindNode(nodeId) as VariableNode;
            if (node == null)
                return (FindNode(nodeId) == null) ? StatusCodes.BadNodeIdUnknown : StatusCodes.BadAttributeIdInvalid;
            if ((node.AccessLevel & AccessLevels.CurrentRead) == 0)
                return StatusCodes.BadNotReadable;
            handle = new NodeAttributeHandle(node, Attributes.Value);
            return StatusCodes.Good;
        }
        #endregion

        #region Host side: events
        /// <summary>
        /// Subscribes to the events reported for the Server object; the filter (if any) must be
        /// valid.
        /// </summary>
        public void SubscribeEvents(Session session, EventFilter filter, Action<GenericEvent> callback)
        {
            // Events can be subscribed to only through the Server object, as ReportEvent shows.
            // OPC UA allows an event monitored item on any object whose EventNotifier attribute
            // permits subscriptions.
            CheckSession(session);
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            if (filter != null)
            {
                EventFilterResult result;
                StatusCode status = FilterManager.ValidateFilter(DefaultRequestContext, filter, out result);
                if (status.IsBad())
                    throw new StatusException(status);
            }
            session.Touch();
            lock (m_eventSubscriptions)
            {
                m_eventSubscriptions.Add(new EventSubscription { Session = session, Callback = callback });
            }
        }

        private class EventSubscription
        {
            public Session Session;
            public Action<GenericEvent> Callback;
        }
        #endregion
    }

    #region Request context, filters, message context
    public class RequestContext
    {
        internal RequestContext(ServerManager server)
        {
            NamespaceUris = server.NamespaceUris;
        }

        public NamespaceTable NamespaceUris { get; }
    }

    /// <summary>
    /// Event field handles and event filter checks.
    /// </summary>
    public class FilterManager
    {
        private readonly List<string> m_fieldPaths = new List<string>();
        private readonly Dictionary<EventFilter, int> m_referenceCounts = new Dictionary<EventFilter, int>();

        /// <summary>
        /// The handle of an event field by its browse path (null: the event's node id).
        /// </summary>
        public int CreateFieldHandle(string browsePath)
        {
            lock (m_fieldPaths)
            {
                int index = m_fieldPaths.IndexOf(browsePath ?? string.Empty);
                if (index < 0)
                {
                    m_fieldPaths.Add(browsePath ?? string.Empty);
                    index = m_fieldPaths.Count - 1;
                }
                return index;
            }
        }

        /// <summary>
        /// Each select clause needs a type definition; a Value clause needs a browse path, a
        /// clause without one must select the NodeId attribute.
        /// </summary>
        public StatusCode ValidateFilter(RequestContext context, EventFilter filter, out EventFilterResult result)
        {
            result = new EventFilterResult();
            if (filter == null)
                return StatusCodes.BadEventFilterInvalid;
            // Only the select clauses are checked here, and the where clause is not checked at
            // all. OPC UA also validates the where clause and reports its result in the filter
            // result.
            StatusCode overall = StatusCodes.Good;
            foreach (SimpleAttributeOperand clause in filter.SelectClauses)
            {
                StatusCode status = StatusCodes.Good;
                if (clause == null || clause.TypeDefinitionId == null)
                    status = StatusCodes.BadTypeDefinitionInvalid;
                else if (clause.AttributeId == Attributes.Value && clause.BrowsePath.Count == 0)
                    status = StatusCodes.BadBrowseNameInvalid;
                else if (clause.AttributeId != Attributes.Value && clause.AttributeId != Attributes.NodeId)
                    status = StatusCodes.BadAttributeIdInvalid;
                result.SelectClauseResults.Add(status);
                if (status.IsBad())
                    overall = StatusCodes.BadEventFilterInvalid;
            }
            return overall;
        }

        public void UpdateReferenceCount(EventFilter filter, bool increment)
        {
            if (filter == null)
                return;
            lock (m_referenceCounts)
            {
                int count;
                m_referenceCounts.TryGetValue(filter, out count);
                count += increment ? 1 : -1;
                if (count > 0)
                    m_referenceCounts[filter] = count;
                else
                    m_referenceCounts.Remove(filter);
            }
        }
    }

    public class ServiceMessageContext
    {
        public EncodeableFactory Factory { get; } = new EncodeableFactory();
    }

    /// <summary>
    /// The structure types the server can put into values, by full name.
    /// </summary>
    public class EncodeableFactory
    {
        private readonly Dictionary<string, Type> m_types = new Dictionary<string, Type>();

        public void AddEncodeableType(Type systemType)
        {
            if (systemType == null)
                throw new ArgumentNullException(nameof(systemType));
            lock (m_types)
            {
                m_types[systemType.FullName] = systemType;
            }
        }
    }

    public class TraceServerModuleInfo
    {
    }
    #endregion

    #region Events
    /// <summary>
    /// An event: fields by browse path ("/EventId", "/2:Message" ...).
    /// </summary>
    public class GenericEvent
    {
        private readonly Dictionary<string, object> m_fields = new Dictionary<string, object>();

        public GenericEvent(FilterManager filterManager)
        {
        }

        public NodeId SourceNode { get { return Get(ToPath(new QualifiedName("SourceNode"))) as NodeId; } }

        /// <summary>
        /// Sets the standard fields of the base event type (a new EventId when eventId is null;
        /// Time and ReceiveTime now).
        /// </summary>
        public void Initialize(byte[] eventId, NodeId eventTypeId, NodeId sourceNode, string sourceName, EventSeverity severity, LocalizedText message)
        {
            DateTime now = DateTime.UtcNow;
            Set(ToPath(new QualifiedName("EventId")), eventId ?? Guid.NewGuid().ToByteArray());
            Set(ToPath(new QualifiedName("EventType")), eventTypeId);
            Set(ToPath(new QualifiedName("SourceNode")), sourceNode);
            Set(ToPath(new QualifiedName("SourceName")), sourceName);
            Set(ToPath(new QualifiedName("Time")), now);
            Set(ToPath(new QualifiedName("ReceiveTime")), now);
            Set(ToPath(new QualifiedName("Severity")), (ushort)severity);
            Set(ToPath(new QualifiedName("Message")), message);
        }

        public string ToPath(QualifiedName browseName)
        {
            return AbsoluteName.ToString(new[] { browseName });
        }

        public void Set(string path, object value)
        {
            lock (m_fields)
            {
                m_fields[path] = value;
            }
        }

        /// <summary>
        /// The field's value, or null.
        /// </summary>
        public object Get(string path)
        {
            lock (m_fields)
            {
                object value;
                return m_fields.TryGetValue(path, out value) ? value : null;
            }
        }
    }
    #endregion

    #region Sessions
    public delegate void SessionEventHandler(Session session, SessionEventReason reason);

    public enum SessionEventReason
    {
        Created,
        Activated,
        Closing
    }

    public class SessionManager
    {
        private readonly ServerManager m_server;
        private readonly List<Session> m_sessions = new List<Session>();

        internal SessionManager(ServerManager server)
        {
            m_server = server;
        }

        public event SessionEventHandler SessionCreated;
        public event SessionEventHandler SessionActivated;
        public event SessionEventHandler SessionClosing;

        public List<Session> GetSessions(RequestContext context)
        {
            lock (m_sessions)
            {
                return new List<Session>(m_sessions);
            }
        }

        /// <summary>
        /// Closes every session.
        /// </summary>
        public void Shutdown()
        {
            foreach (Session session in GetSessions(null))
            {
                m_server.CloseSession(session);
            }
        }

        internal bool Contains(Session session)
        {
            lock (m_sessions)
            {
                return m_sessions.Contains(session);
            }
        }

        internal void Add(Session session)
        {
            lock (m_sessions)
            {
                m_sessions.Add(session);
            }
            SessionCreated?.Invoke(session, SessionEventReason.Created);
        }

        internal void Activate(Session session)
        {
            SessionActivated?.Invoke(session, SessionEventReason.Activated);
        }

        internal void Close(Session session)
        {
            SessionClosing?.Invoke(session, SessionEventReason.Closing);
            lock (m_sessions)
            {
                m_sessions.Remove(session);
            }
        }
    }

    public class Session
    {
        internal Session(string sessionName, EndpointDescription endpoint)
        {
            DateTime now = DateTime.UtcNow;
            SessionDiagnostics = new SessionDiagnosticsInfo(
                new SessionDiagnosticsDataType { SessionName = sessionName, ClientConnectionTime = now, ClientLastContactTime = now },
                new SessionSecurityDiagnosticsDataType
                {
                    TransportProtocol = endpoint?.TransportProfileUri,
                    SecurityPolicyUri = endpoint?.SecurityPolicyUri,
                    SecurityMode = (endpoint != null) ? endpoint.SecurityMode : MessageSecurityMode.None
                });
        }

        public object DiagnosticsLock { get; } = new object();
        public SessionDiagnosticsInfo SessionDiagnostics { get; }
        public UserIdentity Identity { get; internal set; }

        internal void Touch()
        {
            lock (DiagnosticsLock)
            {
                SessionDiagnostics.SessionDiagnostics.ClientLastContactTime = DateTime.UtcNow;
            }
        }
    }

    public class SessionDiagnosticsInfo
    {
        internal SessionDiagnosticsInfo(SessionDiagnosticsDataType sessionDiagnostics, SessionSecurityDiagnosticsDataType sessionSecurityDiagnostics)
        {
            SessionDiagnostics = sessionDiagnostics;
            SessionSecurityDiagnostics = sessionSecurityDiagnostics;
        }

        public SessionDiagnosticsDataType SessionDiagnostics { get; }
        public SessionSecurityDiagnosticsDataType SessionSecurityDiagnostics { get; }
    }

    public class UserIdentity
    {
        public UserIdentity(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }
    #endregion
}
