// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaBase): identifiers of standard nodes and attributes (numbers of the OPC UA standard).
namespace UnifiedAutomation.UaBase
{
    /// <summary>
    /// Numeric identifiers of the standard data types (namespace 0).
    /// </summary>
    public static class DataTypes
    {
        public const uint Boolean = 1;
        public const uint SByte = 2;
        public const uint Byte = 3;
        public const uint Int16 = 4;
        public const uint UInt16 = 5;
        public const uint Int32 = 6;
        public const uint UInt32 = 7;
        public const uint Float = 10;
        public const uint Double = 11;
        public const uint String = 12;
        public const uint BaseDataType = 24;
    }

    /// <summary>
    /// There is no SByte entry here although DataTypes defines SByte as 2; the SDK's DataTypeIds
    /// has a NodeId for each standard data type.
    /// </summary>
    public static class DataTypeIds
    {
        public static readonly NodeId Boolean = new NodeId(DataTypes.Boolean, 0);
        public static readonly NodeId Byte = new NodeId(DataTypes.Byte, 0);
        public static readonly NodeId Int16 = new NodeId(DataTypes.Int16, 0);
        public static readonly NodeId UInt16 = new NodeId(DataTypes.UInt16, 0);
        public static readonly NodeId Int32 = new NodeId(DataTypes.Int32, 0);
        public static readonly NodeId UInt32 = new NodeId(DataTypes.UInt32, 0);
        public static readonly NodeId Float = new NodeId(DataTypes.Float, 0);
        public static readonly NodeId Double = new NodeId(DataTypes.Double, 0);
        public static readonly NodeId String = new NodeId(DataTypes.String, 0);
        public static readonly NodeId BaseDataType = new NodeId(DataTypes.BaseDataType, 0);
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = new NodeId(85u, 0);
        public static readonly NodeId Server = new NodeId(2253u, 0);
    }

    public static class ObjectTypeIds
    {
        public static readonly NodeId BaseObjectType = new NodeId(58u, 0);
        public static readonly NodeId FolderType = new NodeId(61u, 0);
        public static readonly NodeId ServerType = new NodeId(2004u, 0);
        public static readonly NodeId BaseEventType = new NodeId(2041u, 0);
        public static readonly NodeId GeneralModelChangeEventType = new NodeId(2133u, 0);
        public static readonly NodeId ConditionType = new NodeId(2782u, 0);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId Organizes = new NodeId(35u, 0);
        public static readonly NodeId HasProperty = new NodeId(46u, 0);
        public static readonly NodeId HasComponent = new NodeId(47u, 0);
        public static readonly NodeId HasNotifier = new NodeId(48u, 0);
    }

    public static class VariableTypeIds
    {
        public static readonly NodeId BaseVariableType = new NodeId(62u, 0);
        public static readonly NodeId BaseDataVariableType = new NodeId(63u, 0);
        public static readonly NodeId PropertyType = new NodeId(68u, 0);
    }

    public static class Attributes
    {
        public const uint NodeId = 1;
        public const uint Value = 13;
    }

    public static class AccessLevels
    {
        public const byte CurrentRead = 1;
    }

    /// <summary>
    /// Only six node classes are named; the standard enumeration, which the SDK follows, also has
    /// Unspecified (0), ReferenceType (32) and View (128).
    /// </summary>
    public enum NodeClass
    {
        Object = 1,
        Variable = 2,
        Method = 4,
        ObjectType = 8,
        VariableType = 16,
        DataType = 64
    }
}
