/*
 * Connects to the driver process and calls its methods by name. Initialize finds the driver type
 * by ProgID, through COM on Windows or else by scanning assemblies for a [ProgId] class, creates
 * it and calls its Initialize method. Invoke calls methods through reflection and returns results
 * in the args array. Every call stores an HRESULT and an error text, where 0 means success. If the
 * driver's Initialize fails, the object is dropped, so later calls report RPC_E_DISCONNECTED.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LANTAVIADrvClassLibrary
{
    /// <summary>
    /// Holds the driver process's COM object and calls it late-bound by method name, as IDispatch
    /// does. Where there is no COM, the object is the loaded class carrying the ProgID.
    /// </summary>
    public class CICSDrvOLEWrapper
    {
        public enum Hresult
        {
            S_OK = 0,
            E_HANDLE = unchecked((int)0x80070006),
            DISP_E_UNKNOWNNAME = unchecked((int)0x80020006),
            REGDB_E_CLASSNOTREG = unchecked((int)0x80040154),
            RPC_E_DISCONNECTED = unchecked((int)0x80010108)
        }

        #region Fields
        /// <summary>
        /// Null while disconnected; Invoke checks this before any call.
        /// </summary>
        private object m_drvObject;
        #endregion

        #region Properties
        public int Last_COM_HResult { get; private set; }

        public string LastErrorString { get; private set; } = string.Empty;
        #endregion

        #region Methods
        /// <summary>
        /// Creates the driver's COM object from its ProgID and starts the driver.
        /// </summary>
        public int Initialize(string progId)
        {
            // Cleared first, so a failed Initialize always leaves the wrapper disconnected.
            m_drvObject = null;
            try
            {
                // COM ProgID lookup runs only on Windows; a null result there also falls back to
                // the assembly scan.
                Type drvType = (OperatingSystem.IsWindows() ? Type.GetTypeFromProgID(progId) : null) ?? FindProgIdClass(progId);
                if (drvType == null)
                {
                    return SetResult((int)Hresult.REGDB_E_CLASSNOTREG, string.Format("Class '{0}' not registered", progId));
                }
                m_drvObject = Activator.CreateInstance(drvType);
            }
            catch (Exception e)
            {
                // A failed construction keeps the exception's HRESULT and message.
                return SetResult(e.HResult, e.Message);
            }

            // Invoke has already stored the driver's result in Last_COM_HResult, which is returned
            // below.
            if (Invoke("Initialize") != (int)Hresult.S_OK)
            {
                m_drvObject = null;
            }
            return Last_COM_HResult;
        }

        /// <summary>
        /// Ends the connection and releases the COM object.
        /// </summary>
        public int Deinitialize()
        {
            // Without a connection this returns RPC_E_DISCONNECTED and only clears the field.
            int hr = Invoke("Deinitialize");
            if (m_drvObject != null && OperatingSystem.IsWindows() && Marshal.IsComObject(m_drvObject))
            {
                // Only a real COM object needs its reference released; a plain .NET driver object
                // is just dropped.
                Marshal.ReleaseComObject(m_drvObject);
            }
            m_drvObject = null;
            return hr;
        }

        public int GetChannels(ref object[] objectIDs, ref object[] channels, ref object numberOfChannels)
        {
            // The three slots are filled by the driver as ref arguments and read back after the
            // call.
            object[] args = { null, null, null };
            int hr = Invoke("GetChannels", args);
            // Using "as" gives null, not an exception, when the driver returns something other
            // than an array.
            objectIDs = args[0] as object[];
            channels = args[1] as object[];
            numberOfChannels = args[2];
            return hr;
        }

        /// <summary>
        /// Calls a driver method by name; ref arguments come back in args.
        /// </summary>
        public int Invoke(string method, params object[] args)
        {
            if (m_drvObject == null)
            {
                return SetResult((int)Hresult.RPC_E_DISCONNECTED, "Not connected to the driver process");
            }
            try
            {
                // InvokeMember writes by-ref results back into args, which is how callers receive
                // output values.
                m_drvObject.GetType().InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, m_drvObject, args);
                return SetResult((int)Hresult.S_OK, string.Empty);
            }
            catch (TargetInvocationException e)
            {
                // The reflection wrapper is unwrapped, so the stored HRESULT and message are the
                // driver's own.
                return SetResult(e.InnerException.HResult, e.InnerException.Message);
            }
            catch (Exception e)
            {
                return SetResult(e.HResult, e.Message);
            }
        }

        private int SetResult(int hResult, string errorString)
        {
            Last_COM_HResult = hResult;
            LastErrorString = errorString;
            return hResult;
        }

        /// <summary>
        /// The class with that [ProgId] among the loaded assemblies and the assemblies beside the
        /// program.
        /// </summary>
        private static Type FindProgIdClass(string progId)
        {
            // Loaded assemblies are searched first. DLLs beside the program are listed at once but
            // loaded lazily, only until a match is found.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Concat(Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(LoadAssembly)))
            {
                try
                {
                    // A DLL that failed to load is null and skipped. A ProgId match needs exact
                    // string equality.
                    Type drvType = assembly?.GetTypes().FirstOrDefault(x => x.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                    if (drvType != null)
                    {
                        return drvType;
                    }
                }
                catch (ReflectionTypeLoadException)
                {
                }
            }
            return null;
        }

        private static Assembly LoadAssembly(string path)
        {
            try
            {
                // Files that are not .NET assemblies throw here and yield null.
                return Assembly.Load(AssemblyName.GetAssemblyName(path));
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
