// Stand-in for the SOLNENIA driver's background process: the COM class with ProgID
// GalvaVan.SOLNENIADrv that CICSDrvOLEWrapper calls late-bound, answering from the in-memory device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LANTAVIADrvClassLibrary;
using NIOWrapper;

namespace SOLNENIADrv
{
    [ComVisible(true)]
    [ProgId("GalvaVan.SOLNENIADrv")]
    public class CSOLNENIADrv
    {
        #region Fields
        private static string s_configurationFile;
        private static uint s_sinkCookie;
        #endregion

        #region Properties
        /// <summary>
        /// The device's configuration file: this property if set, else the environment variable
        /// SOLNENIA_DRV_CONFIG, else SOLNENIADrv.ini beside the program.
        /// </summary>
        public static string ConfigurationFile
        {
            get { return s_configurationFile ?? Environment.GetEnvironmentVariable("SOLNENIA_DRV_CONFIG") ?? Path.Combine(AppContext.BaseDirectory, "SOLNENIADrv.ini"); }
            set { s_configurationFile = value; }
        }
        #endregion

        #region Methods called by the driver wrapper
        /// <summary>
        /// Starts the driver on its configuration file.
        /// </summary>
        public void Initialize()
        {
            CSolneniaDevice.Load(ConfigurationFile);
        }

        /// <summary>
        /// The client leaves: its property-change sinks are dropped.
        /// </summary>
        public void Deinitialize()
        {
            lock (CSolneniaDevice.Sync)
            {
                foreach (uint cookie in CSolneniaDevice.Sinks.Where(x => x.Value.Owner == this).Select(x => x.Key).ToList())
                {
                    CSolneniaDevice.Sinks.Remove(cookie);
                }
            }
        }

        public void ConnectToPropertyChangeSink(object sink, ref object cookie)
        {
            lock (CSolneniaDevice.Sync)
            {
                cookie = ++s_sinkCookie;
                CSolneniaDevice.Sinks[s_sinkCookie] = (this, sink);
            }
        }

        public void GetChannels(ref object objectIDs, ref object channels, ref object numberOfChannels)
        {
            object handles = null;
            GetChildObjects(0, ref handles, ref channels);
            objectIDs = handles;
            numberOfChannels = ((object[])handles).Length;
        }

        /// <summary>
        /// Channels of the driver, devices of a channel, data blocks of a device, as the
        /// configuration file has them now.
        /// </summary>
        public void GetChildObjects(int handle, ref object handles, ref object names)
        {
            lock (CSolneniaDevice.Sync)
            {
                CSolneniaDevice.Refresh(false);
                List<CDrvObject> children = Find(handle).Children;
                handles = children.Select(x => (object)x.Handle).ToArray();
                names = children.Select(x => (object)x.Name).ToArray();
            }
        }

        public void GetPropertyGroup(int handle, string group, ref object names, ref object values)
        {
            lock (CSolneniaDevice.Sync)
            {
                Dictionary<string, object> properties = PropertyGroup(Find(handle), group);
                names = properties.Keys.Cast<object>().ToArray();
                values = properties.Values.ToArray();
            }
        }

        /// <summary>
        /// Values of the named properties with one error code per name (DISP_E_UNKNOWNNAME for a
        /// name the object does not have).
        /// </summary>
        public void GetPropertiesByName(int handle, object names, ref object values, ref object errorCodes)
        {
            lock (CSolneniaDevice.Sync)
            {
                CDrvObject drvObject = Find(handle);
                Dictionary<string, object> properties = new[] { "Configuration", "Statistics", "License" }
                    .SelectMany(x => PropertyGroup(drvObject, x)).ToDictionary(x => x.Key, x => x.Value);
                object[] requested = (object[])names;
                values = requested.Select(x => properties.GetValueOrDefault(x.ToString())).ToArray();
                errorCodes = requested.Select(x => properties.ContainsKey(x.ToString()) ? 0 : (int)CICSDrvOLEWrapper.Hresult.DISP_E_UNKNOWNNAME).ToArray();
            }
        }

        /// <summary>
        /// Symbols of an object as the configuration file has them now; all symbols are flat
        /// leaves, so only the top level has any.
        /// </summary>
        public void GetSymbols(int handle, string parentSymbol, bool leafs, ref object handles, ref object names)
        {
            lock (CSolneniaDevice.Sync)
            {
                CSolneniaDevice.Refresh(false);
                List<CDrvObject> symbols = string.IsNullOrEmpty(parentSymbol) ? Find(handle).Symbols : new List<CDrvObject>();
                handles = symbols.Select(x => (object)(uint)x.Handle).ToArray();
                names = symbols.Select(x => (object)x.Name).ToArray();
            }
        }

        public void GetSigCondList(ref object list)
        {
            lock (CSolneniaDevice.Sync)
            {
                list = CSolneniaDevice.SigCondList.Cast<object>().ToArray();
            }
        }

        public void GetHardwareOptionList(ref object list)
        {
            lock (CSolneniaDevice.Sync)
            {
                list = CSolneniaDevice.HardwareOptionList.Cast<object>().ToArray();
            }
        }

        /// <summary>
        /// Parses an I/O address into symbol fields; a malformed address fails (E_INVALIDARG).
        /// </summary>
        public void ParseAddressString(string address, ref object names, ref object values)
        {
            Dictionary<string, object> fields = CSolneniaDevice.ParseAddress(address);
            if ((int)fields["ParseError"] != 0)
            {
                throw new ArgumentException(string.Format("Invalid I/O address '{0}'", address));
            }
            names = fields.Keys.Cast<object>().ToArray();
            values = fields.Values.ToArray();
        }

        /// <summary>
        /// Registers or ends the data-change exception of the symbol whose full address is
        /// exceptionAddressParam4. A registration queues an entry for the current value at once.
        /// </summary>
        public void RegisterException(int processId, int exceptionQueue, bool register, uint dataBlockHandle, uint exceptionAddressParam1, uint exceptionAddressParam2, uint exceptionAddressParam3, string exceptionAddressParam4, byte fixBlockType, long cookie, byte eguType, ushort noOfElements)
        {
            lock (CSolneniaDevice.Sync)
            {
                if (!register)
                {
                    CSolneniaDevice.Exceptions.Remove(cookie);
                    return;
                }
                if (!CSolneniaDevice.SymbolsByAddress.TryGetValue(exceptionAddressParam4 ?? string.Empty, out CDrvObject symbol))
                {
                    throw new ArgumentException(string.Format("No symbol at address '{0}'", exceptionAddressParam4));
                }
                CSolneniaDevice.Exceptions[cookie] = new[] { exceptionAddressParam4, symbol.Config.GetValueOrDefault("Value") };
                CSolneniaDevice.ExceptionQueue.Enqueue(new LBHEX { ipn = (IntPtr)cookie, cause = NIOAPI.NIO.CONSTANTS.LBET_Poll });
            }
        }
        #endregion

        #region Helpers
        private static CDrvObject Find(int handle)
        {
            if (!CSolneniaDevice.Objects.TryGetValue(handle, out CDrvObject drvObject))
            {
                throw new COMException(string.Format("Unknown object handle {0}", handle), (int)CICSDrvOLEWrapper.Hresult.E_HANDLE);
            }
            return drvObject;
        }

        /// <summary>
        /// Configuration: name, object id and the configured settings (a symbol's parsed address
        /// too); Statistics and License: the driver's counters and its licence.
        /// </summary>
        private static Dictionary<string, object> PropertyGroup(CDrvObject drvObject, string group)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            bool driver = drvObject.Owner == null;
            switch (group)
            {
                case "Configuration":
                    bool symbol = drvObject.Kind == "Symbol";
                    properties["Name"] = symbol ? drvObject.Owner.Name + "." + drvObject.Name : drvObject.Name;
                    properties["DrvObjectID"] = (uint)drvObject.Handle;
                    // The licence comes from the License group alone: no setting of the file reaches it
                    foreach (KeyValuePair<string, string> setting in drvObject.Config.Where(x => x.Key != "Value" && !x.Key.StartsWith("License")))
                    {
                        properties[setting.Key] = CSolneniaDevice.ToTyped(setting.Value);
                    }
                    if (symbol)
                    {
                        foreach (KeyValuePair<string, object> field in CSolneniaDevice.ParseAddress(drvObject.Config.GetValueOrDefault("FullAddress", string.Empty)))
                        {
                            properties[field.Key] = field.Value;
                        }
                    }
                    break;
                case "Statistics":
                    if (driver)
                    {
                        properties["MsgIndicationCount"] = CSolneniaDevice.MsgIndicationCount;
                    }
                    break;
                case "License":
                    // Always valid licence information: demo mode, no 'OPC UA' licence
                    if (driver)
                    {
                        properties["LicenseInfoValid"] = true;
                        properties["LicenseDemoMode"] = true;
                        properties["LicenseForOPCUA"] = false;
                    }
                    break;
                default:
                    throw new ArgumentException(string.Format("Unknown property group '{0}'", group));
            }
            return properties;
        }
        #endregion
    }
}
