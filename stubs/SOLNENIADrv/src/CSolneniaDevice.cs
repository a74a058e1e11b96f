// Stand-in for the device behind the SOLNENIA driver process: the one in-memory device (channels,
// devices, data blocks, symbols, signal-conditioning and hardware-option lists) that the driver's
// COM class and its NIO runtime share, read from the driver's configuration file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using LANTAVIADrvClassLibrary;
using NIOWrapper;

namespace SOLNENIADrv
{
    /// <summary>
    /// One object of the device: the driver itself, a channel, device, data block or symbol.
    /// </summary>
    internal class CDrvObject
    {
        public int Handle;
        public string Kind;
        public string Name;
        public CDrvObject Owner;
        public Dictionary<string, string> Config = new Dictionary<string, string>();
        public List<CDrvObject> Children = new List<CDrvObject>();
        public List<CDrvObject> Symbols = new List<CDrvObject>();

        public string Path
        {
            get { return Owner == null ? string.Empty : Owner.Path + "/" + Kind + ":" + Name; }
        }
    }

    /// <summary>
    /// The device. A changed configuration file is the device changing: registered exceptions
    /// whose value changed get an entry, objects whose symbol list changed are reported to the
    /// connected property-change sinks.
    /// </summary>
    internal static class CSolneniaDevice
    {
        #region Fields
        public static readonly object Sync = new object();

        public static Dictionary<int, CDrvObject> Objects = new Dictionary<int, CDrvObject>();
        public static Dictionary<string, CDrvObject> SymbolsByAddress = new Dictionary<string, CDrvObject>();
        public static List<string> SigCondList = new List<string>();
        public static List<string> HardwareOptionList = new List<string>();

        // Registered exceptions: cookie -> { full address, value last reported }
        public static readonly Dictionary<long, string[]> Exceptions = new Dictionary<long, string[]>();
        public static readonly Queue<LBHEX> ExceptionQueue = new Queue<LBHEX>();

        // Connected property-change sinks: cookie -> (connecting driver instance, sink)
        public static readonly Dictionary<uint, (CSOLNENIADrv Owner, object Sink)> Sinks = new Dictionary<uint, (CSOLNENIADrv Owner, object Sink)>();
        public static int MsgIndicationCount;

        // Handles stay with an object's path over reloads; the driver object has handle 0
        private static readonly Dictionary<string, int> s_handles = new Dictionary<string, int> { { string.Empty, 0 } };
        private static string s_file;
        private static string s_text;
        // Objects whose symbol list changed, not yet reported
        private static readonly List<string> s_changedObjects = new List<string>();
        #endregion

        #region Methods
        /// <summary>
        /// Loads the configuration file; a missing file throws, which fails the driver start.
        /// </summary>
        public static void Load(string file)
        {
            string text = File.ReadAllText(file);
            List<string> changedObjects;
            lock (Sync)
            {
                // Changes of an earlier file that are not reported yet are superseded by this one
                s_file = file;
                s_changedObjects.Clear();
                changedObjects = Apply(text);
            }
            Notify(changedObjects);
        }

        /// <summary>
        /// Takes over a change of the configuration file. The objects whose symbol list changed are
        /// reported with notify (the next fetch), never within a driver call that took the change over.
        /// </summary>
        public static void Refresh(bool notify)
        {
            List<string> changedObjects;
            lock (Sync)
            {
                string text;
                try
                {
                    text = s_file == null ? null : File.ReadAllText(s_file);
                }
                catch (IOException)
                {
                    text = null;
                }
                if (text != null && text != s_text)
                {
                    s_changedObjects.AddRange(Apply(text).Except(s_changedObjects));
                }
                if (!notify)
                {
                    return;
                }
                changedObjects = new List<string>(s_changedObjects);
                s_changedObjects.Clear();
            }
            Notify(changedObjects);
        }

        /// <summary>
        /// Reads the configuration text into the device; returns the names of the objects whose
        /// symbol list changed.
        /// </summary>
        private static List<string> Apply(string text)
        {
            Dictionary<string, string> symbolListsBefore = SymbolLists();

            Objects = new Dictionary<int, CDrvObject>();
            SigCondList = new List<string>();
            HardwareOptionList = new List<string>();
            CDrvObject root = Add(null, "Driver", "SOLNENIADrv");
            CDrvObject current = root, channel = null, device = null, owner = root;
            List<string> list = null;
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string[] header = line.Substring(1, line.Length - 2).Split(' ', 2, StringSplitOptions.TrimEntries);
                    list = header[0] == "SigCond" ? SigCondList : header[0] == "HardwareOptions" ? HardwareOptionList : null;
                    switch (header[0])
                    {
                        case "Driver":
                            owner = current = root;
                            root.Name = header[1];
                            break;
                        case "Channel":
                            owner = current = channel = Add(root, header[0], header[1]);
                            break;
                        case "Device":
                            owner = current = device = Add(channel, header[0], header[1]);
                            break;
                        case "DataBlock":
                            owner = current = Add(device, header[0], header[1]);
                            break;
                        case "Symbol":
                            current = Add(owner, header[0], header[1]);
                            break;
                    }
                }
                else if (list != null)
                {
                    list.Add(line);
                }
                else if (line.IndexOf('=') > 0)
                {
                    int i = line.IndexOf('=');
                    current.Config[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            s_text = text;
            SymbolsByAddress = Objects.Values.Where(x => x.Kind == "Symbol").GroupBy(x => x.Config.GetValueOrDefault("FullAddress", string.Empty)).ToDictionary(x => x.Key, x => x.Last());

            // Registered exceptions whose value changed get a new entry
            foreach (KeyValuePair<long, string[]> exception in Exceptions)
            {
                string value = SymbolsByAddress.TryGetValue(exception.Value[0], out CDrvObject symbol) ? symbol.Config.GetValueOrDefault("Value") : null;
                if (value != exception.Value[1])
                {
                    exception.Value[1] = value;
                    ExceptionQueue.Enqueue(new LBHEX { ipn = (IntPtr)exception.Key, cause = NIOAPI.NIO.CONSTANTS.LBET_PrimaryEvent });
                }
            }

            Dictionary<string, string> symbolListsAfter = SymbolLists();
            return symbolListsBefore.Keys.Union(symbolListsAfter.Keys)
                .Where(x => symbolListsBefore.GetValueOrDefault(x, string.Empty) != symbolListsAfter.GetValueOrDefault(x, string.Empty)).ToList();
        }

        private static CDrvObject Add(CDrvObject owner, string kind, string name)
        {
            CDrvObject drvObject = new CDrvObject { Kind = kind, Name = name, Owner = owner };
            if (!s_handles.TryGetValue(drvObject.Path, out drvObject.Handle))
            {
                s_handles[drvObject.Path] = drvObject.Handle = s_handles.Count;
            }
            (kind == "Symbol" ? owner?.Symbols : owner?.Children)?.Add(drvObject);
            Objects[drvObject.Handle] = drvObject;
            return drvObject;
        }

        // Symbol names of every object that may own symbols, by object name
        private static Dictionary<string, string> SymbolLists()
        {
            Dictionary<string, string> symbolLists = new Dictionary<string, string>();
            foreach (CDrvObject drvObject in Objects.Values.Where(x => x.Kind != "Symbol"))
            {
                symbolLists[drvObject.Name] = string.Join("\n", drvObject.Symbols.Select(x => x.Name));
            }
            return symbolLists;
        }

        /// <summary>
        /// Reports each changed object to every connected sink (operation 1, object name).
        /// </summary>
        private static void Notify(List<string> changedObjects)
        {
            List<object> sinks;
            lock (Sync)
            {
                sinks = Sinks.Values.Select(x => x.Sink).ToList();
            }
            foreach (string objectName in changedObjects)
            {
                foreach (object sink in sinks)
                {
                    sink.GetType().InvokeMember("ObjectPropertyChanged", BindingFlags.InvokeMethod, null, sink, new object[] { 1u, objectName });
                    MsgIndicationCount++;
                }
            }
        }

        /// <summary>
        /// Parses an I/O address "MemArea:DBNo:Offset[.Bit]:DataType[:Count]" (Count = elements,
        /// for text the string length). ParseError is 0 when the address is well formed.
        /// </summary>
        public static Dictionary<string, object> ParseAddress(string address)
        {
            Dictionary<string, object> fields = new Dictionary<string, object> { { "FullAddress", address }, { "ParseError", 1 } };
            string[] parts = address.Split(':');
            string[] offset = parts.Length > 2 ? parts[2].Split('.') : null;
            uint dbNo = 0, byteOffset = 0, bitNo = 0, count = 1;
            if (parts.Length < 4 || parts.Length > 5
                || !CICSDrvDataBlock.MemArea_Name2EnumDictionary.TryGetValue(parts[0], out CICSDrvDataBlock.EMemArea_t memArea)
                || !uint.TryParse(parts[1], out dbNo) || !uint.TryParse(offset[0], out byteOffset)
                || (offset.Length > 1 && !uint.TryParse(offset[1], out bitNo))
                || !Enum.TryParse(parts[3], out CICSDrv.EDataTypeNum_t dataType) || !Enum.IsDefined(dataType)
                || (parts.Length == 5 && !uint.TryParse(parts[4], out count)))
            {
                return fields;
            }

            bool text = dataType == CICSDrv.EDataTypeNum_t.sysChar255Asc;
            fields["ParseError"] = 0;
            fields["MemArea"] = (int)memArea;
            fields["DBNo"] = dbNo;
            fields["TiaShMemOffset"] = byteOffset;
            fields["BitNo"] = bitNo;
            fields["DataType"] = (int)dataType;
            fields["ValueType"] = (int)(!text && count > 1 ? EValueType.arr : EValueType.scal);
            fields["ArraySize"] = text ? 1u : count;
            fields["StringLen"] = text ? count : 0u;
            fields["AddressType"] = (int)(memArea == CICSDrvDataBlock.EMemArea_t.Inp ? EAddressType.Input : memArea == CICSDrvDataBlock.EMemArea_t.Outp ? EAddressType.Output : EAddressType.Data);
            fields["EguType"] = (int)(text ? EEguType.EGU_STRING : EEguType.EGU_NEU);
            return fields;
        }

        /// <summary>
        /// The value of the symbol at that address: bool / bool[] for bit symbols, string for text,
        /// double / double[] else; null if the device has no such symbol.
        /// </summary>
        public static object ReadValue(string address)
        {
            if (!SymbolsByAddress.TryGetValue(address ?? string.Empty, out CDrvObject symbol))
            {
                return null;
            }
            Dictionary<string, object> fields = ParseAddress(address);
            string value = symbol.Config.GetValueOrDefault("Value", string.Empty);
            CICSDrv.EDataTypeNum_t dataType = (CICSDrv.EDataTypeNum_t)(int)fields["DataType"];
            if (dataType == CICSDrv.EDataTypeNum_t.sysChar255Asc)
            {
                return value;
            }
            bool bits = dataType == CICSDrv.EDataTypeNum_t.sysByteBin1 || dataType == CICSDrv.EDataTypeNum_t.BOOLEAN;
            string[] elements = value.Split(',', StringSplitOptions.TrimEntries);
            if ((int)fields["ValueType"] == (int)EValueType.arr)
            {
                return bits ? elements.Select(ToBool).ToArray() : (object)elements.Select(ToDouble).ToArray();
            }
            return bits ? ToBool(value) : (object)ToDouble(value);
        }

        /// <summary>
        /// A configuration value as the driver hands it out: int, double, bool or text.
        /// </summary>
        public static object ToTyped(string value)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                return i;
            }
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            return bool.TryParse(value, out bool b) ? b : value;
        }

        private static bool ToBool(string value)
        {
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static double ToDouble(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
