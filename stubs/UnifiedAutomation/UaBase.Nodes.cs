// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaBase): nodes of the in-memory address space.
using System.Collections.Generic;

namespace UnifiedAutomation.UaBase
{
    /// <summary>
    /// A node with its references. The references are kept by the node manager that owns the node.
    /// </summary>
    public class Node
    {
        internal readonly List<ReferenceNode> m_references = new List<ReferenceNode>();
        internal object m_syncRoot;
        internal UnifiedAutomation.UaServer.BaseNodeManager m_owner;

        public NodeId NodeId { get; internal set; }
        public NodeClass NodeClass { get; internal set; }
        public QualifiedName BrowseName { get; internal set; }
        public LocalizedText DisplayName { get; set; }
        public object UserData { get; set; }

        internal object SyncRoot
        {
            get { return m_syncRoot ?? m_references; }
        }

        public List<ReferenceNode> FindAllReferences()
        {
            lock (SyncRoot)
            {
                return new List<ReferenceNode>(m_references);
            }
        }

        /// <summary>
        /// The child (forward Organizes, HasComponent or HasProperty target) with this browse name, or null.
        /// </summary>
        public Node FindChild(QualifiedName browseName)
        {
            lock (SyncRoot)
            {
                foreach (ReferenceNode reference in m_references)
                {
                    if (!reference.IsInverse && ReferenceNode.IsHierarchical(reference.ReferenceTypeId) && reference.Target != null && Equals(reference.Target.BrowseName, browseName))
                        return reference.Target;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return $"{NodeClass} {NodeId} '{BrowseName}'";
        }
    }

    /// <summary>
    /// An object type, variable type, data type or reference type; its children are the instance
    /// declarations that CreateObject copies.
    /// </summary>
    public class TypeNode : Node
    {
        public NodeId SuperTypeId { get; internal set; }
    }

    public class InstanceNode : Node
    {
        public NodeId TypeDefinitionId { get; internal set; }
        public Node Parent { get; internal set; }
    }

    public class ObjectNode : InstanceNode
    {
    }

    public class MethodNode : InstanceNode
    {
    }

    public class VariableNode : InstanceNode
    {
        private Variant m_value;

        public Variant Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                Timestamp = System.DateTime.UtcNow;
            }
        }

        /// <summary>
        /// When Value was last set (UTC).
        /// </summary>
        public System.DateTime Timestamp { get; private set; }
        public NodeId DataType { get; set; }
        public List<uint> ArrayDimensions { get; } = new List<uint>();
        public byte AccessLevel { get; set; } = AccessLevels.CurrentRead;
    }

    /// <summary>
    /// One reference of a node, seen from that node.
    /// </summary>
    public class ReferenceNode
    {
        internal ReferenceNode(NodeId referenceTypeId, bool isInverse, Node target)
        {
            ReferenceTypeId = referenceTypeId;
            IsInverse = isInverse;
            Target = target;
            TargetId = target.NodeId;
        }

        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public ExpandedNodeId TargetId { get; }
        internal Node Target { get; }

        internal static bool IsHierarchical(NodeId referenceTypeId)
        {
            return referenceTypeId == ReferenceTypeIds.Organizes || referenceTypeId == ReferenceTypeIds.HasComponent || referenceTypeId == ReferenceTypeIds.HasProperty;
        }
    }

    public enum ModelChangeStructureVerbMask
    {
        NodeDeleted = 2
    }

    /// <summary>
    /// Event severities on the OPC UA scale 1..1000.
    /// </summary>
    public enum EventSeverity
    {
        Low = 100,
        MediumLow = 300,
        Medium = 500,
        High = 900
    }
}
