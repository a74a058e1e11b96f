/*
 * Runs the OPC UA server service from the foreground side. The constructor creates a file logger
 * beside the program and the queue that the server side fills with indications. Start launches a
 * polling reader thread on that queue, then builds the background threads with this service and
 * queues a serverStart request to the server thread. Stop shuts the server thread down before it
 * lets the reader finish draining the queue. Write2LogViewer sends each entry to the console, the
 * log file and the NewLogViewerMessageEvent subscribers. CGalleVio reads its ValueNodesOnly switch
 * once from an XML settings file.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using LANTAVIA.Background;
using LANTAVIA.Logger;
using static LANTAVIA.Background.CBackgroundThreads;

namespace ServerService
{
    /// <summary>
    /// The OPC UA server service: owns the log, runs the server thread and reads the indications
    /// the server thread sends to the foreground.
    /// </summary>
    public class CHFBOPCUAServerService
    {
        public delegate void NewLogViewerMessageEventHandler(object sender, CNewLogViewerMessageEventEventArgs e);

        /// <summary>
        /// Raised at the end of every Write2LogViewer call, synchronously on whichever thread made
        /// that call, after the console and file output.
        /// </summary>
        public event NewLogViewerMessageEventHandler NewLogViewerMessageEvent;

        #region private data
        private CErrorLogger m_logger;
        private CThreadMessageQueue m_forgroundMessageQueue;
        /// <summary>
        /// Stays null until Start runs, so the BackgroundThreads property and Stop depend on Start
        /// having been called first.
        /// </summary>
        private CBackgroundThreads m_backgroundThreads;
        private Thread m_forgroundThread;
        /// <summary>
        /// Volatile so that the reader thread sees the flag that Stop sets on another thread,
        /// rather than a cached value.
        /// </summary>
        private volatile bool m_forgroundThreadStop;
        #endregion

        public CHFBOPCUAServerService()
        {
            m_logger = new CErrorLogger(Path.Combine(AppContext.BaseDirectory, "LANTAVIABackground.log"));
            m_forgroundMessageQueue = new CThreadMessageQueue();
        }

        public CErrorLogger Logger
        {
            get { return m_logger; }
        }

        public CThreadMessageQueue ForgroundMessageQueue
        {
            get { return m_forgroundMessageQueue; }
        }

        public CBackgroundThreads BackgroundThreads
        {
            get { return m_backgroundThreads; }
        }

        /// <summary>
        /// Starts the foreground reader and the server thread and sends the server thread its start command
        /// </summary>
        public void Start()
        {
            // The flag is cleared before the thread starts, so the reader loop runs even when
            // Start follows an earlier Stop.
            m_forgroundThreadStop = false;
            m_forgroundThread = new Thread(Forground_Thread);
            // As a background thread the reader does not keep the process alive if Stop is never
            // called.
            m_forgroundThread.IsBackground = true;
            m_forgroundThread.Start();

            m_backgroundThreads = new CBackgroundThreads(this);
            var startMessage = new CServerThreadMessageStart(CThreadMessage.EMessageType.Request, CThreadMessage.EMessageID.serverStart);
            startMessage.MsgSource = CThreadMessage.EMessageSrcDestThread.Foreground;
            startMessage.MsgDest = CThreadMessage.EMessageSrcDestThread.ServerThread;
            // This only queues the request, so Start returns before the server is actually
            // running.
            m_backgroundThreads.serverThreadMessageQueue.Add(startMessage);
        }

        /// <summary>
        /// Stops the server thread, then the foreground reader once it has printed what is left in its queue
        /// </summary>
        public void Stop()
        {
            // The server thread is stopped first, so indications it posts while shutting down are
            // still in the queue when the reader is told to stop.
            m_backgroundThreads.Stop();
            m_forgroundThreadStop = true;
            // Blocks until the reader has printed every message left in the queue, because its
            // loop runs on while the queue is non-empty.
            m_forgroundThread.Join();
        }

        public void Write2LogViewer(ELOG_ENTRY_TYPES entryType, string message)
        {
            // For example, "14:03:07.251 warning: text", with the local time to the millisecond.
            Console.WriteLine("{0:HH:mm:ss.fff} {1}: {2}", DateTime.Now, entryType, message);
            switch (entryType)
            {
                case ELOG_ENTRY_TYPES.error:
                    m_logger.LogError(message);
                    break;
                case ELOG_ENTRY_TYPES.warning:
                    m_logger.LogWarning(message);
                    break;
                case ELOG_ENTRY_TYPES.information:
                    m_logger.LogInformation(message);
                    break;
                // Any entry type other than error, warning and information goes to the debug
                // history.
                default:
                    m_logger.LogDebugHist(message);
                    break;
            }
            NewLogViewerMessageEvent?.Invoke(this, new CNewLogViewerMessageEventEventArgs(entryType, message));
        }

        #region Foreground thread
        private void Forground_Thread()
        {
            // The loop ends only when the stop flag is set and the queue is empty, so nothing
            // queued before Stop is lost.
            while (!m_forgroundThreadStop || m_forgroundMessageQueue.Count > 0)
            {
                CThreadMessage message = m_forgroundMessageQueue.Remove();
                if (message == null)
                {
                    // An empty queue yields null here, and the reader then polls again after 15
                    // ms.
                    Thread.Sleep(15);
                }
                else if (message is CServerThreadMessageEndpoint)
                {
                    var ep = message as CServerThreadMessageEndpoint;
                    Console.WriteLine("Endpoint: {0} {1} {2} {3} ({4})", ep.endpoint_EndpointUrl, ep.endpoint_SecurityPolicyUri, ep.endpoint_SecurityMode, ep.endpoint_TransportProfileUri, ep.endpoint_error);
                }
                else if (message is CServerThreadMessageSession)
                {
                    var session = message as CServerThreadMessageSession;
                    switch (session.MsgId)
                    {
                        case CThreadMessage.EMessageID.sessionCreated:
                            Console.WriteLine("Session created: {0} {1} {2} connected {3} ({4})", session.session_Name, session.session_TransportProtocol, session.session_SecurityPolicyUri_Mode, session.session_ClientConnectionTime, session.session_LastUpdateTime);
                            break;
                        case CThreadMessage.EMessageID.sessionActivated:
                            Console.WriteLine("Session activated: {0} identity {1}", session.session_Name, session.session_Identity);
                            break;
                        case CThreadMessage.EMessageID.sessionClosed:
                            Console.WriteLine("Session closed: {0}", session.session_Name);
                            break;
                        // Session IDs other than created, activated and closed print only the last
                        // contact time.
                        default:
                            Console.WriteLine("Session {0}: last contact {1}", session.session_Name, session.session_LastUpdateTime);
                            break;
                    }
                }
                else
                {
                    // Every other message prints its type, its ID and its background error code.
                    Console.WriteLine("{0} {1}: {2}", message.MsgType, message.MsgId, message.BG_ErrorCode);
                }
            }
        }
        #endregion
    }

    public class CNewLogViewerMessageEventEventArgs : EventArgs
    {
        public CNewLogViewerMessageEventEventArgs(ELOG_ENTRY_TYPES messageType, string message)
        {
            MessageType = messageType;
            Message = message;
        }

        public ELOG_ENTRY_TYPES MessageType { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// The server's settings, read from LANTAVIABackground.settings.xml beside the program
    /// </summary>
    public static class CGalleVio
    {
        public static class IDO_App_GP
        {
            /// <summary>
            /// The static constructor runs once, on first access to ValueNodesOnly. Without the
            /// file the value stays false.
            /// </summary>
            static IDO_App_GP()
            {
                var settingsFile = Path.Combine(AppContext.BaseDirectory, "LANTAVIABackground.settings.xml");
                if (File.Exists(settingsFile))
                {
                    // The explicit XElement-to-bool cast needs the IDO_App_GP/ValueNodesOnly
                    // element to exist, holding true/false or 1/0. Otherwise first access fails
                    // with a TypeInitializationException.
                    ValueNodesOnly = (bool)XDocument.Load(settingsFile).Root.Element("IDO_App_GP").Element("ValueNodesOnly");
                }
            }

            /// <summary>
            /// True: symbol nodes keep only their value, without the AddressSettings and SignalConditioning subtrees
            /// </summary>
            public static bool ValueNodesOnly { get; set; }
        }
    }
}
