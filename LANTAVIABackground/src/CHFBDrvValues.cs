using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using LANTAVIA.GCHelper;
using LANTAVIADrvClassLibrary;

namespace GalvaVan.LANTAVIA_SRV_UA
{
    #region Driver property values
    /// <summary>
    /// Value entry of a driver object property or variable node; the monitored items of the node are kept here.
    /// </summary>
    public class CHFBDrvPropertyValue
    {
        public enum EPropertyType
        {
            driverObjectVar,
            driverObjectProp,
            sigCondProp,
        }

        public EPropertyType PropertyType { get; set; }
        public TypeInfo TypeInfo { get; set; }
        public List<CHFBDrvPropertyMonitoredItem> MonitoredItems { get; } = new List<CHFBDrvPropertyMonitoredItem>();
    }

    public class CDrvPropertyValueOfScalarType : CHFBDrvPropertyValue
    {
        public DateTime Timestamp { get; set; }
        public StatusCode Status { get; set; }
        public byte AccessLevel { get; set; }
        public Variant Value { get; set; }
        public bool HasValue { get; set; }
    }

    public class CHFBDrvPropertyMonitoredItem
    {
        public CHFBDrvPropertyMonitoredItem(DataChangeEventHandler callback, MonitoredItemHandle itemHandle)
        {
            Callback = callback;
            ItemHandle = itemHandle;
        }

        public DataChangeEventHandler Callback { get; private set; }
        public MonitoredItemHandle ItemHandle { get; private set; }
    }

    /// <summary>
    /// UserData of a property node: which property of which driver object the node shows, and its value entry.
    /// </summary>
    public class CHFBDrvPropertyAddressInfo
    {
        public CHFBDrvPropertyAddressInfo(CHFBDrvPropertyValue value, string driverObjectName, string propertyName, string drvPropertyName, string browseName)
        {
            Value = value;
            DrvObjectName = driverObjectName;
            WrapperPropertyName = propertyName;
            DrvPropertyName = drvPropertyName;
        }

        public CHFBDrvPropertyValue Value { get; private set; }
        public string DrvObjectName { get; private set; }
        public string WrapperPropertyName { get; private set; }
        public string DrvPropertyName { get; private set; }
    }
    #endregion

    #region Process values
    /// <summary>
    /// Value entry of a symbol's Value node; the monitored items of the node are kept here.
    /// </summary>
    public class CHFBDrvProcessValue
    {
        public StatusCode Status { get; set; }
        public bool HasValue { get; set; }
        public byte AccessLevel { get; set; }
        public Variant LastValue { get; set; }
        public List<CHFBDrvProcessMonitoredItem> MonitoredItems { get; } = new List<CHFBDrvProcessMonitoredItem>();
    }

    public class CDrvProcessValueOfScalarType : CHFBDrvProcessValue
    {
        public string NodeIdentifier { get; set; }
        public TypeInfo TypeInfo { get; set; }
        public DateTime Timestamp { get; set; }
        public Variant Value { get; set; }
    }

    public class CHFBDrvProcessMonitoredItem
    {
        public CHFBDrvProcessMonitoredItem(DataChangeEventHandler callback, MonitoredItemHandle itemHandle)
        {
            Callback = callback;
            ItemHandle = itemHandle;
        }

        public DataChangeEventHandler Callback { get; private set; }
        public MonitoredItemHandle ItemHandle { get; private set; }
    }

    /// <summary>
    /// UserData of a symbol's Value node: the parsed symbol, its driver object and its value entry.
    /// While the value is subscribed, the driver carries a cookie for a GCHandle of this object.
    /// </summary>
    public class CHFBDrvProcessDataAddressInfo
    {
        private GCHandle m_gcHandle;
        private IntPtr m_cookie = IntPtr.Zero;

        public CHFBDrvProcessDataAddressInfo(string nodeIdentifier)
        {
        }

        /// <summary>
        /// The one table that turns the cookies of the driver's exceptions back into GCHandles.
        /// </summary>
        public static CGCHandleCookieTable GCHandleCookieTable { get; set; }

        public string DrvObjectName { get; set; }
        public CICSDrvSymbol SymbolInfo { get; set; }
        public string MemAreaString { get; set; }
        public CHFBDrvProcessValue Value { get; set; }

        /// <summary>
        /// Allocates the GCHandle and its cookie on the first call; later calls return the same cookie.
        /// </summary>
        internal IntPtr AcquireCookie()
        {
            if (m_cookie == IntPtr.Zero)
            {
                m_gcHandle = GCHandle.Alloc(this);
                m_cookie = GCHandleCookieTable.GetCookie(m_gcHandle);
            }
            return m_cookie;
        }

        /// <summary>
        /// Removes the cookie from the table before the GCHandle is freed, so a late exception finds no handle.
        /// </summary>
        internal void ReleaseCookie()
        {
            if (m_cookie != IntPtr.Zero)
            {
                GCHandleCookieTable.RemoveCookie(m_cookie);
                m_gcHandle.Free();
                m_cookie = IntPtr.Zero;
            }
        }
    }
    #endregion
}
