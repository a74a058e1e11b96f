using UnifiedAutomation.UaBase;

namespace Opc.Ua
{
    public static class UAHelper
    {
        // OPC DA quality: bits 7..6 = quality (00 bad, 01 uncertain, 11 good), bits 5..2 = substatus, bits 1..0 = limit
        private const ushort OPC_QUALITY_MASK = 0xC0;
        private const ushort OPC_QUALITY_GOOD = 0xC0;
        private const ushort OPC_QUALITY_UNCERTAIN = 0x40;

        /// <summary>
        /// Maps the quality bits of an OPC DA quality to Good, Uncertain or Bad; substatus and limit bits are not mapped
        /// </summary>
        public static StatusCode MapOPCDAQualityToUaStatusCode(ushort quality)
        {
            switch (quality & OPC_QUALITY_MASK)
            {
                case OPC_QUALITY_GOOD:
                    return StatusCodes.Good;
                case OPC_QUALITY_UNCERTAIN:
                    return StatusCodes.Uncertain;
                default:
                    return StatusCodes.Bad;
            }
        }
    }
}
