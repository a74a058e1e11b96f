/*
 * Polls two sources of live data for the OPC UA server and pushes what it reads to subscribed
 * monitored items. Property polling walks the shared driver-variable dictionary under its lock and
 * groups the subscribed driver-object variables by driver object name. It reads each group with
 * one batched GetPropertyValues call and maps the results back by position. Exception polling
 * drains the NIO event queue in batches of up to 100, resolves each event through a GCHandle
 * cookie table to its process-value address info, reads the value and converts it to a UA Variant
 * by mapped type and value rank. Both paths end in the Write...ToNodeManager helpers, which store
 * value, status and timestamp on the entry and hand one DataValue to every monitored item
 * callback, while an expired demo license sets all monitored process items to BadOutOfService.
 */
namespace LANTAVIA.Background {
    using System;
    using System.Linq;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    using GalvaVan.LANTAVIA_SRV_UA;
    using UnifiedAutomation.UaBase;
    using UnifiedAutomation.UaServer;

    public partial class CBackgroundThreads
    {
        //*********************************************************************
        // PollPropertiesAtDrv
        //*********************************************************************
        private void PollPropertiesAtDrv()
        {
            // TryGetValue uses this as its out target, so after a hit it refers to the list
            // already stored in the table, and adding to it grows that stored list in place
            // without putting it back.
            List<CHFBDrvPropertyValue> monItemsForReadList = null;
            CHFBDrvPropertyValue monItem;
            // Keyed by DrvObjectName. Each list keeps insertion order, and that order is also the
            // order of the names sent to the driver and of the values read back, so the positions
            // of all three must stay aligned.
            Dictionary<string, List<CHFBDrvPropertyValue>> driverMonItemTable =
                new Dictionary<string, List<CHFBDrvPropertyValue>>();

            // An exception that escapes the inner handlers ends the whole poll for this call,
            // including any driver objects not yet read, and is logged at the end of the method.
            try
            {
                // Grouping, driver reads and publishing all run under this lock, so other code
                // that locks m_DrvVariablesDict waits until every driver object of this cycle has
                // been read and published.
                lock (m_DrvVariablesDict)
                {
                    foreach (KeyValuePair<string, CHFBDrvPropertyValue> entry in m_DrvVariablesDict)
                    {
                        // Entries without a MonitoredItems collection or with an empty one are
                        // skipped, so variables nobody subscribes to cost no driver read.
                        if (entry.Value.MonitoredItems != null)
                        {
                            if (entry.Value.MonitoredItems.Count() > 0)
                            {
                                lock (entry.Value.MonitoredItems)
                                {
                                    // Only the first monitored item's node UserData supplies the
                                    // address. If it is not a CHFBDrvPropertyAddressInfo, the
                                    // as-cast gives null and the entry is left out of this cycle.
                                    CHFBDrvPropertyAddressInfo addrInfo = entry.Value.MonitoredItems[0].ItemHandle.NodeHandle.UserData as CHFBDrvPropertyAddressInfo;
                                    if (addrInfo != null && entry.Value.PropertyType == CHFBDrvPropertyValue.EPropertyType.driverObjectVar)
                                    {
                                        // The first variable seen for a driver object creates that
                                        // object's list and registers it in the table.
                                        if (!driverMonItemTable.TryGetValue(addrInfo.DrvObjectName, out monItemsForReadList))
                                        {
                                            monItemsForReadList = new List<CHFBDrvPropertyValue>();
                                            monItemsForReadList.Add(entry.Value);
                                            driverMonItemTable.Add(addrInfo.DrvObjectName, monItemsForReadList);
                                        }
                                        else
                                        {
                                            // The same value object could sit under more than one
                                            // dictionary key; Contains keeps it in the list once,
                                            // so its property is requested once and result
                                            // positions stay one-to-one with the list.
                                            if (!monItemsForReadList.Contains(entry.Value))
                                                monItemsForReadList.Add(entry.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // With no subscribed driver-object variables, no driver object is called at
                    // all in this cycle.
                    if (driverMonItemTable.Count > 0)
                    {
                        // These are reused for every driver object; drvPropValues and
                        // drvPropErrCodes are passed by ref and filled by each GetPropertyValues
                        // call.
                        LANTAVIADrvClassLibrary.CICSDrvObjectBase drvObject = null;
                        List<object> requestedDrvProperties = new List<object>();
                        object[] drvPropValues = null;
                        object drvPropErrCodes = null;

                        foreach (KeyValuePair<string, List<CHFBDrvPropertyValue>> driverEntry in driverMonItemTable)
                        {
                            // Cleared per driver object so each request carries only that object's
                            // property names.
                            requestedDrvProperties.Clear();

                            // A group whose driver object name is not in m_DrvObjectDict is
                            // skipped without a log entry, and its items keep their last published
                            // value and status.
                            if (m_DrvObjectDict.TryGetValue(driverEntry.Key, out drvObject))
                            {
                                foreach (CHFBDrvPropertyValue monItemEntry in driverEntry.Value)
                                {
                                    if (monItemEntry.MonitoredItems != null)
                                    {
                                        lock (monItemEntry.MonitoredItems)
                                        {
                                            // Only driverObjectVar entries are grouped, so the
                                            // result loop can index driverEntry.Value by position.
                                            if (monItemEntry.PropertyType == CHFBDrvPropertyValue.EPropertyType.driverObjectVar)
                                                requestedDrvProperties.Add((monItemEntry.MonitoredItems[0].ItemHandle.NodeHandle.UserData as CHFBDrvPropertyAddressInfo).DrvPropertyName);
                                        }
                                    }
                                }

                                // The name array and the result arrays line up by position.
                                // Example: a group [A, B] for object X sends [nameA, nameB], and
                                // drvPropValues[0] is then published to A and drvPropValues[1] to
                                // B.
                                if (drvObject.GetPropertyValues(requestedDrvProperties.ToArray(), ref drvPropValues, ref drvPropErrCodes))
                                {
                                    // One index walks three sequences in step: the results, the
                                    // grouped entries in driverEntry.Value and the names in
                                    // requestedDrvProperties.
                                    int drvPropValIndex = 0;
                                    // One local timestamp is taken for all values of this driver
                                    // object and becomes their source timestamp.
                                    DateTime currTimestamp = DateTime.Now;

                                    // The loop runs once for each element of drvPropErrCodes; the
                                    // element itself is not read here, and each value is judged
                                    // only by whether it is null.
                                    foreach (var propErrCode in drvPropErrCodes as IEnumerable)
                                    {
                                        monItem = driverEntry.Value[drvPropValIndex];

                                        // Here the value entry object itself is locked while its
                                        // result is converted and published, not its
                                        // MonitoredItems list as in the grouping phase.
                                        lock (monItem)
                                        {
                                            if (monItem.MonitoredItems != null)
                                            {
                                                if (monItem.MonitoredItems.Count() > 0)
                                                {
                                                    CHFBDrvPropertyAddressInfo addrInfo = monItem.MonitoredItems[0].ItemHandle.NodeHandle.UserData as CHFBDrvPropertyAddressInfo;
                                                    if (monItem.PropertyType == CHFBDrvPropertyValue.EPropertyType.driverObjectVar)
                                                    {
                                                        // When the wrapper name differs from the driver
                                                        // name, the raw value is first written into the
                                                        // driver object under the driver name, and the value
                                                        // actually published is the one read back under the
                                                        // wrapper name; with equal names the raw value is
                                                        // published unchanged.
                                                        if (addrInfo.WrapperPropertyName != addrInfo.DrvPropertyName)
                                                        {
                                                            drvObject.SetPropertyValue(addrInfo.DrvPropertyName, drvPropValues[drvPropValIndex]);
                                                            // The value read back replaces the raw value in the
                                                            // result array, so the null check and conversion
                                                            // below apply to it.
                                                            drvPropValues[drvPropValIndex] = drvObject.GetPropertyValueIntern(addrInfo.WrapperPropertyName);
                                                        }
                                                    }

                                                    try
                                                    {
                                                        // A null value is only logged; nothing is published,
                                                        // so clients keep the previous value and status.
                                                        if (drvPropValues[drvPropValIndex] != null)
                                                        {

                                                            // BuildVariantFromObject throws an ArgumentException
                                                            // for a type it has no branch for; the catch below
                                                            // turns such values into text.
                                                            UnifiedAutomation.UaBase.Variant currSingleVal = BuildVariantFromObject(drvPropValues[drvPropValIndex]);
                                                            // Conversion to the entry's declared type and the
                                                            // callbacks to the monitored items happen inside
                                                            // this helper.
                                                            WritePropertyValueAndStatusToNodeManager(
                                                                monItem,
                                                                currTimestamp,
                                                                currSingleVal,
                                                                UnifiedAutomation.UaBase.StatusCodes.Good);
                                                        }
                                                        else
                                                        {
                                                            // The log names the property by the requested name
                                                            // at the same position as the null value.
                                                            parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, string.Format("SOLNENIA UA Server Thread: Property '{0}': value = null", requestedDrvProperties[drvPropValIndex]));
                                                        }
                                                    }
                                                    catch (System.Exception excep1)
                                                    {
                                                        // -2147024809 is 0x80070057 (E_INVALIDARG). It is
                                                        // handled here on the view that the value type had
                                                        // no matching Variant; any other exception is
                                                        // logged.
                                                        if (excep1.HResult == -2147024809)  // invalid argument exception
                                                        {
                                                            // A DateTime is published as text with two-digit
                                                            // day, month and year, a 24-hour clock and
                                                            // milliseconds; a value whose time of day is
                                                            // 14:05:09.25 ends in "14:05:09.250".
                                                            if (drvPropValues[drvPropValIndex].GetType()==typeof(DateTime))
                                                            {
                                                                // Write DateTime values as string due to wrong interpretion of uaexpert
                                                                Variant currSingleVal = new Variant(Convert.ToDateTime(drvPropValues[drvPropValIndex])
                                                                    .ToString("dd.MM.yy HH:mm:ss.fff"));

                                                                // The status stays Good even though the value now
                                                                // goes out as a string.
                                                                WritePropertyValueAndStatusToNodeManager(
                                                                    monItem,
                                                                    currTimestamp,
                                                                    currSingleVal,
                                                                    UnifiedAutomation.UaBase.StatusCodes.Good);
                                                            }
                                                            else
                                                            {
                                                                // return the value as string so that clients (uaexpert) can show it
                                                                Variant currSingleVal = new Variant(drvPropValues[drvPropValIndex].ToString());
                                                                // Any other unsupported type goes out through
                                                                // ToString. Example: a boxed Int64 of 42 has no
                                                                // branch in BuildVariantFromObject, throws, and is
                                                                // published as the string "42" with Good status.
                                                                WritePropertyValueAndStatusToNodeManager(
                                                                    monItem,
                                                                    currTimestamp,
                                                                    currSingleVal,
                                                                    UnifiedAutomation.UaBase.StatusCodes.Good);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Other exceptions are only logged; the loop
                                                            // continues with the next result, and this item
                                                            // keeps its previous value.
                                                            parent.Logger.LogException(excep1, excep1.StackTrace);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // The index moves on with every result, also for an entry
                                        // whose subscription was removed after grouping.
                                        drvPropValIndex++;
                                    }
                                }
                                else
                                {
                                    // Only the E_HANDLE failure
                                    // marks the driver's items BadObjectDeleted; any other failed
                                    // read leaves clients with their last value and status.
                                    if (drvObject.Last_COM_HResult == (int)LANTAVIADrvClassLibrary.CICSDrvOLEWrapper.Hresult.E_HANDLE)
                                    {
                                        // On the E_HANDLE failure every subscribed item of the
                                        // group gets a null value with BadObjectDeleted and the
                                        // current time, so clients see that the driver object is
                                        // gone.
                                        foreach (CHFBDrvPropertyValue monItemEntry in driverEntry.Value)
                                        {
                                            if (monItemEntry.MonitoredItems != null)
                                            {
                                                // Entries that have lost all subscriptions since
                                                // grouping are not written.
                                                if (monItemEntry.MonitoredItems.Count() > 0)
                                                    WritePropertyValueAndStatusToNodeManager(monItemEntry, DateTime.Now, Variant.Null, StatusCodes.BadObjectDeleted);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception excep)
            {
                // The log viewer gets only a short notice; the full exception and stack trace go
                // to the logger on the next line.
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: PollPropertiesAtDrv: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(excep, excep.StackTrace);
            }
        }

        //*********************************************************************
        // PollExceptionsAtDrv
        //*********************************************************************
        private void PollExceptionsAtDrv(
            ref int licenseInfo,
            DateTime demoStartTime
        )
        {
            // The buffer holds 100 entries and is reused for every fetch in the loop; 100 is also
            // the maximum count passed to NIO_fetchOPCUA.
            NIOWrapper.LBHEX[] hexErgArr = new NIOWrapper.LBHEX[100];
            // usNoHex also controls the do-while. When the NIO DLL is not loaded it stays 0, so
            // the loop runs exactly once and fetches nothing.
            ushort usNoHex = 0;
            object value;
            string msg;
            // Decided once per call before the queue is drained, so a demo that expires in the
            // middle of a drain is only noticed on the next call.
            bool expireLicense = false;

            try
            {
                // A licenseInfo of -1 marks demo mode, -2 an expired demo; the demo runs for 120
                // minutes from demoStartTime, checked once per call.
                if ((licenseInfo < 0) && ((demoStartTime + new TimeSpan(0, 120, 0)) < DateTime.Now))
                {
                    // Only negative licenseInfo can expire. Example: with demoStartTime at 10:00,
                    // a call at 12:01 is past 10:00 plus 120 minutes and sets expireLicense; a
                    // call at 11:59 does not.
                    expireLicense = true;
                }

                // The loop drains the event queue: a batch that returned any entries is followed
                // by another fetch, and a fetch that returns none ends the loop.
                do
                {
                    if (NIOWrapper.NIOAPI.NIO.IsNioDllLoaded)
                    {
                        // Fetching also happens when the license has expired, so the queue keeps
                        // draining; those entries are taken and dropped without being published.
                        NIOWrapper.NIOAPI.NIO.NIO_fetchOPCUA(ref hexErgArr, 100, out usNoHex);

                        // With an expired demo, the fetched batch is ignored and only the one-time
                        // license handling below runs.
                        if (!expireLicense)
                        {
                            if (usNoHex > 0)
                            {
                                NIOWrapper.LBHEX hex;
                                // One timestamp is shared by every event of this batch.
                                DateTime ts = DateTime.Now;

                                for (int i = 0; i < usNoHex; i++)
                                {
                                    // Only the first usNoHex slots were filled by this fetch;
                                    // entries beyond them are left over from earlier fetches and
                                    // are not read.
                                    hex = hexErgArr[i];

                                    try
                                    {
                                        // hex.ipn is a cookie that the table maps to a GCHandle
                                        // pointer; IntPtr.Zero means the cookie is unknown, which
                                        // is logged further down and the event skipped.
                                        var handlePtrCookie = CHFBDrvProcessDataAddressInfo.GCHandleCookieTable.GetHandle((IntPtr)hex.ipn);
                                        if (handlePtrCookie != IntPtr.Zero)
                                        {
                                            // FromIntPtr rebuilds the handle, and the as-cast
                                            // yields null if the target object is not a
                                            // process-data address info, in which case the event
                                            // is dropped silently.
                                            GCHandle gcHandle = GCHandle.FromIntPtr(handlePtrCookie);
                                            CHFBDrvProcessDataAddressInfo addrInfo = gcHandle.Target as CHFBDrvProcessDataAddressInfo;

                                            if (addrInfo != null)
                                            {
                                                // The address info links to the process value entry
                                                // that owns the monitored items for this address.
                                                var entry = addrInfo.Value;
                                                if (entry != null)
                                                {
                                                    if (entry.MonitoredItems != null)
                                                    {
                                                        if (entry.MonitoredItems.Count() > 0)
                                                        {
                                                            // The monitored item list is locked for the read,
                                                            // conversion and publishing, so other code that
                                                            // locks the same list waits until this event has
                                                            // been handled.
                                                            lock (entry.MonitoredItems)
                                                            {
                                                                value = null;

                                                                // Primary events and polls both trigger a fresh read
                                                                // of the value; a shutdown event only marks the
                                                                // entry out of service, and any other cause does
                                                                // nothing.
                                                                if (hex.cause == NIOWrapper.NIOAPI.NIO.CONSTANTS.LBET_PrimaryEvent ||
                                                                    hex.cause == NIOWrapper.NIOAPI.NIO.CONSTANTS.LBET_Poll)
                                                                {
                                                                    ushort res;
                                                                    ushort quality;
                                                                    LANTAVIADrvClassLibrary.CICSDrvSymbol symbol;

                                                                    // ReadValue returning false, or returning true with
                                                                    // a nonzero res, both end with BadOutOfService on
                                                                    // the entry; only the second case is logged with the
                                                                    // error code.
                                                                    if (NIOWrapper.NIOAPI.ReadValue(addrInfo.SymbolInfo, out res, out value, out quality, out symbol))
                                                                    {
                                                                        if (res == 0)
                                                                        {
                                                                            // The OPC DA quality returned with the value is
                                                                            // mapped to a UA status; only Good and Uncertain
                                                                            // carry a value to the clients, any other mapped
                                                                            // code is written as a bare status.
                                                                            StatusCode statusCode = Opc.Ua.UAHelper.MapOPCDAQualityToUaStatusCode(quality);
                                                                            if (statusCode == StatusCodes.Good || statusCode == StatusCodes.Uncertain)
                                                                            {
                                                                                // EGU_NEU and EGU_ALTE share the numeric conversion,
                                                                                // EGU_STRING is published as text, and any other
                                                                                // EguType publishes nothing for this event.
                                                                                switch (addrInfo.SymbolInfo.EguType)
                                                                                {
                                                                                    case LANTAVIADrvClassLibrary.EEguType.EGU_NEU:
                                                                                    case LANTAVIADrvClassLibrary.EEguType.EGU_ALTE:
                                                                                        if (value != null)
                                                                                        {
                                                                                            // The driver's data type and value type decide the
                                                                                            // UA built-in type and value rank; a null result
                                                                                            // means no mapping exists, which is logged and
                                                                                            // publishes nothing.
                                                                                            TypeInfo varTypeInfo =
                                                                                                CTypeMapping.MapDriverDataTypeToUADataType(
                                                                                                    (LANTAVIADrvClassLibrary.CICSDrv.EDataTypeNum_t)addrInfo.SymbolInfo.DataType,
                                                                                                    addrInfo.SymbolInfo.ValueType);
                                                                                            // val stays Variant.Null when no case assigns it, so
                                                                                            // an unsupported type is logged twice: once in the
                                                                                            // default case and once as target value not set.
                                                                                            var val = Variant.Null;
                                                                                            if (varTypeInfo != null)
                                                                                            {
                                                                                                try
                                                                                                {
                                                                                                    switch (varTypeInfo.BuiltInType)
                                                                                                    {
                                                                                                        case BuiltInType.Boolean:
                                                                                                            // With rank OneDimension the value must already be a
                                                                                                            // bool[]; for a scalar it must be a boxed bool,
                                                                                                            // otherwise the cast throws and the catch below logs
                                                                                                            // it. Each scalar Boolean is also written to the
                                                                                                            // trace output.
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                                val = new Variant((bool[])value);
                                                                                                            else
                                                                                                            {
                                                                                                                System.Diagnostics.Trace.WriteLine(string.Format("Boolean value {0}", (bool)value));
                                                                                                                val = new Variant((bool)value);
                                                                                                            }
                                                                                                            break;
                                                                                                        case BuiltInType.Byte:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // Numeric arrays arrive as double[] and each element
                                                                                                                // is cast explicitly, which truncates toward zero,
                                                                                                                // while scalars go through Convert, which rounds.
                                                                                                                // Example: 3.7 becomes 3 inside a byte array but 4
                                                                                                                // as a scalar byte; a scalar of 300 makes
                                                                                                                // Convert.ToByte throw an OverflowException, caught
                                                                                                                // below.
                                                                                                                var convArr = Array.ConvertAll((double[])value, x => (byte)x);
                                                                                                                val = new Variant();
                                                                                                                val.setByteArray(convArr);
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToByte(value));
                                                                                                            break;
                                                                                                        case BuiltInType.SByte:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // Same conversion as for bytes: array elements are
                                                                                                                // truncated by the cast, scalars are rounded by
                                                                                                                // Convert and throw when out of range.
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (sbyte)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToSByte(value));
                                                                                                            break;
                                                                                                        case BuiltInType.UInt16:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // Example: an array element of 65535.9 becomes 65535
                                                                                                                // as ushort, while the same scalar would round to
                                                                                                                // 65536 and throw in Convert.ToUInt16.
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (ushort)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToUInt16(value));
                                                                                                            break;
                                                                                                        case BuiltInType.Int16:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // Array elements become short by truncation; a
                                                                                                                // scalar of -2.5 becomes -2 through Convert.ToInt16,
                                                                                                                // which rounds halves to the even neighbour.
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (short)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToInt16(value));
                                                                                                            break;
                                                                                                        case BuiltInType.UInt32:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // Same pattern for uint: truncating casts for array
                                                                                                                // elements, rounding and range-checked Convert for
                                                                                                                // scalars.
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (uint)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToUInt32(value));
                                                                                                            break;
                                                                                                        case BuiltInType.Int32:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // Example: an array element of -1.9 becomes -1 as
                                                                                                                // int, while a scalar -1.9 becomes -2 through
                                                                                                                // Convert.ToInt32.
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (int)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToInt32(value));
                                                                                                            break;
                                                                                                        case BuiltInType.Float:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // Float arrays are narrowed element by element from
                                                                                                                // double; scalars go through Convert.ToSingle and
                                                                                                                // may also arrive as other boxed numeric types.
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (float)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToSingle(value));
                                                                                                            break;
                                                                                                        case BuiltInType.Double:
                                                                                                            // Double needs no conversion, so an array must
                                                                                                            // already be a double[] and a scalar a boxed double;
                                                                                                            // a boxed float or int would fail the unboxing cast
                                                                                                            // and be logged by the catch below.
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                                val = new Variant((double[])value);
                                                                                                            else
                                                                                                                val = new Variant((double)value);
                                                                                                            break;
                                                                                                        case BuiltInType.UInt64:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                // ulong and long arrays are also built from double[]
                                                                                                                // by explicit casts, so they carry only what a
                                                                                                                // double can hold.
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (ulong)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToUInt64(value));
                                                                                                            break;
                                                                                                        case BuiltInType.Int64:
                                                                                                            if (varTypeInfo.ValueRank == ValueRanks.OneDimension)
                                                                                                            {
                                                                                                                val = new Variant(Array.ConvertAll((double[])value, x => (long)x));
                                                                                                            }
                                                                                                            else
                                                                                                                val = new Variant(Convert.ToInt64(value));
                                                                                                            break;
                                                                                                        // An unsupported built-in type is logged and leaves
                                                                                                        // val as Variant.Null.
                                                                                                        default:
                                                                                                            msg = string.Format("Address '{0}': Data type not supported!", addrInfo.SymbolInfo.FullAddress);
                                                                                                            Logger.LogDebugHist(msg);
                                                                                                            break;
                                                                                                    }

                                                                                                    // Only a Variant that holds a value is published;
                                                                                                    // LastValue is updated after publishing so it always
                                                                                                    // matches what clients last received.
                                                                                                    if (val.Value != null)
                                                                                                    {
                                                                                                        WriteProcessValueAndStatusToNodeManager(
                                                                                                            entry,
                                                                                                            ts,
                                                                                                            val,
                                                                                                            statusCode);
                                                                                                        // LastValue keeps the last Variant sent for this
                                                                                                        // entry.
                                                                                                        entry.LastValue = val;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        msg = string.Format("Address '{0}': Target value not set!", addrInfo.SymbolInfo.FullAddress);
                                                                                                        Logger.LogDebugHist(msg);
                                                                                                    }

                                                                                                }
                                                                                                catch (System.Exception excep)
                                                                                                {
                                                                                                    // Reached mainly by a failed cast or an overflowing
                                                                                                    // Convert; the entry is not updated, so clients keep
                                                                                                    // the previous value and status.
                                                                                                    msg = string.Format("Address '{0}': Failed to set value! See below exception message for details", addrInfo.SymbolInfo.FullAddress);
                                                                                                    Logger.LogError(msg);
                                                                                                    Logger.LogException(excep);
                                                                                                }
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                msg = string.Format("Address '{0}': Driver data type couldn't be mapped to UA data type!", addrInfo.SymbolInfo.FullAddress);
                                                                                                Logger.LogDebugHist(msg);
                                                                                            }

                                                                                        }
                                                                                        break;
                                                                                    // Text values of any type are published through
                                                                                    // Convert.ToString, with the mapped Good or
                                                                                    // Uncertain status.
                                                                                    case LANTAVIADrvClassLibrary.EEguType.EGU_STRING:
                                                                                        if (value != null)
                                                                                        {
                                                                                            Variant val = new Variant(Convert.ToString(value));
                                                                                            WriteProcessValueAndStatusToNodeManager(
                                                                                                entry,
                                                                                                ts,
                                                                                                val,
                                                                                                statusCode);
                                                                                            // As for numbers, LastValue follows the published
                                                                                            // Variant.
                                                                                            entry.LastValue = val;
                                                                                        }
                                                                                        break;
                                                                                    // Other EGU types publish nothing, though the symbol
                                                                                    // below is still refreshed.
                                                                                    default:
                                                                                        break;
                                                                                }

                                                                                // When ReadValue returns a symbol, it replaces
                                                                                // SymbolInfo, so the next read of this address maps
                                                                                // its data type and value type from the refreshed
                                                                                // symbol; this happens only on a Good or Uncertain
                                                                                // read.
                                                                                if (symbol != null)
                                                                                    addrInfo.SymbolInfo = symbol;
                                                                            }
                                                                            else
                                                                            {
                                                                                // For a bad quality, only the mapped status is
                                                                                // written; no value accompanies it.
                                                                                WriteBadStatusToNodeManager(entry, ts, statusCode);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // A nonzero result code from the NIO read marks the
                                                                            // entry BadOutOfService before it is logged.
                                                                            WriteBadStatusToNodeManager(entry, ts, StatusCodes.BadOutOfService);

                                                                            msg = string.Format("Address '{0}': NIO read call returned with error code {1}!", addrInfo.SymbolInfo.FullAddress, res);
                                                                            Logger.LogDebugHist(msg);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // ReadValue returning false is treated like a failed
                                                                        // read, but without a log entry.
                                                                        WriteBadStatusToNodeManager(entry, ts, StatusCodes.BadOutOfService);
                                                                    }
                                                                }
                                                                else if (hex.cause == NIOWrapper.NIOAPI.NIO.CONSTANTS.LBET_ShutDown)
                                                                {
                                                                    // A shutdown event marks the address out of service
                                                                    // without reading it.
                                                                    WriteBadStatusToNodeManager(entry, ts, StatusCodes.BadOutOfService);
                                                                }
                                                            }

                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Logged with the raw cookie value; no monitored item
                                            // is touched.
                                            msg = string.Format("Invalid GCHandlePtrCookie {0} received!", hex.ipn);
                                            Logger.LogDebugHist(msg);
                                        }
                                    }
                                    catch (System.Exception excep)
                                    {
                                        // A failure on one entry is logged and skips only that
                                        // entry, so the rest of the batch is still published.
                                        parent.Logger.LogException(excep, excep.StackTrace);
                                        // The continue sits at the end of the loop body, so the
                                        // loop simply moves on to the next entry of the batch.
                                        continue;
                                    }
                                }

                            }  // "if (usNoHex > 0)"
                        }
                        else
                        {
                            // The change from -1 to -2 happens only once. Later calls still see
                            // expireLicense true but skip this block, so the warning and the
                            // status reset are not repeated; licenseInfo is passed by ref, so the
                            // caller's variable holds the new value.
                            if (expireLicense && (licenseInfo == -1))
                            {
                                licenseInfo = -2;
                                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.warning, "SOLNENIA UA Server Thread: No 'OPC UA' license found! Demo time expired!");
                                // After expiry, every monitored process item gets BadOutOfService,
                                // and later events are drained without being published.
                                SetAllMonitoredItemsToBadOutOfService();
                            }
                        }
                    }
                }
                while (usNoHex > 0);
            }
            catch (System.Exception excep)
            {
                // Covers failures outside the per-event handler, such as one in the fetch call;
                // the drain stops, and the next call starts it again.
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: PollExceptionsAtDrv: Exception! See the log file for a detailed fault description");
                parent.Logger.LogException(excep, excep.StackTrace);
            }
        }  // "PollExceptionsAtDrv"



        #region Helper functions

        //********************************************************************
        // BuildVariantFromObject
        //********************************************************************
        private Variant BuildVariantFromObject(
            object objValue)
        {
            // Unknown types are logged and throw an ArgumentException (E_INVALIDARG), for which
            // the caller publishes the value as text; a null input would throw at GetType in the
            // else branch.
            Variant retVarVal = Variant.Null;
            // The is-tests below match a boxed value only of exactly that type. Example: a boxed
            // Int32 of 5 becomes an Int32 Variant, while a boxed Int64, decimal or DateTime of any
            // value falls to the final branch and throws.
            string msg;

            if (objValue is bool)
            {
                retVarVal = new Variant((bool)objValue);
            }
            else if (objValue is string)
            {
                retVarVal = new Variant((string)objValue);
            }
            else if (objValue is Byte)
            {
                retVarVal = new Variant((Byte)objValue);
            }
            else if (objValue is SByte)
            {
                retVarVal = new Variant((SByte)objValue);
            }
            else if (objValue is UInt16)
            {
                retVarVal = new Variant((UInt16)objValue);
            }
            else if (objValue is Int16)
            {
                retVarVal = new Variant((Int16)objValue);
            }
            else if (objValue is UInt32)
            {
                retVarVal = new Variant((UInt32)objValue);
            }
            else if (objValue is Int32)
            {
                retVarVal = new Variant((Int32)objValue);
            }
            else if (objValue is float)
            {
                retVarVal = new Variant((float)objValue);
            }
            else if (objValue is double)
            {
                retVarVal = new Variant((double)objValue);
            }
            else
            {
                // The message names the runtime type of the value, so the log shows which type
                // lacked a branch.
                msg = string.Format("Type {0} not yet supported!", objValue.GetType().ToString());
                logger.LogError(msg);
                throw new ArgumentException(msg);
            }

            // Reached only through one of the matched branches, so the returned Variant always
            // holds a value.
            return retVarVal;
        }

        //********************************************************************
        // SetAllMonitoredItemsToBadOutOfService
        //********************************************************************
        private void SetAllMonitoredItemsToBadOutOfService()
        {
            // The process values are the UserData of their Value nodes, which are in the node list
            foreach (string nodeIdString in m_ServerNodeList.Distinct())
            {
                // A node id with no node in memory, or a node whose UserData is not a process-data
                // address info, yields a null entry through the null-conditional chain and is
                // skipped; Distinct makes each node id count once.
                CHFBDrvProcessValue entry = (m_server.NodeManager.FindInMemoryNode(new NodeId(nodeIdString, m_server.InstanceNamespaceIndex))?.UserData as CHFBDrvProcessDataAddressInfo)?.Value;
                if ((entry != null) && (entry.MonitoredItems.Count() > 0))
                {
                    // The list is locked as in the polling loop so that publishing does not
                    // interleave with event handling for the same entry.
                    lock (entry.MonitoredItems)
                    {
                        // Each entry gets its own current time as timestamp.
                        WriteBadStatusToNodeManager(entry, DateTime.Now, StatusCodes.BadOutOfService);
                    }
                }
            }
        }

        //********************************************************************
        // WritePropertyValueAndStatusToNodeManager
        //********************************************************************
        private void WritePropertyValueAndStatusToNodeManager(
            CHFBDrvPropertyValue valueEntry,
            DateTime timestamp,
            Variant currSingleVal,
            StatusCode valueStatusCode)
        {
            // The outer try also catches the NullReferenceException raised when valueEntry is not
            // a CDrvPropertyValueOfScalarType; in that case nothing is stored or published.
            try
            {
                ((valueEntry as CDrvPropertyValueOfScalarType)).Timestamp = timestamp;

                // A Variant whose built-in type equals the entry's declared type is stored as is;
                // otherwise it is converted with the Variant's To method for the declared type, so
                // an Int16 Variant for an Int32 entry is stored through ToInt32.
                if (((valueEntry as CDrvPropertyValueOfScalarType)).TypeInfo.BuiltInType == currSingleVal.TypeInfo.BuiltInType)
                {
                    ((valueEntry as CDrvPropertyValueOfScalarType)).Value = currSingleVal;
                }
                else
                {
                    // The declared type comes from the entry's TypeInfo, so the published value
                    // takes the entry's type rather than that of the driver value.
                    switch (valueEntry.TypeInfo.BuiltInType)
                    {
                        case BuiltInType.Boolean:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToBoolean();
                            break;
                        case BuiltInType.Byte:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToByte();
                            break;
                        case BuiltInType.SByte:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToSByte();
                            break;
                        case BuiltInType.Int16:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToInt16();
                            break;
                        case BuiltInType.UInt16:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToUInt16();
                            break;
                        case BuiltInType.Int32:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToInt32();
                            break;
                        case BuiltInType.UInt32:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToUInt32();
                            break;
                        case BuiltInType.String:
                            (valueEntry as CDrvPropertyValueOfScalarType).Value = currSingleVal.ToString();
                            break;
                        // For a declared type without a case, the old value stays in place, but
                        // timestamp, status and HasValue are still updated, and the old value is
                        // published with the new timestamp.
                        default:
                            logger.LogError(string.Format("SOLNENIA UA Server Thread: WritePropertyValueAndStatusToNodeManager: Type conversion to '{0}' not yet implemented!", valueEntry.TypeInfo.BuiltInType.ToString()));
                            break;
                    }
                }

                ((valueEntry as CDrvPropertyValueOfScalarType)).Status = valueStatusCode;
                ((valueEntry as CDrvPropertyValueOfScalarType)).HasValue = true;

                // A separate try for the callbacks logs their failures on their own; the stored
                // value, status and timestamp are already updated at that point.
                try
                {
                    if (valueEntry.MonitoredItems != null)
                    {
                        // One DataValue is built from the stored, converted value and shared by
                        // all callbacks; the source timestamp is the caller's timestamp and the
                        // server timestamp is the current UTC time.
                        DataValue dataVal = new DataValue() {
                            WrappedValue = ((valueEntry as CDrvPropertyValueOfScalarType)).Value,
                            SourceTimestamp = timestamp,
                            ServerTimestamp = System.DateTime.UtcNow,
                            StatusCode = valueStatusCode
                        };
                        // An exception thrown by one callback ends the loop, and the remaining
                        // monitored items of this entry are not notified in this call.
                        foreach (CHFBDrvPropertyMonitoredItem entry in valueEntry.MonitoredItems)
                        {
                            // Each monitored item is notified with its own ItemHandle and the
                            // shared DataValue.
                            entry.Callback.Invoke(null, entry.ItemHandle, dataVal, false);
                        }
                    }
                }
                catch (System.Exception excep)
                {
                    // Only a callback failure reaches this handler; failures in storing the value
                    // are caught by the outer one.
                    parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: WritePropertyValueAndStatusToNodeManager: Exception!" +
                        "See the log file for a detailed fault description");
                    parent.Logger.LogException(excep, excep.StackTrace);
                }
            }
            catch (System.Exception excep)
            {
                // Reached for failures while storing the value, including a valueEntry of the
                // wrong type.
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: WritePropertyValueAndStatusToNodeManager: Exception! " +
                    "See the log file for a detailed fault description");
                parent.Logger.LogException(excep, excep.StackTrace);
            }
        }

        //********************************************************************
        // WriteProcessValueAndStatusToNodeManager
        //********************************************************************
        private void WriteProcessValueAndStatusToNodeManager(
            CHFBDrvProcessValue valueEntry,
            DateTime timestamp,
            Variant currSingleVal,
            StatusCode valueStatusCode)
        {
            // Unlike the property path, no type conversion happens here: the Variant is stored
            // exactly as the caller built it.
            try
            {
                (valueEntry as CDrvProcessValueOfScalarType).Timestamp = timestamp;
                (valueEntry as CDrvProcessValueOfScalarType).Value = currSingleVal;
                (valueEntry as CDrvProcessValueOfScalarType).Status = valueStatusCode;
                (valueEntry as CDrvProcessValueOfScalarType).HasValue = true;


                // The value is stored even when there is no monitored item list, so LastValue and
                // the stored Variant stay current for later reads.
                if (valueEntry.MonitoredItems != null)
                {
                    // One DataValue with the caller's source timestamp and the current UTC server
                    // timestamp goes to every callback.
                    DataValue val = new DataValue() {
                        WrappedValue = currSingleVal,
                        SourceTimestamp = timestamp,
                        ServerTimestamp = System.DateTime.UtcNow,
                        StatusCode = valueStatusCode
                    };
                    // An exception in one callback reaches the catch below and skips the remaining
                    // monitored items of this entry.
                    foreach (CHFBDrvProcessMonitoredItem entry in valueEntry.MonitoredItems)
                    {
                        entry.Callback.Invoke(null, entry.ItemHandle, val, false);
                        // The counter field counts callbacks across all entries and calls; the
                        // debug log fires on every hundredth, for example after the 100th and the
                        // 200th callback.
                        valueChangeCallbackCounter++;
                        if (valueChangeCallbackCounter % 100 == 0)
                        {
                            logger.LogDebugHist(string.Format("SOLNENIA UA Server Thread::Monitoreditem.Callback has been called {0} times!",
                                                        valueChangeCallbackCounter));
                        }

                    }

                }
            }
            catch (System.Exception excep)
            {
                // Failures in storing the value or in any callback are logged; the caller
                // continues with its next event.
                parent.Write2LogViewer(ServerService.ELOG_ENTRY_TYPES.error, "SOLNENIA UA Server Thread: WriteProcessValueAndStatusToNodeManager: Exception! " +
                    "See the log file for a detailed fault description");
                parent.Logger.LogException(excep, excep.StackTrace);
            }
        }
        #endregion  // Helper functions
    }
}
