// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaServer): the node manager base, node creation from type definitions and the information model import.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnifiedAutomation.UaBase;

namespace UnifiedAutomation.UaServer
{
    #region Settings, handles
    public class CreateObjectSettings
    {
        public NodeId ParentNodeId { get; set; }
        public bool ParentAsOwner { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId RequestedNodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public NodeId TypeDefinitionId { get; set; }

        /// <summary>
        /// The node whose events this object's events go to (a HasNotifier reference from it).
        /// </summary>
        public NodeId NotifierParent { get; set; }
    }

    public class CreateVariableSettings
    {
        public NodeId ParentNodeId { get; set; }
        public bool ParentAsOwner { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId RequestedNodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public NodeId TypeDefinitionId { get; set; }
        public NodeId DataType { get; set; }
        public byte AccessLevel { get; set; } = AccessLevels.CurrentRead;
    }

    public class NodeAttributeHandle
    {
        internal NodeAttributeHandle(Node node, uint attributeId)
        {
            Node = node;
            AttributeId = attributeId;
        }

        public Node Node { get; }
        public uint AttributeId { get; }
        public object UserData { get { return Node.UserData; } }
    }

    public class MonitoredItemHandle
    {
        internal MonitoredItemHandle(Session session, NodeAttributeHandle nodeHandle)
        {
            Session = session;
            NodeHandle = nodeHandle;
        }

        public Session Session { get; }
        public NodeAttributeHandle NodeHandle { get; }
    }

    public delegate void DataChangeEventHandler(Session session, MonitoredItemHandle itemHandle, DataValue value, bool doNotBlock);
    #endregion

    /// <summary>
    /// Creates, finds and deletes nodes in the server's address space and answers reads and
    /// subscriptions of the nodes it created (through the overridable hooks).
    /// </summary>
    public class BaseNodeManager
    {
        private const int MaxInstantiationDepth = 32;

        public BaseNodeManager(ServerManager server, params string[] namespaceUris)
        {
            Server = server ?? throw new ArgumentNullException(nameof(server));
            foreach (string uri in namespaceUris ?? new string[0])
            {
                server.NamespaceUris.GetIndexOrAppend(uri);
            }
        }

        public ServerManager Server { get; }

        public virtual void Startup()
        {
        }

        #region Find / create / delete
        /// <summary>
        /// The node with this id, or null.
        /// </summary>
        public Node FindInMemoryNode(NodeId nodeId)
        {
            return Server.FindNode(nodeId);
        }

        /// <summary>
        /// Creates the object and the children of its type definition (and supertypes): child id =
        /// parent id + "." + child browse name.
        /// </summary>
        public ObjectNode CreateObject(RequestContext context, CreateObjectSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            lock (Server.m_addressSpaceLock)
            {
                Node parent = CheckNewInstance(settings.RequestedNodeId, settings.ParentNodeId, settings.BrowseName);
                NodeId typeId = settings.TypeDefinitionId ?? ObjectTypeIds.BaseObjectType;
                CheckType(typeId, NodeClass.ObjectType);
                Node notifierParent = null;
                if (settings.NotifierParent != null && (notifierParent = Server.FindNode(settings.NotifierParent)) == null)
                    throw new StatusException(StatusCodes.BadNodeIdUnknown, $"Notifier parent {settings.NotifierParent} does not exist.");

                ObjectNode node = new ObjectNode { NodeId = settings.RequestedNodeId, NodeClass = NodeClass.Object, BrowseName = settings.BrowseName, TypeDefinitionId = typeId };
                Server.AddNode(node, parent, settings.ReferenceTypeId ?? ReferenceTypeIds.HasComponent, this);
                if (notifierParent != null)
                    Server.AddReference(notifierParent, ReferenceTypeIds.HasNotifier, node);
                CreateChildren(node, null, typeId, new HashSet<NodeId>(), 0);
                return node;
            }
        }

        public VariableNode CreateVariable(RequestContext context, CreateVariableSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            lock (Server.m_addressSpaceLock)
            {
                Node parent = CheckNewInstance(settings.RequestedNodeId, settings.ParentNodeId, settings.BrowseName);
                NodeId typeId = settings.TypeDefinitionId ?? VariableTypeIds.BaseDataVariableType;
                CheckType(typeId, NodeClass.VariableType);

                VariableNode node = new VariableNode
                {
                    NodeId = settings.RequestedNodeId,
                    NodeClass = NodeClass.Variable,
                    BrowseName = settings.BrowseName,
                    TypeDefinitionId = typeId,
                    DataType = settings.DataType ?? DataTypeIds.BaseDataType,
                    AccessLevel = settings.AccessLevel
                };
                NodeId referenceTypeId = settings.ReferenceTypeId ?? (typeId == VariableTypeIds.PropertyType ? ReferenceTypeIds.HasProperty : ReferenceTypeIds.HasComponent);
                Server.AddNode(node, parent, referenceTypeId, this);
                CreateChildren(node, null, typeId, new HashSet<NodeId>(), 0);
                return node;
            }
        }

        /// <summary>
        /// Deletes the node (and, with deleteChildren, the nodes below it) and the references to it.
        /// </summary>
        public StatusCode DeleteNode(RequestContext context, NodeId nodeId, bool deleteChildren)
        {
            lock (Server.m_addressSpaceLock)
            {
                Node node = Server.FindNode(nodeId);
                if (node == null)
                    return StatusCodes.BadNodeIdUnknown;
                Server.RemoveNode(node, deleteChildren);
                return StatusCodes.Good;
            }
        }

        public StatusCode GetNodeHandle(RequestContext context, NodeId nodeId, uint attributeId, out NodeAttributeHandle handle)
        {
            handle = null;
            Node node = Server.FindNode(nodeId);
            if (node == null)
                return StatusCodes.BadNodeIdUnknown;
            if (attributeId == Attributes.Value && !(node is VariableNode))
                return StatusCodes.BadAttributeIdInvalid;
            if (attributeId < Attributes.NodeId || attributeId > 27)
                return StatusCodes.BadAttributeIdInvalid;
            handle = new NodeAttributeHandle(node, attributeId);
            return StatusCodes.Good;
        }

        /// <summary>
        /// Sets the value a read returns when no hook answers otherwise; null if the node is no variable.
        /// </summary>
        public VariableNode SetVariableDefaultValue(NodeId nodeId, Variant value)
        {
            VariableNode node = Server.FindNode(nodeId) as VariableNode;
            if (node != null)
                node.Value = value;
            return node;
        }

        private Node CheckNewInstance(NodeId requestedNodeId, NodeId parentNodeId, QualifiedName browseName)
        {
            if (requestedNodeId == null)
                throw new StatusException(StatusCodes.BadNodeIdUnknown, "No node id requested.");
            if (browseName == null || string.IsNullOrEmpty(browseName.Name))
                throw new StatusException(StatusCodes.BadBrowseNameInvalid);
            if (Server.FindNode(requestedNodeId) != null)
                throw new StatusException(StatusCodes.BadNodeIdExists, $"Node {requestedNodeId} exists.");
            Node parent = Server.FindNode(parentNodeId);
            if (parent == null)
                throw new StatusException(StatusCodes.BadParentNodeIdInvalid, $"Parent {parentNodeId} does not exist.");
            return parent;
        }

        private void CheckType(NodeId typeId, NodeClass typeClass)
        {
            Node type = Server.FindNode(typeId);
            if (type == null || type.NodeClass != typeClass)
                throw new StatusException(StatusCodes.BadTypeDefinitionInvalid, $"Type definition {typeId} is not a known {typeClass}.");
        }

        /// <summary>
        /// Copies the instance declarations below the declaration node (if any) and below the type
        /// and its supertypes; the first of a browse name wins.
        /// </summary>
        private void CreateChildren(InstanceNode instance, Node declaration, NodeId typeId, HashSet<NodeId> typesOnPath, int depth)
        {
            if (depth > MaxInstantiationDepth)
                return;
            List<KeyValuePair<NodeId, InstanceNode>> declarations = new List<KeyValuePair<NodeId, InstanceNode>>();
            HashSet<QualifiedName> names = new HashSet<QualifiedName>();
            if (declaration != null)
                CollectDeclarations(declaration, declarations, names);
            bool typeAdded = typeId != null && typesOnPath.Add(typeId);
            if (typeAdded)
            {
                HashSet<NodeId> chain = new HashSet<NodeId>();
                for (TypeNode type = Server.FindNode(typeId) as TypeNode; type != null && chain.Add(type.NodeId); type = Server.FindNode(type.SuperTypeId) as TypeNode)
                    CollectDeclarations(type, declarations, names);
            }

            foreach (KeyValuePair<NodeId, InstanceNode> entry in declarations)
            {
                InstanceNode source = entry.Value;
                NodeId childId = new NodeId(Convert.ToString(instance.NodeId.Identifier, CultureInfo.InvariantCulture) + "." + source.BrowseName.Name, instance.NodeId.NamespaceIndex);
                if (Server.FindNode(childId) != null)
                    continue;
                InstanceNode child = CopyDeclaration(source, childId);
                Server.AddNode(child, instance, entry.Key, this);
                CreateChildren(child, source, source.TypeDefinitionId, typesOnPath, depth + 1);
            }
            if (typeAdded)
                typesOnPath.Remove(typeId);
        }

        private static void CollectDeclarations(Node source, List<KeyValuePair<NodeId, InstanceNode>> declarations, HashSet<QualifiedName> names)
        {
            foreach (ReferenceNode reference in source.m_references)
            {
                InstanceNode child = reference.Target as InstanceNode;
                if (!reference.IsInverse && child != null && child.Parent == source && ReferenceNode.IsHierarchical(reference.ReferenceTypeId) && names.Add(child.BrowseName))
                    declarations.Add(new KeyValuePair<NodeId, InstanceNode>(reference.ReferenceTypeId, child));
            }
        }

        private static InstanceNode CopyDeclaration(InstanceNode source, NodeId nodeId)
        {
            InstanceNode copy;
            VariableNode variable = source as VariableNode;
            if (variable != null)
            {
                VariableNode variableCopy = new VariableNode { DataType = variable.DataType, AccessLevel = variable.AccessLevel, Value = variable.Value };
                variableCopy.ArrayDimensions.AddRange(variable.ArrayDimensions);
                copy = variableCopy;
            }
            else if (source is MethodNode)
            {
                copy = new MethodNode();
            }
            else
            {
                copy = new ObjectNode();
            }
            copy.NodeId = nodeId;
            copy.NodeClass = source.NodeClass;
            copy.BrowseName = source.BrowseName;
            copy.DisplayName = source.DisplayName;
            copy.TypeDefinitionId = source.TypeDefinitionId;
            return copy;
        }
        #endregion

        #region Hooks for reads and subscriptions
        /// <summary>
        /// Answers a client's read of the Value attribute; the default returns the node's Value.
        /// </summary>
        protected virtual DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle)
        {
            return ReadValue(nodeHandle);
        }

        /// <summary>
        /// Starts a client's subscription to the Value attribute; the default sends the current
        /// value once.
        /// </summary>
        protected virtual StatusCode StartDataChangeMonitoring(RequestContext context, MonitoredItemHandle itemHandle, DataChangeEventHandler callback)
        {
            // Nothing is sampled after this first call, so later changes reach the client only if
            // an override calls the callback again. An OPC UA server instead samples a monitored
            // item at its sampling interval.
            callback?.Invoke(itemHandle.Session, itemHandle, Read(context, itemHandle.NodeHandle), false);
            return StatusCodes.Good;
        }

        protected virtual void StopDataChangeMonitoring(RequestContext context, MonitoredItemHandle itemHandle)
        {
        }

        internal DataValue CallRead(RequestContext context, NodeAttributeHandle nodeHandle)
        {
            return Read(context, nodeHandle);
        }

        internal StatusCode CallStartDataChangeMonitoring(RequestContext context, MonitoredItemHandle itemHandle, DataChangeEventHandler callback)
        {
            return StartDataChangeMonitoring(context, itemHandle, callback);
        }

        internal void CallStopDataChangeMonitoring(RequestContext context, MonitoredItemHandle itemHandle)
        {
            StopDataChangeMonitoring(context, itemHandle);
        }

        internal static DataValue ReadValue(NodeAttributeHandle nodeHandle)
        {
            VariableNode node = nodeHandle.Node as VariableNode;
            if (node == null || nodeHandle.AttributeId != Attributes.Value)
                return new DataValue { StatusCode = StatusCodes.BadAttributeIdInvalid, ServerTimestamp = DateTime.UtcNow };
            return new DataValue(node.Value, StatusCodes.Good, node.Timestamp, DateTime.UtcNow);
        }

        internal static StatusCode StartDefaultMonitoring(MonitoredItemHandle itemHandle, DataChangeEventHandler callback)
        {
            callback?.Invoke(itemHandle.Session, itemHandle, ReadValue(itemHandle.NodeHandle), false);
            return StatusCodes.Good;
        }
        #endregion

        #region Information model import
        /// <summary>
        /// Loads an information model file (a subset of the NodeSet2 format: NamespaceUris,
        /// UAObjectType, UADataType, UAObject, UAVariable, UAMethod with NodeId, BrowseName,
        /// ParentNodeId, TypeDefinition, SuperType and DataType).
        /// </summary>
        public void ImportUaNodeset(string path)
        {
            // Only the element kinds handled in CreateImportedNode are read. A node's References
            // list and its DisplayName, Description and Value child elements are ignored, so
            // imported variables start without a value and display names fall back to the browse
            // name. The NodeSet2 format defines a node's references and these attributes in
            // exactly those elements.
            XElement root = XDocument.Load(path).Root;
            List<string> uris = root.Elements().Where(X => X.Name.LocalName == "NamespaceUris").Elements().Where(X => X.Name.LocalName == "Uri").Select(X => X.Value.Trim()).ToList();
            ushort[] namespaceMap = new ushort[uris.Count + 1];
            for (int i = 0; i < uris.Count; i++)
            {
                namespaceMap[i + 1] = Server.NamespaceUris.GetIndexOrAppend(uris[i]);
            }

            lock (Server.m_addressSpaceLock)
            {
                List<KeyValuePair<Node, XElement>> imported = new List<KeyValuePair<Node, XElement>>();
                foreach (XElement element in root.Elements())
                {
                    Node node = CreateImportedNode(element, namespaceMap);
                    if (node == null)
                        continue;
                    node.NodeId = ParseImportedNodeId((string)element.Attribute("NodeId"), namespaceMap);
                    node.BrowseName = ParseImportedBrowseName((string)element.Attribute("BrowseName"), namespaceMap);
                    Server.AddNode(node, null, null, this);
                    imported.Add(new KeyValuePair<Node, XElement>(node, element));
                }

                foreach (KeyValuePair<Node, XElement> entry in imported)
                {
                    XElement element = entry.Value;
                    TypeNode type = entry.Key as TypeNode;
                    if (type != null)
                    {
                        type.SuperTypeId = ParseImportedNodeId((string)element.Attribute("SuperType"), namespaceMap);
                        continue;
                    }
                    InstanceNode instance = (InstanceNode)entry.Key;
                    instance.TypeDefinitionId = ParseImportedNodeId((string)element.Attribute("TypeDefinition"), namespaceMap)
                        ?? (instance is ObjectNode ? ObjectTypeIds.BaseObjectType : instance is VariableNode ? VariableTypeIds.BaseDataVariableType : null);
                    NodeId parentId = ParseImportedNodeId((string)element.Attribute("ParentNodeId"), namespaceMap);
                    if (parentId == null)
                        continue;
                    Node parent = Server.FindNode(parentId);
                    if (parent == null)
                        throw new StatusException(StatusCodes.BadParentNodeIdInvalid, $"Parent {parentId} of {instance.NodeId} does not exist.");
                    // Every node that names a ParentNodeId is linked to its parent by
                    // HasComponent, even where its NodeSet2 References give another reference
                    // type, such as HasProperty.
                    Server.AddReference(parent, ReferenceTypeIds.HasComponent, instance);
                    instance.Parent = parent;
                }
            }
        }

        private static Node CreateImportedNode(XElement element, ushort[] namespaceMap)
        {
            switch (element.Name.LocalName)
            {
                case "UAObjectType": return new TypeNode { NodeClass = NodeClass.ObjectType };
                case "UADataType": return new TypeNode { NodeClass = NodeClass.DataType };
                case "UAObject": return new ObjectNode { NodeClass = NodeClass.Object };
                case "UAMethod": return new MethodNode { NodeClass = NodeClass.Method };
                case "UAVariable":
                    return new VariableNode
                    {
                        NodeClass = NodeClass.Variable,
                        DataType = ParseImportedNodeId((string)element.Attribute("DataType"), namespaceMap) ?? DataTypeIds.BaseDataType
                    };
                // UAVariableType, UAReferenceType, UAView and any other NodeSet2 element kinds are
                // skipped here, although they are valid node classes in that format.
                default:
                    return null;
            }
        }

        /// <summary>
        /// "ns=N;..." of the file (N-th Uri of its NamespaceUris) becomes the server's index of that URI.
        /// </summary>
        private static NodeId ParseImportedNodeId(string text, ushort[] namespaceMap)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            NodeId nodeId = NodeId.Parse(text);
            if (nodeId.NamespaceIndex >= namespaceMap.Length)
                throw new FormatException($"Namespace index of '{text}' is not in the file's NamespaceUris.");
            return ExpandedNodeId.WithNamespace(nodeId, namespaceMap[nodeId.NamespaceIndex]);
        }

        private static QualifiedName ParseImportedBrowseName(string text, ushort[] namespaceMap)
        {
            if (string.IsNullOrEmpty(text))
                throw new FormatException("A node without BrowseName.");
            int colon = text.IndexOf(':');
            ushort index;
            if (colon > 0 && ushort.TryParse(text.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                if (index >= namespaceMap.Length)
                    throw new FormatException($"Namespace index of BrowseName '{text}' is not in the file's NamespaceUris.");
                return new QualifiedName(text.Substring(colon + 1), namespaceMap[index]);
            }
            return new QualifiedName(text, 0);
        }
        #endregion
    }
}
