// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaBase): value types, written from the project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnifiedAutomation.UaBase
{
    #region NodeId / ExpandedNodeId / NamespaceTable
    /// <summary>
    /// Node identifier: a numeric (uint) or string identifier in a namespace; compared by value.
    /// </summary>
    public class NodeId
    {
        public NodeId(uint identifier, ushort namespaceIndex)
        {
            Identifier = identifier;
            NamespaceIndex = namespaceIndex;
        }

        public NodeId(string identifier, ushort namespaceIndex)
        {
            Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
            NamespaceIndex = namespaceIndex;
        }

        public object Identifier { get; }
        public ushort NamespaceIndex { get; }

        /// <summary>
        /// Parses "ns=1;s=Name", "ns=1;i=1002", "i=85" or "s=Name".
        /// </summary>
        public static NodeId Parse(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            string rest = text.Trim();
            ushort ns = 0;
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                int semi = rest.IndexOf(';');
                if (semi < 0)
                    throw new FormatException($"Invalid NodeId '{text}'.");
                ns = ushort.Parse(rest.Substring(3, semi - 3), CultureInfo.InvariantCulture);
                rest = rest.Substring(semi + 1);
            }
            // Only the numeric (i=) and string (s=) forms are read. OPC UA also defines Guid (g=)
            // and opaque (b=) identifiers, and in this stub those throw FormatException.
            if (rest.StartsWith("i=", StringComparison.Ordinal))
                return new NodeId(uint.Parse(rest.Substring(2), CultureInfo.InvariantCulture), ns);
            if (rest.StartsWith("s=", StringComparison.Ordinal))
                return new NodeId(rest.Substring(2), ns);
            throw new FormatException($"Invalid NodeId '{text}'.");
        }

        public override bool Equals(object obj)
        {
            NodeId other = obj as NodeId;
            return !ReferenceEquals(other, null) && NamespaceIndex == other.NamespaceIndex && Identifier.Equals(other.Identifier);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(NamespaceIndex, Identifier);
        }

        public static bool operator ==(NodeId a, NodeId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(NodeId a, NodeId b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            string id = (Identifier is uint) ? "i=" + Identifier : "s=" + Identifier;
            return NamespaceIndex == 0 ? id : $"ns={NamespaceIndex};{id}";
        }
    }

    /// <summary>
    /// A node id that may name its namespace by URI instead of by index.
    /// </summary>
    public class ExpandedNodeId
    {
        /// <summary>
        /// Unlike the OPC UA ExpandedNodeId, this stub keeps no server index, only an optional
        /// namespace URI.
        /// </summary>
        private readonly NodeId m_nodeId;

        public ExpandedNodeId(NodeId nodeId)
        {
            m_nodeId = nodeId;
        }

        public ExpandedNodeId(object identifier, string namespaceUri)
        {
            m_nodeId = (identifier is uint) ? new NodeId((uint)identifier, 0) : new NodeId(Convert.ToString(identifier, CultureInfo.InvariantCulture), 0);
            NamespaceUri = namespaceUri;
        }

        public string NamespaceUri { get; }

        /// <summary>
        /// Parses "nsu=URI;s=X" or a NodeId text; a namespace index is read in sourceNamespaceUris
        /// and mapped onto the index of the same URI in targetNamespaceUris.
        /// </summary>
        public static ExpandedNodeId Parse(string text, NamespaceTable sourceNamespaceUris, NamespaceTable targetNamespaceUris)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            string trimmed = text.Trim();
            if (trimmed.StartsWith("nsu=", StringComparison.Ordinal))
            {
                int semi = trimmed.IndexOf(';');
                if (semi < 0)
                    throw new FormatException($"Invalid ExpandedNodeId '{text}'.");
                string uri = trimmed.Substring(4, semi - 4);
                NodeId local = NodeId.Parse(trimmed.Substring(semi + 1));
                int index = (targetNamespaceUris != null) ? targetNamespaceUris.GetIndex(uri) : -1;
                return (index >= 0) ? new ExpandedNodeId(WithNamespace(local, (ushort)index)) : new ExpandedNodeId(local.Identifier, uri);
            }
            NodeId nodeId = NodeId.Parse(trimmed);
            if (nodeId.NamespaceIndex != 0 && sourceNamespaceUris != null && targetNamespaceUris != null)
            {
                string uri = sourceNamespaceUris.GetString(nodeId.NamespaceIndex);
                if (uri == null)
                    throw new FormatException($"Namespace index {nodeId.NamespaceIndex} of '{text}' is not in the source table.");
                int index = targetNamespaceUris.GetIndex(uri);
                return (index >= 0) ? new ExpandedNodeId(WithNamespace(nodeId, (ushort)index)) : new ExpandedNodeId(nodeId.Identifier, uri);
            }
            return new ExpandedNodeId(nodeId);
        }

        public NodeId ToNodeId(NamespaceTable namespaceUris)
        {
            if (NamespaceUri == null)
                return m_nodeId;
            int index = (namespaceUris != null) ? namespaceUris.GetIndex(NamespaceUri) : -1;
            return (index >= 0) ? WithNamespace(m_nodeId, (ushort)index) : null;
        }

        internal static NodeId WithNamespace(NodeId nodeId, ushort namespaceIndex)
        {
            return (nodeId.Identifier is uint) ? new NodeId((uint)nodeId.Identifier, namespaceIndex) : new NodeId((string)nodeId.Identifier, namespaceIndex);
        }

        public static implicit operator ExpandedNodeId(NodeId nodeId)
        {
            return (nodeId == null) ? null : new ExpandedNodeId(nodeId);
        }

        public static explicit operator NodeId(ExpandedNodeId value)
        {
            if (value == null)
                return null;
            if (value.NamespaceUri != null)
                throw new InvalidCastException($"The namespace '{value.NamespaceUri}' has no index; use ToNodeId.");
            return value.m_nodeId;
        }

        public override string ToString()
        {
            return (NamespaceUri == null) ? m_nodeId.ToString() : $"nsu={NamespaceUri};{m_nodeId}";
        }
    }

    /// <summary>
    /// The namespace URIs of a server; index 0 is the OPC UA namespace.
    /// </summary>
    public class NamespaceTable
    {
        private const string OpcUaNamespaceUri = "http://opcfoundation.org/UA/";
        private readonly List<string> m_uris = new List<string>();

        public NamespaceTable()
        {
            m_uris.Add(OpcUaNamespaceUri);
        }

        /// <summary>
        /// The index of the URI, or -1.
        /// </summary>
        public int GetIndex(string uri)
        {
            lock (m_uris) return m_uris.IndexOf(uri);
        }

        public ushort GetIndexOrAppend(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                throw new ArgumentException("A namespace URI is required.", nameof(uri));
            lock (m_uris)
            {
                int index = m_uris.IndexOf(uri);
                if (index < 0)
                {
                    m_uris.Add(uri);
                    index = m_uris.Count - 1;
                }
                return (ushort)index;
            }
        }

        /// <summary>
        /// The URI at the index, or null.
        /// </summary>
        public string GetString(uint index)
        {
            lock (m_uris) return (index < m_uris.Count) ? m_uris[(int)index] : null;
        }
    }
    #endregion

    #region QualifiedName / LocalizedText
    public class QualifiedName
    {
        public QualifiedName(string name)
            : this(name, 0)
        {
        }

        public QualifiedName(string name, ushort namespaceIndex)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; }
        public ushort NamespaceIndex { get; }

        public override bool Equals(object obj)
        {
            QualifiedName other = obj as QualifiedName;
            return other != null && other.NamespaceIndex == NamespaceIndex && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(NamespaceIndex, Name);
        }

        public override string ToString()
        {
            return NamespaceIndex == 0 ? Name : $"{NamespaceIndex}:{Name}";
        }
    }

    /// <summary>
    /// This stub keeps only the text. An OPC UA LocalizedText also carries a locale, which has no
    /// place here and is lost.
    /// </summary>
    public class LocalizedText
    {
        public LocalizedText(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public static implicit operator LocalizedText(string text)
        {
            return (text == null) ? null : new LocalizedText(text);
        }

        public override bool Equals(object obj)
        {
            LocalizedText other = obj as LocalizedText;
            return !ReferenceEquals(other, null) && other.Text == Text;
        }

        public override int GetHashCode()
        {
            return Text?.GetHashCode() ?? 0;
        }

        public static bool operator ==(LocalizedText a, LocalizedText b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(LocalizedText a, LocalizedText b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Text;
        }
    }
    #endregion

    #region StatusCode
    /// <summary>
    /// An OPC UA status code; the top two bits tell good (00), uncertain (01) and bad (10).
    /// </summary>
    public struct StatusCode
    {
        private readonly uint m_code;

        public StatusCode(uint code)
        {
            m_code = code;
        }

        public static StatusCode Good { get { return new StatusCode(StatusCodes.Good); } }

        public bool IsBad()
        {
            return (m_code & 0x80000000) != 0;
        }

        public static implicit operator StatusCode(uint code)
        {
            return new StatusCode(code);
        }

        public static bool operator ==(StatusCode a, StatusCode b)
        {
            return a.m_code == b.m_code;
        }

        public static bool operator !=(StatusCode a, StatusCode b)
        {
            return a.m_code != b.m_code;
        }

        public override bool Equals(object obj)
        {
            return obj is StatusCode && ((StatusCode)obj).m_code == m_code;
        }

        public override int GetHashCode()
        {
            return m_code.GetHashCode();
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// The symbolic name; verbose adds the code in hex.
        /// </summary>
        public string ToString(bool verbose)
        {
            string name = StatusCodes.GetName(m_code);
            if (name == null)
                return $"0x{m_code:X8}";
            return verbose ? $"{name} [0x{m_code:X8}]" : name;
        }
    }

    /// <summary>
    /// The OPC UA status codes the project and this stand-in use (numbers of the OPC UA standard).
    /// </summary>
    public static class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint Uncertain = 0x40000000;
        public const uint Bad = 0x80000000;
        public const uint BadServerHalted = 0x800E0000;
        public const uint BadCertificateInvalid = 0x80120000;
        public const uint BadSessionIdInvalid = 0x80250000;
        public const uint BadWaitingForInitialData = 0x80320000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadNotReadable = 0x803A0000;
        public const uint BadObjectDeleted = 0x803F0000;
        public const uint BadEventFilterInvalid = 0x80470000;
        public const uint BadParentNodeIdInvalid = 0x805B0000;
        public const uint BadNodeIdExists = 0x805E0000;
        public const uint BadBrowseNameInvalid = 0x80600000;
        public const uint BadTypeDefinitionInvalid = 0x80630000;
        public const uint BadTcpEndpointUrlInvalid = 0x80830000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadOutOfService = 0x808D0000;
        public const uint BadInvalidState = 0x80AF0000;

        private static Dictionary<uint, string> s_names;

        internal static string GetName(uint code)
        {
            if (s_names == null)
            {
                s_names = typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Where(X => X.IsLiteral)
                    .ToDictionary(X => (uint)X.GetRawConstantValue(), X => X.Name);
            }
            string name;
            return s_names.TryGetValue(code, out name) ? name : null;
        }
    }

    /// <summary>
    /// Thrown by the SDK with an OPC UA status code (an ApplicationException, HResult 0x80131600).
    /// </summary>
    public class StatusException : ApplicationException
    {
        public StatusException(StatusCode statusCode)
            : this(statusCode, statusCode.ToString(true))
        {
        }

        public StatusException(StatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public StatusCode StatusCode { get; }
    }
    #endregion

    #region Types
    /// <summary>
    /// The OPC UA built-in types (numbers of the standard).
    /// </summary>
    public enum BuiltInType
    {
        Null = 0,
        Boolean = 1,
        SByte = 2,
        Byte = 3,
        Int16 = 4,
        UInt16 = 5,
        Int32 = 6,
        UInt32 = 7,
        Int64 = 8,
        UInt64 = 9,
        Float = 10,
        Double = 11,
        String = 12,
        Variant = 24
    }

    public static class ValueRanks
    {
        public const int Scalar = -1;
        public const int OneDimension = 1;
    }

    /// <summary>
    /// A built-in type with a value rank.
    /// </summary>
    public class TypeInfo
    {
        public TypeInfo(BuiltInType builtInType, int valueRank)
        {
            BuiltInType = builtInType;
            ValueRank = valueRank;
        }

        public BuiltInType BuiltInType { get; }
        public int ValueRank { get; }

        internal static readonly TypeInfo Unknown = new TypeInfo(BuiltInType.Null, ValueRanks.Scalar);

        /// <summary>
        /// The CLR type of one element of this built-in type (null where there is none).
        /// </summary>
        internal static Type GetSystemType(BuiltInType builtInType)
        {
            switch (builtInType)
            {
                case BuiltInType.Boolean: return typeof(bool);
                case BuiltInType.SByte: return typeof(sbyte);
                case BuiltInType.Byte: return typeof(byte);
                case BuiltInType.Int16: return typeof(short);
                case BuiltInType.UInt16: return typeof(ushort);
                case BuiltInType.Int32: return typeof(int);
                case BuiltInType.UInt32: return typeof(uint);
                case BuiltInType.Int64: return typeof(long);
                case BuiltInType.UInt64: return typeof(ulong);
                case BuiltInType.Float: return typeof(float);
                case BuiltInType.Double: return typeof(double);
                case BuiltInType.String: return typeof(string);
                default: return null;
            }
        }

        public override bool Equals(object obj)
        {
            TypeInfo other = obj as TypeInfo;
            return other != null && other.BuiltInType == BuiltInType && other.ValueRank == ValueRank;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(BuiltInType, ValueRank);
        }

        public override string ToString()
        {
            return ValueRank == ValueRanks.Scalar ? BuiltInType.ToString() : BuiltInType + "[]";
        }

        public static class Scalars
        {
            public static readonly TypeInfo Boolean = new TypeInfo(BuiltInType.Boolean, ValueRanks.Scalar);
            public static readonly TypeInfo SByte = new TypeInfo(BuiltInType.SByte, ValueRanks.Scalar);
            public static readonly TypeInfo Byte = new TypeInfo(BuiltInType.Byte, ValueRanks.Scalar);
            public static readonly TypeInfo Int16 = new TypeInfo(BuiltInType.Int16, ValueRanks.Scalar);
            public static readonly TypeInfo UInt16 = new TypeInfo(BuiltInType.UInt16, ValueRanks.Scalar);
            public static readonly TypeInfo Int32 = new TypeInfo(BuiltInType.Int32, ValueRanks.Scalar);
            public static readonly TypeInfo UInt32 = new TypeInfo(BuiltInType.UInt32, ValueRanks.Scalar);
            public static readonly TypeInfo Int64 = new TypeInfo(BuiltInType.Int64, ValueRanks.Scalar);
            public static readonly TypeInfo UInt64 = new TypeInfo(BuiltInType.UInt64, ValueRanks.Scalar);
            public static readonly TypeInfo Float = new TypeInfo(BuiltInType.Float, ValueRanks.Scalar);
            public static readonly TypeInfo Double = new TypeInfo(BuiltInType.Double, ValueRanks.Scalar);
            public static readonly TypeInfo String = new TypeInfo(BuiltInType.String, ValueRanks.Scalar);
        }

        public static class Arrays
        {
            public static readonly TypeInfo Boolean = new TypeInfo(BuiltInType.Boolean, ValueRanks.OneDimension);
            public static readonly TypeInfo SByte = new TypeInfo(BuiltInType.SByte, ValueRanks.OneDimension);
            public static readonly TypeInfo Byte = new TypeInfo(BuiltInType.Byte, ValueRanks.OneDimension);
            public static readonly TypeInfo Int16 = new TypeInfo(BuiltInType.Int16, ValueRanks.OneDimension);
            public static readonly TypeInfo UInt16 = new TypeInfo(BuiltInType.UInt16, ValueRanks.OneDimension);
            public static readonly TypeInfo Int32 = new TypeInfo(BuiltInType.Int32, ValueRanks.OneDimension);
            public static readonly TypeInfo UInt32 = new TypeInfo(BuiltInType.UInt32, ValueRanks.OneDimension);
            public static readonly TypeInfo Int64 = new TypeInfo(BuiltInType.Int64, ValueRanks.OneDimension);
            public static readonly TypeInfo UInt64 = new TypeInfo(BuiltInType.UInt64, ValueRanks.OneDimension);
            public static readonly TypeInfo Float = new TypeInfo(BuiltInType.Float, ValueRanks.OneDimension);
            public static readonly TypeInfo Double = new TypeInfo(BuiltInType.Double, ValueRanks.OneDimension);
        }
    }

    public static class TypeUtils
    {
        /// <summary>
        /// The standard data type node of a built-in type (the OPC UA data type ids 1..25 are the
        /// built-in type numbers; Variant is BaseDataType).
        /// </summary>
        public static NodeId GetDataTypeId(TypeInfo typeInfo)
        {
            if (typeInfo == null)
                return null;
            if (typeInfo.BuiltInType == BuiltInType.Null || typeInfo.BuiltInType == BuiltInType.Variant)
                return DataTypeIds.BaseDataType;
            return new NodeId((uint)typeInfo.BuiltInType, 0);
        }
    }
    #endregion

    #region Variant / DataValue
    /// <summary>
    /// A value with its built-in type and value rank.
    /// </summary>
    public struct Variant
    {
        /// <summary>
        /// This stub has no constructors for DateTime, Guid, ByteString, NodeId or the other OPC UA
        /// built-in types that BuiltInType leaves out, so such values cannot be held with their
        /// proper type.
        /// </summary>
        private object m_value;
        private TypeInfo m_typeInfo;

        public Variant(bool value) : this(value, TypeInfo.Scalars.Boolean) { }
        public Variant(sbyte value) : this(value, TypeInfo.Scalars.SByte) { }
        public Variant(byte value) : this(value, TypeInfo.Scalars.Byte) { }
        public Variant(short value) : this(value, TypeInfo.Scalars.Int16) { }
        public Variant(ushort value) : this(value, TypeInfo.Scalars.UInt16) { }
        public Variant(int value) : this(value, TypeInfo.Scalars.Int32) { }
        public Variant(uint value) : this(value, TypeInfo.Scalars.UInt32) { }
        public Variant(long value) : this(value, TypeInfo.Scalars.Int64) { }
        public Variant(ulong value) : this(value, TypeInfo.Scalars.UInt64) { }
        public Variant(float value) : this(value, TypeInfo.Scalars.Float) { }
        public Variant(double value) : this(value, TypeInfo.Scalars.Double) { }
        public Variant(string value) : this(value, TypeInfo.Scalars.String) { }
        public Variant(bool[] value) : this(value, TypeInfo.Arrays.Boolean) { }
        public Variant(sbyte[] value) : this(value, TypeInfo.Arrays.SByte) { }
        public Variant(short[] value) : this(value, TypeInfo.Arrays.Int16) { }
        public Variant(ushort[] value) : this(value, TypeInfo.Arrays.UInt16) { }
        public Variant(int[] value) : this(value, TypeInfo.Arrays.Int32) { }
        public Variant(uint[] value) : this(value, TypeInfo.Arrays.UInt32) { }
        public Variant(long[] value) : this(value, TypeInfo.Arrays.Int64) { }
        public Variant(ulong[] value) : this(value, TypeInfo.Arrays.UInt64) { }
        public Variant(float[] value) : this(value, TypeInfo.Arrays.Float) { }
        public Variant(double[] value) : this(value, TypeInfo.Arrays.Double) { }

        /// <summary>
        /// A value of the given type; a scalar of another CLR type is converted to it.
        /// </summary>
        public Variant(object value, TypeInfo typeInfo)
        {
            if (typeInfo == null)
                throw new ArgumentNullException(nameof(typeInfo));
            Type systemType = TypeInfo.GetSystemType(typeInfo.BuiltInType);
            if (value != null && systemType != null && typeInfo.ValueRank == ValueRanks.Scalar && value.GetType() != systemType)
            {
                value = Convert.ChangeType(value, systemType, CultureInfo.InvariantCulture);
            }
            m_value = value;
            m_typeInfo = (value == null) ? null : typeInfo;
        }

        public static Variant Null { get { return default(Variant); } }

        public object Value { get { return m_value; } }
        public TypeInfo TypeInfo { get { return m_typeInfo ?? TypeInfo.Unknown; } }
        public bool IsNull { get { return m_value == null; } }

        /// <summary>
        /// Holds the bytes as an array of Byte (not as a ByteString).
        /// </summary>
        public void setByteArray(byte[] value)
        {
            m_value = value;
            m_typeInfo = (value == null) ? null : TypeInfo.Arrays.Byte;
        }

        public bool ToBoolean() { return Convert.ToBoolean(m_value, CultureInfo.InvariantCulture); }
        public byte ToByte() { return Convert.ToByte(m_value, CultureInfo.InvariantCulture); }
        public sbyte ToSByte() { return Convert.ToSByte(m_value, CultureInfo.InvariantCulture); }
        public short ToInt16() { return Convert.ToInt16(m_value, CultureInfo.InvariantCulture); }
        public ushort ToUInt16() { return Convert.ToUInt16(m_value, CultureInfo.InvariantCulture); }
        public int ToInt32() { return Convert.ToInt32(m_value, CultureInfo.InvariantCulture); }
        public uint ToUInt32() { return Convert.ToUInt32(m_value, CultureInfo.InvariantCulture); }

        public static implicit operator Variant(bool value) { return new Variant(value); }
        public static implicit operator Variant(byte value) { return new Variant(value); }
        public static implicit operator Variant(sbyte value) { return new Variant(value); }
        public static implicit operator Variant(short value) { return new Variant(value); }
        public static implicit operator Variant(ushort value) { return new Variant(value); }
        public static implicit operator Variant(int value) { return new Variant(value); }
        public static implicit operator Variant(uint value) { return new Variant(value); }
        public static implicit operator Variant(string value) { return new Variant(value); }

        public override bool Equals(object obj)
        {
            if (!(obj is Variant))
                return false;
            Variant other = (Variant)obj;
            if (!TypeInfo.Equals(other.TypeInfo))
                return false;
            if (m_value is Array && other.m_value is Array)
                return ((IStructuralEquatable)m_value).Equals(other.m_value, StructuralComparisons.StructuralEqualityComparer);
            return Equals(m_value, other.m_value);
        }

        public override int GetHashCode()
        {
            return (m_value is Array) ? ((IStructuralEquatable)m_value).GetHashCode(StructuralComparisons.StructuralEqualityComparer) : (m_value?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            if (m_value == null)
                return string.Empty;
            if (m_value is Array)
                return "{" + string.Join(",", ((Array)m_value).Cast<object>().Select(FormatElement)) + "}";
            return FormatElement(m_value);
        }

        private static string FormatElement(object value)
        {
            IFormattable formattable = value as IFormattable;
            return (formattable != null) ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
        }
    }

    public class DataValue
    {
        public DataValue()
        {
        }

        public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
        {
            WrappedValue = value;
            StatusCode = statusCode;
            SourceTimestamp = sourceTimestamp;
            ServerTimestamp = serverTimestamp;
        }

        public Variant WrappedValue { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }

        public override string ToString()
        {
            return $"{WrappedValue} [{StatusCode}]";
        }
    }
    #endregion
}
