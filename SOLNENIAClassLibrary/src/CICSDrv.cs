/*
 * Models the driver object that talks to the driver process through its OLE wrapper. Channel
 * lookups first rebuild the channel list from the driver. Each channel's communication way is read
 * on a temporary object, which is then replaced by the object CreateCommWaySpecificChannelObject
 * returns for the same handle. Event subscribers and Tag carry over to the rebuilt objects by
 * channel name. The other methods pass their arguments to the driver by method name through
 * CallDriver and copy results back only when it returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANTAVIADrvClassLibrary
{
    /// <summary>
    /// The driver object: connection to the driver process, its channels, licence and lists.
    /// </summary>
    public class CICSDrv : CICSDrvObjectsWhSymbolList
    {
        #region Types
        public enum EFIXBlockTyp_t : byte
        {
        }

        public enum EEguTyp_t : byte
        {
        }

        /// <summary>
        /// Driver data types; SymbolInfo.DataType 0 is the text type, 4 the one-bit type.
        /// </summary>
        public enum EDataTypeNum_t
        {
            sysChar255Asc = 0,
            BOOLEAN = 1,
            /// <summary>
            /// Value 4 is the one-bit type referred to in the summary.
            /// </summary>
            sysByteBin1 = 4,
            DWORD = 7
        }
        #endregion

        #region Fields
        public const int CONST_EXCEPTION_QUEUE_OPCUA = 2;

        protected Stack<object> ourStack = new Stack<object>();

        protected List<CICSDrvChannel> channelList = new List<CICSDrvChannel>();
        #endregion

        #region Properties
        /// <summary>
        /// Static, so one value is shared by every driver instance and every derived driver class.
        /// </summary>
        public static string DrvAcronym { get; protected set; }

        public List<CICSDrvChannel> ChannelList
        {
            get { return channelList; }
        }

        [COpcUaCategory("LicenseInformation", "LicenseInfoValid")]
        public bool LicenseInfoValid { get; protected set; }

        [COpcUaCategory("LicenseInformation", "LicenseDemoMode")]
        public bool LicenseDemoMode { get; protected set; }

        [COpcUaCategory("LicenseInformation", "LicenseForOPCUA")]
        public bool LicenseForOPCUA { get; protected set; }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the result of connecting the wrapper to the driver process (0 = connected).
        /// </summary>
        public virtual int Initialize()
        {
            // Reports the outcome of the wrapper's last call without calling the wrapper's own
            // Initialize; it returns 0 only if that call succeeded.
            lastErrorString = ralbeMexOLEWrapper.LastErrorString;
            return ralbeMexOLEWrapper.Last_COM_HResult;
        }

        public void Deinitialize()
        {
            // The result is kept in Last_COM_HResult rather than returned.
            Last_COM_HResult = ralbeMexOLEWrapper.Deinitialize();
        }

        public virtual bool GetChannelByNameAndCreateCommWaySpecInstance(string name, out CICSDrvChannel commWaySpecChannel)
        {
            // The return value is the success of the refresh, not whether the name was found. The
            // out channel is null when no name matches, and after a failed refresh the old list is
            // searched.
            bool retVal = GetChannelList();
            commWaySpecChannel = channelList.Find(x => x.Name == name);
            return retVal;
        }

        public virtual CICSDrvChannel CreateCommWaySpecificChannelObject(CICSDrvChannel.ECommWay_t commWay, int objectHandle)
        {
            // The base class ignores commWay and always returns a plain channel.
            return new CICSDrvChannel(this, objectHandle);
        }

        /// <summary>
        /// Rebuilds the channel list from the driver; a channel already listed under the same name
        /// hands its event subscribers and tag to its new object.
        /// </summary>
        public bool GetChannelList()
        {
            object[] objectIDs = null;
            object[] channels = null;
            object numberOfChannels = null;
            Last_COM_HResult = ralbeMexOLEWrapper.GetChannels(ref objectIDs, ref channels, ref numberOfChannels);
            lastErrorString = ralbeMexOLEWrapper.LastErrorString;
            // On failure the current channel list is left untouched.
            if (Last_COM_HResult != (int)CICSDrvOLEWrapper.Hresult.S_OK)
            {
                return false;
            }

            List<CICSDrvChannel> newChannelList = new List<CICSDrvChannel>();
            for (int i = 0; i < (int)numberOfChannels; i++)
            {
                CICSDrvChannel channel = new CICSDrvChannel(this, (int)objectIDs[i]);
                channel.GetPropertyValue(() => channel.CommWay);
                // The temporary plain channel exists only to read CommWay; the channel kept is a
                // new object for the same handle.
                channel = CreateCommWaySpecificChannelObject(channel.CommWay, (int)objectIDs[i]);
                channel.Name = channels[i].ToString();
                channel.GetPropertyValues("Configuration");

                // Old and new channels are matched by name, not by handle, so a renamed channel
                // loses its subscribers and Tag.
                CICSDrvChannel existingChannel = channelList.Find(x => x.Name == channel.Name);
                if (existingChannel != null)
                {
                    existingChannel.CopyEventSubscribers(channel);
                    channel.Tag = existingChannel.Tag;
                }
                newChannelList.Add(channel);
            }
            // The list is refilled in place, so callers holding the ChannelList instance see the
            // new channels.
            channelList.Clear();
            channelList.AddRange(newChannelList);
            return true;
        }

        /// <summary>
        /// Registers (or ends) a data-change exception of the datum whose full address is
        /// exceptionAddressParam4; its notifications carry cookie and go to the given queue.
        /// </summary>
        public bool RegisterException(int processId, int exceptionQueue, bool register, uint dataBlockHandle, uint exceptionAddressParam1, uint exceptionAddressParam2, uint exceptionAddressParam3, string exceptionAddressParam4, EFIXBlockTyp_t fixBlockType, IntPtr cookie, EEguTyp_t eguType, ushort noOfElements)
        {
            // The enums are passed as bytes and the cookie as a long, in the driver's argument
            // order.
            return CallDriver("RegisterException", new object[] { processId, exceptionQueue, register, dataBlockHandle, exceptionAddressParam1, exceptionAddressParam2, exceptionAddressParam3, exceptionAddressParam4, (byte)fixBlockType, (long)cookie, (byte)eguType, noOfElements });
        }

        public void ConnectToPropertyChangeSink(object propertyChangeSink, ref uint cookie)
        {
            object[] args = { propertyChangeSink, null };
            if (CallDriver("ConnectToPropertyChangeSink", args))
            {
                // The cookie changes only on success; on failure the caller's value is kept.
                cookie = (uint)args[1];
            }
        }

        public void GetSigCondList(ref List<string> sigCondList)
        {
            object[] args = { null };
            if (CallDriver("GetSigCondList", args))
            {
                // The caller's list is replaced only on success; the driver's result must be an
                // array of strings.
                sigCondList = ((object[])args[0]).Cast<string>().ToList();
            }
        }

        public void GetHardwareOptionList(ref List<string> hardwareOptionList)
        {
            object[] args = { null };
            if (CallDriver("GetHardwareOptionList", args))
            {
                hardwareOptionList = ((object[])args[0]).Cast<string>().ToList();
            }
        }

        /// <summary>
        /// Lets the driver parse an I/O address and fills symbolInfo with the result.
        /// </summary>
        public bool ParseAddressString(string ioAddressString, ref CICSDrvSymbol symbolInfo)
        {
            object[] args = { ioAddressString, null, null };
            if (!CallDriver("ParseAddressString", args))
            {
                return false;
            }
            // A null symbol passed in is replaced by a new one, which the caller then receives.
            symbolInfo ??= new CICSDrvSymbol();
            object[] names = (object[])args[1];
            object[] values = (object[])args[2];
            for (int i = 0; i < names.Length; i++)
            {
                // Names and values are parallel arrays; each name is set as a property with the
                // value at the same index.
                symbolInfo.SetPropertyValue(names[i].ToString(), values[i]);
            }
            return true;
        }
        #endregion
    }
}
