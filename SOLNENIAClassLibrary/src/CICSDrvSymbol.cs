/*
 * Holds a driver symbol's address and signal-conditioning settings, and turns the driver's
 * semicolon-separated list lines into signal-conditioning and hardware-option entries. Only the
 * symbol class and its subclasses can set its properties. Each entry class parses its whole line
 * in the constructor and is read-only afterwards.
 */
using System;

namespace LANTAVIADrvClassLibrary
{
    public enum ESymbolStruct
    {
        HIERARCHICAL = 1
    }

    /// <summary>
    /// Kind of address; 0 means the symbol has none.
    /// </summary>
    public enum EAddressType
    {
        Input = 1,
        Output,
        Data,
        System,
        Memory,
        Standard
    }

    public enum EValueType
    {
        scal = 0,
        arr = 1,
        /// <summary>
        /// ValueArray is another name for arr, so both are 1, and ToString of that value may give
        /// either name.
        /// </summary>
        ValueArray = arr
    }

    public enum EEguType
    {
        EGU_NEU = 0,
        EGU_ALTE = 1,
        EGU_STRING = 2
    }

    /// <summary>
    /// A symbol of a driver object: its I/O address as parsed by the driver and its settings.
    /// </summary>
    public class CICSDrvSymbol : CICSDrvObjectBase
    {
        [COpcUaCategory("AddressSettings", "FullAddress")]
        public string FullAddress { get; protected set; }

        [COpcUaCategory("AddressSettings", "MemArea")]
        public CICSDrvDataBlock.EMemArea_t MemArea { get; protected set; }

        [COpcUaCategory("AddressSettings", "DataType")]
        public int DataType { get; protected set; }

        public int ParseError { get; protected set; }

        public EAddressType AddressType { get; protected set; }

        public EValueType ValueType { get; protected set; }

        public EEguType EguType { get; protected set; }

        public uint HardwareOption { get; protected set; }

        public uint ArraySize { get; protected set; }

        public uint DBNo { get; protected set; }

        public uint TiaShMemOffset { get; protected set; }

        public uint TiaBlockInitIndex { get; protected set; }

        public uint BitNo { get; protected set; }

        public uint StringLen { get; protected set; }

        public int SigCond { get; protected set; }

        [COpcUaCategory("SigCond", "EGU_Min", false, false)]
        public double EGUMin { get; protected set; }

        [COpcUaCategory("SigCond", "EGU_Max", false, false)]
        public double EGUMax { get; protected set; }

        [COpcUaCategory("SigCond", "RawMin", false, false)]
        public double HwoParam1 { get; protected set; }

        [COpcUaCategory("SigCond", "RawMax", false, false)]
        public double HwoParam2 { get; protected set; }
    }

    /// <summary>
    /// One entry of the driver's signal-conditioning list: "id;name;description;parameter set".
    /// </summary>
    public class CSigCondEntry
    {
        public enum EParamSetId
        {
            None = 0,
            EGU_MinMax = 1,
            EGU_Raw_MinMax = 2
        }

        public CSigCondEntry(string sigCondListEntry)
        {
            // The line needs at least four fields: with fewer, fields[3] throws
            // IndexOutOfRangeException, and fields after the fourth are ignored. A ';' inside the
            // description moves the parameter set out of place. Example: "3;Lin;Linear;EGU_MinMax"
            // gives id 3 and EGU_MinMax.
            string[] fields = sigCondListEntry.Split(';');
            SigCondId = int.Parse(fields[0]);
            SigCondName = fields[1];
            SigCondDescription = fields[2];
            // Enum.Parse takes the name or the number, so "2" also gives EGU_Raw_MinMax. An
            // unlisted number such as "5" is kept as it is, while an unknown name throws
            // ArgumentException.
            ParamSetId = Enum.Parse<EParamSetId>(fields[3]);
        }

        public int SigCondId { get; }

        public string SigCondName { get; }

        public string SigCondDescription { get; }

        public EParamSetId ParamSetId { get; }
    }

    /// <summary>
    /// One entry of the driver's hardware-option list: "id;name".
    /// </summary>
    public class CHwoEntry
    {
        public CHwoEntry(string hardwareOptionListEntry)
        {
            string[] fields = hardwareOptionListEntry.Split(';');
            // A line without ';' fails at fields[1]. uint.Parse throws OverflowException for "-1"
            // and FormatException for text that is not a number.
            HwoId = uint.Parse(fields[0]);
            HwoName = fields[1];
        }

        public uint HwoId { get; }

        public string HwoName { get; }
    }
}
