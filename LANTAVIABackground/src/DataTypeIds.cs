using UnifiedAutomation.UaBase;

namespace GalvaVan.LANTAVIA_SRV_UA
{
    /// <summary>
    /// Structure type of the driver property values, known to the server's message context
    /// </summary>
    public class LantaviaDrvPropValueDataType
    {
    }
}

// Node ids of the enumeration data types of the information model, in the type namespace of the running server
namespace GalvaVan.LANTAVIA_SRV_UA.DataTypeIds
{
    internal static class TypeNamespace
    {
        internal static NodeId ToNodeId(uint identifier, NamespaceTable namespaceUris)
        {
            return new NodeId(identifier, (ushort)namespaceUris.GetIndex(CICSServerManager.TypeNamespaceUri));
        }
    }

    public static class LantaviaEnumBlockWriteMode
    {
        public static NodeId ToNodeId(NamespaceTable namespaceUris)
        {
            return TypeNamespace.ToNodeId(3037, namespaceUris);
        }
    }

    public static class SOLNENIAEnumDBLogging
    {
        public static NodeId ToNodeId(NamespaceTable namespaceUris)
        {
            return TypeNamespace.ToNodeId(3039, namespaceUris);
        }
    }

    public static class LantaviaEnumMemAreasPhys
    {
        public static NodeId ToNodeId(NamespaceTable namespaceUris)
        {
            return TypeNamespace.ToNodeId(3041, namespaceUris);
        }
    }

    public static class LantaviaEnumDataTypesPhysS7
    {
        public static NodeId ToNodeId(NamespaceTable namespaceUris)
        {
            return TypeNamespace.ToNodeId(3045, namespaceUris);
        }
    }

    public static class SOLNENIAEnumByteOrder_Fieldbus
    {
        public static NodeId ToNodeId(NamespaceTable namespaceUris)
        {
            return TypeNamespace.ToNodeId(3050, namespaceUris);
        }
    }
}
