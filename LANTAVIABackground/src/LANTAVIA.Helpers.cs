/*
 * Provides small helpers for the service. CErrorLogger appends one timestamped, level-tagged line
 * per call to a file, serialised across all logger instances. CLogMessageBufferElement holds one
 * log viewer message's text and numeric type. CGCHandleCookieTable maps increasing integer cookies
 * to GCHandles under a lock, so a handle can be looked up by its cookie from several threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnifiedAutomation.UaServer;

namespace LANTAVIA.Logger
{
    /// <summary>
    /// Appends timestamped lines to the service's log file.
    /// </summary>
    public class CErrorLogger
    {
        /// <summary>
        /// The lock is static, so loggers that share a file path still write whole lines without
        /// interleaving.
        /// </summary>
        private static readonly object m_fileLock = new object();
        private readonly string m_logFilePath;

        public CErrorLogger(string logFilePath)
        {
            m_logFilePath = logFilePath;
        }

        public void LogException(Exception exception)
        {
            // Uses the exception's own stack trace. The other overload lets a caller pass a trace
            // it captured elsewhere.
            LogException(exception, exception.StackTrace);
        }

        public void LogException(Exception exception, string stackTrace)
        {
            WriteLine("EXCEPTION", string.Format("{0}: {1}{2}{3}", exception.GetType().FullName, exception.Message, Environment.NewLine, stackTrace));
        }

        public void LogError(string message)
        {
            WriteLine("ERROR", message);
        }

        public void LogWarning(string message)
        {
            WriteLine("WARNING", message);
        }

        public void LogInformation(string message)
        {
            WriteLine("INFO", message);
        }

        public void LogDebugHist(string message)
        {
            WriteLine("DEBUG", message);
        }

        private void WriteLine(string level, string message)
        {
            lock (m_fileLock)
            {
                // The file is opened, appended to and closed for each line. The level is padded
                // left-aligned to 9 characters, so "INFO" is followed by six spaces.
                File.AppendAllText(m_logFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-9} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}

namespace LANTAVIA.LogMessageBuffer
{
    /// <summary>
    /// One log viewer message as kept in the server thread's ring buffer: its text and type.
    /// </summary>
    public class CLogMessageBufferElement
    {
        public CLogMessageBufferElement(GenericEvent logEvent, string message, ushort messageType)
        {
            Message = message;
            MessageType = messageType;
        }

        public string Message { get; private set; }
        public ushort MessageType { get; private set; }
    }
}

namespace LANTAVIA.GCHelper
{
    /// <summary>
    /// Hands out small cookies for GCHandles, so the driver carries a cookie instead of a raw handle;
    /// an unknown or removed cookie gives IntPtr.Zero.
    /// </summary>
    public class CGCHandleCookieTable
    {
        /// <summary>
        /// Keyed by cookie; the same handle may appear under several cookies.
        /// </summary>
        private readonly Dictionary<IntPtr, GCHandle> m_handles = new Dictionary<IntPtr, GCHandle>();
        private long m_lastCookie = 0;

        public IntPtr GetCookie(GCHandle handle)
        {
            lock (m_handles)
            {
                // Cookies start at 1 and only grow, so IntPtr.Zero is never issued and can mean
                // "unknown". Each call gives a new cookie, even for a handle already listed.
                var cookie = new IntPtr(++m_lastCookie);
                m_handles[cookie] = handle;
                return cookie;
            }
        }

        public IntPtr GetHandle(IntPtr cookie)
        {
            lock (m_handles)
            {
                GCHandle handle;
                // Returns the handle's IntPtr form, which GCHandle.FromIntPtr turns back into the
                // handle. The table never frees handles, so that stays with the caller.
                return m_handles.TryGetValue(cookie, out handle) ? GCHandle.ToIntPtr(handle) : IntPtr.Zero;
            }
        }

        public void RemoveCookie(IntPtr cookie)
        {
            lock (m_handles)
            {
                // Removing an unknown cookie does nothing, and removal does not free the GCHandle.
                m_handles.Remove(cookie);
            }
        }
    }
}
