using LANTAVIADrvClassLibrary;
using UnifiedAutomation.UaBase;

namespace GalvaVan.LANTAVIA_SRV_UA
{
    /// <summary>
    /// UA types of the driver's data types
    /// </summary>
    public static class CTypeMapping
    {
        /// <summary>
        /// The UA built-in type of a driver data type, one-dimensional for an array symbol; null for a data type the driver does not name
        /// </summary>
        public static TypeInfo MapDriverDataTypeToUADataType(CICSDrv.EDataTypeNum_t driverDataType, EValueType valueType)
        {
            BuiltInType builtInType;
            switch (driverDataType)
            {
                case CICSDrv.EDataTypeNum_t.sysChar255Asc:
                    builtInType = BuiltInType.String;
                    break;
                case CICSDrv.EDataTypeNum_t.BOOLEAN:
                case CICSDrv.EDataTypeNum_t.sysByteBin1:
                    builtInType = BuiltInType.Boolean;
                    break;
                case CICSDrv.EDataTypeNum_t.DWORD:
                    builtInType = BuiltInType.UInt32;
                    break;
                default:
                    return null;
            }
            return new TypeInfo(builtInType, (valueType == EValueType.arr) ? ValueRanks.OneDimension : ValueRanks.Scalar);
        }
    }
}
