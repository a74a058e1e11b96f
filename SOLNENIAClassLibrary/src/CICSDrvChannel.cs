using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LANTAVIADrvClassLibrary
{
    /// <summary>
    /// A channel of the driver with its devices.
    /// </summary>
    public class CICSDrvChannel : CICSDrvObjectsWhSymbolList
    {
        #region Types
        /// <summary>
        /// Generic channel ways, device ways and SOLNENIA ways in one enum. Each SOLNENIA way shares
        /// its number with one generic channel way and one device way, so the node switches of
        /// the server build its channel and device (and, but for DEVICENET, data block) nodes.
        /// CHFBDrv names all eight SOLNENIA ways in one switch, so they stay distinct, while the
        /// data-block switch has seven labels (none for eSiemensISO): one way must fall out there.
        /// </summary>
        public enum ECommWay_t
        {
            LANTAVIA_CCONFIG_COMMWAY_ETHERNET_NUMBER = 1,
            LANTAVIA_CCONFIG_COMMWAY_RS232_NUMBER = 2,
            LANTAVIA_CCONFIG_COMMWAY_RS422_NUMBER = 3,
            LANTAVIA_CCONFIG_COMMWAY_SERUSB_NUMBER = 4,
            LANTAVIA_CCONFIG_COMMWAY_COMBINEDPLC_NUMBER = 5,
            LANTAVIA_CCONFIG_COMMWAY_I1394_NUMBER = 6,
            LANTAVIA_CCONFIG_COMMWAY_RS485_NUMBER = 7,
            LANTAVIA_CCONFIG_COMMWAY_ELCPLC_NUMBER = 8,

            eETHERNET_TCPCLIENT = 1,
            eUACLIENT = 2,
            eREMOTE_ACCESS = 3,
            eSiemensISO = 4,
            eETHERNET_UDPUNICAST = 5,
            eETHERNET_UDPBROADCAST = 6,
            eSERIAL = 7,
            eNIXDORF_FLORENCE = 8,

            ECommWay_PROFINET_IO = 1,
            ECommWay_FMS_CIF_50 = 2,
            ECommWay_FDL_CIFX = 3,
            ECommWay_DEVICENET = 4,
            ECommWay_PROFINET_RT = 5,
            ECommWay_EtherNET_IP = 6,
            ECommWay_PROFIBUS_DP = 7,
            ECommWay_CCLINK_IE = 8
        }
        #endregion

        #region Constructors
        public CICSDrvChannel(CICSDrv drv, int objectHandle)
        {
            Handle = objectHandle;
        }
        #endregion

        #region Properties
        public ECommWay_t CommWay { get; set; }

        public List<CICSDrvDevice> DeviceList { get; } = new List<CICSDrvDevice>();
        #endregion

        #region Methods
        /// <summary>
        /// Hands the property-change subscribers of this channel to targetChannel.
        /// </summary>
        public void CopyEventSubscribers(CICSDrvChannel targetChannel)
        {
            foreach (Delegate subscriber in PropertyChangedSubscribers?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                targetChannel.PropertyChanged += (PropertyChangedEventHandler)subscriber;
            }
        }

        public bool GetDeviceList()
        {
            object[] args = { Handle, null, null };
            if (!CallDriver("GetChildObjects", args))
            {
                return false;
            }
            DeviceList.Clear();
            for (int i = 0; i < ((object[])args[1]).Length; i++)
            {
                DeviceList.Add(new CICSDrvDevice(this, (int)((object[])args[1])[i]) { Name = ((object[])args[2])[i].ToString() });
            }
            return true;
        }
        #endregion
    }

    /// <summary>
    /// A device of a channel with its data blocks.
    /// </summary>
    public class CICSDrvDevice : CICSDrvObjectsWhSymbolList
    {
        public CICSDrvDevice(CICSDrvChannel channel, int objectHandle)
        {
            Channel = channel;
            Handle = objectHandle;
        }

        public CICSDrvChannel Channel { get; }

        public List<CICSDrvDataBlock> DataBlockList { get; } = new List<CICSDrvDataBlock>();

        public bool GetDataBlockList()
        {
            object[] args = { Handle, null, null };
            if (!CallDriver("GetChildObjects", args))
            {
                return false;
            }
            DataBlockList.Clear();
            for (int i = 0; i < ((object[])args[1]).Length; i++)
            {
                DataBlockList.Add(new CICSDrvDataBlock(this, (int)((object[])args[1])[i]) { Name = ((object[])args[2])[i].ToString() });
            }
            return true;
        }
    }

    /// <summary>
    /// A data block of a device; its symbols address one memory area.
    /// </summary>
    public class CICSDrvDataBlock : CICSDrvObjectsWhSymbolList
    {
        public enum EMemArea_t
        {
            Inp = 1,
            Outp = 2,
            Data = 3
        }

        static CICSDrvDataBlock()
        {
            MemArea_Name2EnumDictionary = new CBiDictionary<string, EMemArea_t>();
            foreach (EMemArea_t memArea in Enum.GetValues<EMemArea_t>())
            {
                MemArea_Name2EnumDictionary.Add(memArea.ToString(), memArea);
            }
        }

        public CICSDrvDataBlock(CICSDrvDevice device, int objectHandle)
        {
            Device = device;
            Handle = objectHandle;
        }

        /// <summary>
        /// Memory area names as they appear in I/O addresses.
        /// </summary>
        public static CBiDictionary<string, EMemArea_t> MemArea_Name2EnumDictionary { get; }

        public CICSDrvDevice Device { get; }
    }
}
