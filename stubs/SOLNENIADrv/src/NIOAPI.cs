// Stand-in for the SOLNENIA driver's NIO runtime (NIOWrapper): address parsing, value reads and the
// OPC UA exception queue over the in-memory device that the driver's COM class serves as well.
using System;
using System.Collections.Generic;
using LANTAVIADrvClassLibrary;
using SOLNENIADrv;

namespace NIOWrapper
{
    /// <summary>
    /// One exception queue entry: the cookie of the registered exception and its cause.
    /// </summary>
    public struct LBHEX
    {
        public IntPtr ipn;
        public ushort cause;
    }

    public static class NIOAPI
    {
        public static class NIO
        {
            public static class CONSTANTS
            {
                public const ushort LBET_PrimaryEvent = 1;
                public const ushort LBET_Poll = 2;
                public const ushort LBET_ShutDown = 3;
            }

            public static bool IsNioDllLoaded { get; private set; }

            /// <summary>
            /// Loads the NIO runtime of the driver with that acronym; this one is SOLNENIA's.
            /// </summary>
            public static void LoadDriverSpecificNioDLL(string drvAcronym)
            {
                IsNioDllLoaded = drvAcronym == "SOLNENIA";
            }

            /// <summary>
            /// Takes up to maxEntries entries from the OPC UA exception queue, after taking over a
            /// change of the device.
            /// </summary>
            public static void NIO_fetchOPCUA(ref LBHEX[] entries, ushort maxEntries, out ushort numberOfEntries)
            {
                numberOfEntries = 0;
                if (!IsNioDllLoaded)
                {
                    return;
                }
                CSolneniaDevice.Refresh(true);
                lock (CSolneniaDevice.Sync)
                {
                    while (numberOfEntries < maxEntries && numberOfEntries < entries.Length && CSolneniaDevice.ExceptionQueue.Count > 0)
                    {
                        entries[numberOfEntries++] = CSolneniaDevice.ExceptionQueue.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// Parses an I/O address into a new symbol; a malformed address gives ParseError != 0.
        /// </summary>
        public static bool ParseIOAddressAtDrv(string ioAddress, ref CICSDrvSymbol parsedSymbol)
        {
            if (!NIO.IsNioDllLoaded || string.IsNullOrEmpty(ioAddress))
            {
                return false;
            }
            parsedSymbol = new CICSDrvSymbol();
            foreach (KeyValuePair<string, object> field in CSolneniaDevice.ParseAddress(ioAddress))
            {
                parsedSymbol.SetPropertyValue(field.Key, field.Value);
            }
            return true;
        }

        /// <summary>
        /// Reads the current value of the symbol's address; result 0 and the symbol's OPC DA quality
        /// (its Quality setting, else good: 0xC0) when the device has the symbol, result 1 and
        /// quality bad (0) otherwise.
        /// </summary>
        public static bool ReadValue(CICSDrvSymbol symbolInfo, out ushort result, out object value, out ushort quality, out CICSDrvSymbol updatedSymbol)
        {
            updatedSymbol = null;
            lock (CSolneniaDevice.Sync)
            {
                value = NIO.IsNioDllLoaded ? CSolneniaDevice.ReadValue(symbolInfo.FullAddress) : null;
                quality = value == null ? (ushort)0 : ushort.Parse(CSolneniaDevice.SymbolsByAddress[symbolInfo.FullAddress].Config.GetValueOrDefault("Quality", "192"));
            }
            result = (ushort)(value == null ? 1 : 0);
            return NIO.IsNioDllLoaded;
        }
    }
}
