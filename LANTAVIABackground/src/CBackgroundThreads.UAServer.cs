/*
 * Runs the OPC UA server side of the background thread. StartUAStuff loads the configuration,
 * creates the server manager, attaches the certificate and configuration handlers, and starts the
 * server; for one specific configuration error it enables the Basic256Sha256 profile and retries.
 * After a successful start it posts the endpoint list to forgroundMessageQueue and hooks the
 * session events. The session handlers, like SessionUpdateClientLastContactTime, turn session
 * diagnostics into messages on that same queue. AddServerNodeAndStartLogViewerStuff builds an
 * event filter and creates the root server object, and DeleteAllChannelNodesAndTheirChildren
 * removes channel nodes and prunes the driver dictionaries. Every method catches its own
 * exceptions and reports them to the log viewer and logger instead of passing them to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;

using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using UnifiedAutomation.UaSchema;

using GalvaVan.LANTAVIA_SRV_UA;
using LANTAVIA.Logger;
using OPCUAClassLibrary;
using OPCUAClassLibrary.OPCUAErrors;
using NIOWrapper;
using ServerService;
using static LANTAVIA.Background.CBackgroundThreads;
using static ServerService.CHFBOPCUAServerService;
using static GalvaVan.LANTAVIA_SRV_UA.CICSServerManager;
using static LANTAVIA.Background.CBackgroundThreads.CThreadMessage;
using LANTAVIADrvClassLibrary;
using SOLNENIAClassLibrary;

namespace LANTAVIA.Background
{
    public partial class CBackgroundThreads
    {
        #region Server Address Space Handling
        /// <summary>
        /// Tries to delete all the nodes for channels configured at server start-up
        /// </summary>
        private void DeleteAllChannelNodesAndTheirChildren()
        {
            try
            {
                // Channels are chosen by their runtime type CHFBChannel, not by key. ToDictionary
                // builds a separate snapshot, so reassigning m_DrvObjectDict inside the loop does
                // not disturb the enumeration below.
                var channelDict = m_DrvObjectDict.Where(X => X.Value is CHFBChannel).ToDictionary(X => X.Key, X => X.Value);
                List<InstanceNode> instanceNodeList = new List<InstanceNode>();
                // Each channel's NodeId string is ROOT_NODE_IDENTIFIER + ".Channels." + the
                // channel's Name, in the instance namespace. For example, a channel named "Ch1"
                // gives "<root>.Channels.Ch1".
                foreach (var nameChannelNode in channelDict.Values)
                {
                    //Delete the nodes from the OPC UA Address Space in memory
                    NodeId nodeId = new NodeId($"{CServerConstants.ROOT_NODE_IDENTIFIER}.Channels.{nameChannelNode.Name}", m_server.InstanceNamespaceIndex);
                    // The in-memory node is looked up before DeleteNode runs, because after
                    // deletion it can no longer be found. The list holds this channel's node alone,
                    // and its event is sent only when the delete succeeds.
                    InstanceNode targetModelNode = m_server.NodeManager.FindInMemoryNode(nodeId) as InstanceNode;
                    // When FindInMemoryNode returns nothing, or a node that is not an
                    // InstanceNode, the as-cast yields null and the list holds one null entry.
                    instanceNodeList = new List<InstanceNode> { targetModelNode };

                    //Delete the node from the OPC UA Address Space
                    UnifiedAutomation.UaBase.StatusCode statusCode = m_server.NodeManager.DeleteNode(m_server.DefaultRequestContext, nodeId, true);
                    // Only an exact Good status counts as success. Any other code, uncertain ones
                    // included, goes to the error branch and leaves both dictionaries untouched.
                    if (statusCode == StatusCodes.Good)
                    {
                        // After this entry, m_DrvObjectDict is rebuilt to keep only the single
                        // server key. One successful delete therefore removes every channel and
                        // every other driver object from it, not just the current channel.
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, $"SOLNENIA UA Server Thread: NodeManager.DeleteNode({nodeId.ToString()}) successful");

                        //Delete the respective items from the driver object and value dictionaries
                        m_DrvObjectDict = m_DrvObjectDict.Where(X => X.Key == "SOLNENIA-Server").ToDictionary(X => X.Key, X => X.Value);
                        // Variable keys are removed by the prefix "SOLNENIA-Server.Channels", which
                        // matches the NodeId string built for each channel above. If that naming
                        // scheme changes, these entries will no longer be removed.
                        m_DrvVariablesDict = m_DrvVariablesDict.Where(X => !X.Key.StartsWith(CServerConstants.ROOT_NODE_IDENTIFIER + ".Channels")).ToDictionary(X => X.Key, X => X.Value);

                        // The change event is sent only after both dictionaries are pruned. It
                        // carries the node captured before deletion, with the NodeDeleted verb.
                        m_server.NodeManager.SendAddressSpaceChangedEvent(instanceNodeList, ModelChangeStructureVerbMask.NodeDeleted);
                    }
                    else
                    {
                        // A failed delete is only logged. The loop moves on to the next channel,
                        // and the dictionaries keep that channel's entries.
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: NodeManager.DeleteNode({nodeId.ToString()}) failed with status code {statusCode.ToString()}");
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception stops the remaining channels from being processed. Deletions
                // already made stay in effect, and the caller gets no signal apart from the log.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server: DeleteAllChannelNodesAndTheirChildren: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }
        #endregion
        #region Application Configration
        /// <summary>
        /// Writes only the configuration-loaded message. If that write throws, the exception goes
        /// through parent.Logger rather than the logger field used elsewhere in this class.
        /// </summary>
        private void LoadConfigFromAppConfigFile()
        {
            try
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, "SOLNENIA UA Server Thread: Configuration loaded!");
            }
            catch (Exception exc)
            {
                parent.Logger.LogException(exc, exc.StackTrace);
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: Failed to load XML config file! See the log file for a detailed fault description");
            }
        }
        #endregion
        #region UA Stuff
        /// <summary>
        /// The order of steps matters: license, configuration, server manager, event handlers, then
        /// Start. The handlers must be attached before Start so that certificate and configuration
        /// events raised during start-up reach them.
        /// </summary>
        private void StartUAStuff()
        {
            try
            {
                // The process licenses are registered through the executing assembly, under the
                // name "License.lic", before any other SDK object is created here.
                ApplicationLicenseManager.AddProcessLicenses(Assembly.GetExecutingAssembly(), "License.lic");
                m_application = new ApplicationInstance();

                m_application.LoadConfiguration(true, true);

                string hostName = Dns.GetHostName();

                // The server manager receives this instance, which gives it a path back to this
                // thread object.
                m_server = new CICSServerManager(this);

                #region Finalize the new security policy configuration
                // These settings and handlers are applied to ApplicationInstance.Default rather
                // than to m_application, and the Start call below also goes through Default.
                ApplicationInstance.Default.NoAutoStartService = true;
                ApplicationInstance.Default.AutoCreateCertificate = true;
                ApplicationInstance.Default.MissingApplicationCertificate += Application_MissingApplicationCertificate;
                ApplicationInstance.Default.ConfigurationChanged += Default_ConfigurationChanged;
                ApplicationInstance.Default.UntrustedCertificate += Default_UntrustedCertificate;
                #endregion

                #region Start the OPC UA Server
                // The start flag drives the retry loop. It is reset at the top of each pass, so a
                // Start that does not throw ends the loop after that pass.
                bool start;
                do
                {
                    start = false;
                    try
                    {
                        // m_server is passed twice, in the first and third argument positions of
                        // Start.
                        ApplicationInstance.Default.Start(m_server, null, m_server, false);
                    }
                    catch (StatusException e)
                    {
                        // The full exception text goes to Trace before deciding whether to retry,
                        // so failed attempts that are retried still leave a record.
                        Trace.WriteLine(e.ToString());
                        // A retry happens only for this specific combination of status code and
                        // HResult. Any other StatusException is thrown on, so the start is
                        // reported as failed.
                        if (e.StatusCode == StatusCodes.BadConfigurationError && e.HResult == unchecked((int)0x80131600))
                        {
                            SecurityProfile sp = null;

                            //Find the Basic256Sha256 (Sign&Encrypt) security profile
                            sp = ApplicationInstance.Default.ApplicationSettings.SecurityProfiles.Find(X => X.ProfileUri == "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256");
                            if (sp != null)
                            {
                                // This enables the Basic256Sha256 profile and saves the settings
                                // before the retry, so the next Start reads the changed
                                // configuration. If the profile is not in the list, start stays
                                // false and the exception is thrown on, which prevents an endless
                                // retry.
                                sp.Enabled = true;
                                ApplicationInstance.Default.ApplicationSettings.Save();
                                start = true;
                            }
                        }
                        // A plain throw keeps the original stack trace. The outer catch then logs
                        // it, and the endpoint list and session callbacks below are skipped.
                        if (!start)
                            throw;
                    }
                }
                while (start);
                #endregion

                #region Setup callbacks for session diagnostics
                // The application URI is read from m_application only after Start has returned.
                // Any URI changes saved during certificate creation or the retry happened before
                // this read.
                m_ApplicationUriFromAppConfig = m_application.ApplicationSettings.ApplicationUri;

                //Send Endpoint List Message to the Foreground Thread
                SendEndpointListToForeground();

                //Setup callbacks for session diagnostics
                m_server.SessionManager.SessionActivated += new SessionEventHandler(SessionManager_SessionActivated);
                // The session handlers are attached only after Start and the endpoint message have
                // finished. Session events raised before this point produce no foreground message.
                m_server.SessionManager.SessionCreated += new SessionEventHandler(SessionManager_SessionCreated);
                m_server.SessionManager.SessionClosing += new SessionEventHandler(SessionManager_SessionClosing);
                #endregion
            }
            catch (Exception exc)
            {
                // Any failure, including a rethrown start error, is only logged, and the method
                // returns normally. m_server may already be assigned even though the server never
                // started.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server: StartUAStuff: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }
        #endregion
        #region Certificate stuff
        /// <summary>
        /// Does nothing when e.Silent is set. Otherwise it builds a self-created certificate from
        /// the application's name and URI, then records its thumbprint and subject in the saved
        /// settings.
        /// </summary>
        private void Application_MissingApplicationCertificate(object sender, CreateCertificateEventArgs e)
        {
            try
            {
                if (e.Silent)
                {
                    return;
                }

                // The certificate is created in the store path supplied by the event settings.
                string storePath = e.Settings.StorePath;
                string[] applicationUriParts = e.Application.ApplicationUri.Split(':');
                string hostName = Dns.GetHostName();
                string organization = @"GALVAVAN";

                // The organization comes from the third colon-separated part of the application
                // URI. For example, "urn:host:Org:Server" splits into four parts and gives "Org".
                // With fewer than three parts, the fixed default is kept.
                if (applicationUriParts.Count() >= 3)
                {
                    organization = applicationUriParts[2];
                }

                CreateCertificateSettings createCertificateSettings;

                // Validity starts one day before the current UTC time. The lifetime is 120 months
                // (ten years), with a 2048-bit key and a 256-bit hash. The local host name is the
                // only domain name, and the private key uses the PFX format.
                createCertificateSettings = new CreateCertificateSettings()
                {
                    ApplicationUri = e.Application.ApplicationUri,
                    CommonName = e.Application.ApplicationName,
                    HashSizeInBits = 256,
                    StartTime = DateTime.UtcNow.AddDays(-1),
                    LifetimeInMonths = 120,
                    KeySize = 2048,
                    DomainNames = new string[1]
                    {
                   hostName
                    },
                    PrivateKeyFormat = "PFX",
                    SubjectName = $"CN={e.Application.ApplicationName}/O={organization}/DC={hostName}"
                };

                // The factory is disposed by the using block once the certificate has been created
                // and the settings saved.
                using (var factory = e.Application.SecurityProvider.CreateCertificateFactory())
                {

                    e.NewCertificate = factory.CreateCertificate(storePath, createCertificateSettings);
                    e.Application.ApplicationUri = createCertificateSettings.ApplicationUri;
                    // The new certificate's thumbprint and subject are copied into the application
                    // settings. e.UpdateConfiguration is set to true before the settings are
                    // saved.
                    e.Application.ApplicationSettings.ApplicationCertificate.Thumbprint = e.NewCertificate.Thumbprint;
                    e.Application.ApplicationSettings.ApplicationCertificate.SubjectName = e.NewCertificate.SubjectName;
                    e.UpdateConfiguration = true;
                    e.Application.ApplicationSettings.Save();
                }
            }
            catch (Exception exc)
            {
                // On an exception, e.NewCertificate and the saved settings may be left unset or
                // partly updated, depending on which step threw.
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server: Application_MissingApplicationCertificate: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }

        }

        private void Default_UntrustedCertificate(object sender, UntrustedCertificateEventArgs e)
        {
            try
            {
                // The message is built and logged before any check, so every untrusted certificate
                // is recorded, whether or not it is later accepted.
                string msgInfo = $"Untrusted certificate from application URI {e.Certificate.ApplicationUri}";
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, msgInfo);

                logger.LogInformation(msgInfo);
                // Only a client whose common name, before any '@', is exactly "SOLNENIAPowerTool" is
                // considered. Every other untrusted certificate is rejected. If an exception is
                // thrown, e.Accept keeps whatever value it had when the handler was entered.
                if (e.Certificate.CommonName.Split('@')[0] == "SOLNENIAPowerTool")
                {
                    ECertificateValidationResults certValidationResults;
                    string hostName;
                    StatusCode statusCode;
                    // Only the returned status decides the outcome. The out values
                    // certValidationResults, hostName and statusCode are not used afterwards.
                    EServerStatusCode status = m_server.ValidateCertificateAndCheckHostnameAndUri(
                        e.Certificate.InternalCertificate, false, true, out certValidationResults, out hostName, out statusCode);

                    if (status == EServerStatusCode.StsGood)
                    {
                        // The certificate is added to TrustedStore first and only then removed
                        // from RejectedStore by thumbprint.
                        ApplicationInstance.Default.TrustedStore.Add(e.Certificate, true, false, null);

                        //Remove this certificate "thumbprint" from the Rejected Store
                        ApplicationInstance.Default.RejectedStore.Remove(e.Certificate.Thumbprint);

                        msgInfo = $"SOLNENIA Power Tool Certificate accepted and moved from the 'Rejected' to the 'Trusted' Store!";
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, msgInfo);

                        logger.LogInformation(msgInfo);
                        // Accept is set to true only after both store updates have succeeded. If
                        // Add or Remove throws, the catch runs and e.Accept is left unchanged.
                        e.Accept = true;
                    }
                    else
                    {
                        msgInfo = $"SOLNENIA Power Tool Certificate rejected!";
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.warning, msgInfo);

                        logger.LogWarning(msgInfo);
                        e.Accept = false;
                    }
                }
                else
                {
                    e.Accept = false;
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: Default_UntrustedCertificate: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }

        /// <summary>
        /// Copies the thumbprint of the certificate currently loaded by ApplicationInstance.Default
        /// into its settings and saves them. The saved configuration then names the certificate in
        /// use.
        /// </summary>
        private void Default_ConfigurationChanged(object sender, EventArgs e)
        {
            try
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.information, $"SOLNENIA UA Server Thread: OPC UA Configuration has been changed and was saved!");
                ApplicationInstance.Default.ApplicationSettings.ApplicationCertificate.Thumbprint = ApplicationInstance.Default.ApplicationCertificate.Thumbprint;
                ApplicationInstance.Default.ApplicationSettings.Save();
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: Default_ConfigurationChanged: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }
        #endregion
        #region Server Endpoints
        /// <summary>
        /// Posts one endpoint message to the foreground queue for each endpoint of the running
        /// application. A null server or application is logged as an error, and no message is sent.
        /// </summary>
        private void SendEndpointListToForeground()
        {
            try
            {
                if (m_server != null)
                {
                    if (m_server.Application != null)
                    {
                        foreach (EndpointDescription ed in m_server.Application.Endpoints)
                        {
                            // Each endpoint's status is queried separately, so one bad endpoint
                            // does not suppress the messages for the others.
                            StatusCode sc = m_server.Application.GetEndpointStatus(ed);
                            CServerThreadMessageEndpoint epMsg = new CServerThreadMessageEndpoint(CThreadMessage.EMessageType.Indication, CThreadMessage.EMessageID.endpointList);
                            epMsg.MsgSource = CThreadMessage.EMessageSrcDestThread.ServerThread;
                            epMsg.MsgDest = CThreadMessage.EMessageSrcDestThread.Foreground;
                            epMsg.endpoint_EndpointUrl = ed.EndpointUrl;
                            epMsg.endpoint_error = sc.ToString(true);
                            // Display names are sent in place of the raw security policy and
                            // transport profile URIs, and the security mode is sent as its enum
                            // name.
                            epMsg.endpoint_SecurityPolicyUri = SecurityProfiles.GetDisplayName(ed.SecurityPolicyUri);
                            epMsg.endpoint_SecurityMode = ed.SecurityMode.ToString();
                            epMsg.endpoint_TransportProfileUri = TransportProfiles.GetDisplayName(ed.TransportProfileUri);
                            forgroundMessageQueue.Add(epMsg);
                        }
                    }
                    else
                    {
                        parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"Error in SendEndpointListToForeground(): Application object is null!");
                    }
                }
                else
                {
                    parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"Error in SendEndpointListToForeground(): Server object is null!");
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: SendEndpointListToForeground: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }
        #endregion

        #region Session related stuff
        // Callbacks for session diagnostics
        private void SessionManager_SessionCreated(Session session, SessionEventReason reason)
        {
            try
            {
                // The diagnostics are read while DiagnosticsLock is held, so every field in the
                // message comes from the same state. The activated and closing handlers below read
                // without this lock.
                lock (session.DiagnosticsLock)
                {
                    var sessionDiagnostics = session.SessionDiagnostics;

                    CServerThreadMessageSession sessionMessage = new CServerThreadMessageSession(CThreadMessage.EMessageType.Indication, CThreadMessage.EMessageID.sessionCreated);
                    sessionMessage.MsgSource = CThreadMessage.EMessageSrcDestThread.ServerThread;
                    sessionMessage.MsgDest = CThreadMessage.EMessageSrcDestThread.Foreground;
                    sessionMessage.session_Name = sessionDiagnostics.SessionDiagnostics.SessionName;
                    sessionMessage.session_TransportProtocol = sessionDiagnostics.SessionSecurityDiagnostics.TransportProtocol;
                    sessionMessage.session_SecurityPolicyUri_Mode = SecurityProfiles.GetDisplayName(sessionDiagnostics.SessionSecurityDiagnostics.SecurityPolicyUri) + " " + sessionDiagnostics.SessionSecurityDiagnostics.SecurityMode.ToString();
                    // The connection time is converted to local time and formatted as "HH:mm:ss".
                    // For example, 13:05:09 UTC in a UTC+1 zone gives "14:05:09".
                    sessionMessage.session_ClientConnectionTime = sessionDiagnostics.SessionDiagnostics.ClientConnectionTime.ToLocalTime().ToString("HH:mm:ss");
                    // The last-update field starts as "Not Activated". A later
                    // sessionUpdateClientLastContactTime message carries the real time.
                    sessionMessage.session_LastUpdateTime = "Not Activated";

                    forgroundMessageQueue.Add(sessionMessage);
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: SessionManager_SessionCreated: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }

        private void SessionManager_SessionActivated(Session session, SessionEventReason reason)
        {
            try
            {
                var sessionDiagnostics = session.SessionDiagnostics;

                CServerThreadMessageSession sessionMessage = new CServerThreadMessageSession(CThreadMessage.EMessageType.Indication, CThreadMessage.EMessageID.sessionActivated);
                sessionMessage.MsgSource = CThreadMessage.EMessageSrcDestThread.ServerThread;
                sessionMessage.MsgDest = CThreadMessage.EMessageSrcDestThread.Foreground;
                sessionMessage.session_Name = sessionDiagnostics.SessionDiagnostics.SessionName;
                // A session without an identity is reported as "<unknown>" instead of throwing.
                sessionMessage.session_Identity = session.Identity != null ? session.Identity.DisplayName : "<unknown>";

                forgroundMessageQueue.Add(sessionMessage);
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: SessionManager_SessionActivated: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }

        private void SessionManager_SessionClosing(Session session, SessionEventReason reason)
        {
            try
            {
                var sessionDiagnostics = session.SessionDiagnostics;

                CServerThreadMessageSession sessionMessage = new CServerThreadMessageSession(CThreadMessage.EMessageType.Indication, CThreadMessage.EMessageID.sessionClosed);
                sessionMessage.MsgSource = CThreadMessage.EMessageSrcDestThread.ServerThread;
                sessionMessage.MsgDest = CThreadMessage.EMessageSrcDestThread.Foreground;
                // The closing message carries only the session name and no times or identity.
                sessionMessage.session_Name = sessionDiagnostics.SessionDiagnostics.SessionName;

                forgroundMessageQueue.Add(sessionMessage);
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: SessionManager_SessionClosing: Exception! See the log file for a detailed fault description");
                // Unlike the other handlers, this one logs the exception without passing the stack
                // trace separately.
                logger.LogException(exc);
            }
        }

        /// <summary>
        /// Sends one message for each session the manager currently returns, holding each session's
        /// DiagnosticsLock while it is read. An exception ends the loop, so sessions after the
        /// failing one get no message in that call.
        /// </summary>
        private void SessionUpdateClientLastContactTime()
        {
            try
            {
                foreach (Session session in m_server.SessionManager.GetSessions(m_server.DefaultRequestContext))
                {
                    lock (session.DiagnosticsLock)
                    {
                        var sessionDiagnostics = session.SessionDiagnostics;

                        CServerThreadMessageSession sessionMessage = new CServerThreadMessageSession(CThreadMessage.EMessageType.Indication, CThreadMessage.EMessageID.sessionUpdateClientLastContactTime);
                        sessionMessage.MsgSource = CThreadMessage.EMessageSrcDestThread.ServerThread;
                        sessionMessage.MsgDest = CThreadMessage.EMessageSrcDestThread.Foreground;
                        sessionMessage.session_Name = sessionDiagnostics.SessionDiagnostics.SessionName;
                        // The last contact time is converted to local time and formatted as
                        // "HH:mm:ss", the same format as the connection time sent on creation.
                        sessionMessage.session_LastUpdateTime = session.SessionDiagnostics.SessionDiagnostics.ClientLastContactTime.ToLocalTime().ToString("HH:mm:ss");

                        forgroundMessageQueue.Add(sessionMessage);
                    }
                }
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: SessionUpdateClientLastContactTime: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
            }
        }
        #endregion

        #region Server Node & Log Viewer
        /// <summary>
        /// Returns true unless an exception is thrown, so a bad filter validation still returns
        /// true. The ref string is set to the root identifier partway through.
        /// </summary>
        private bool AddServerNodeAndStartLogViewerStuff(ref string nodeIdStringServer)
        {
            bool result = true;
            try
            {
                // Each call replaces the field-handle list and the event filter, dropping those
                // from any earlier call.
                m_fieldHandles = new List<int>();
                m_filter = new EventFilter();

                // Select the fields that should be return as part of the event notification.
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "Time", m_server.NamespaceUris);
                // Eight event fields are added in a fixed order: Time, ReceiveTime, EventId,
                // EventType, SourceName, SourceNode, Severity, Message.
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "ReceiveTime", m_server.NamespaceUris);
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "EventId", m_server.NamespaceUris);
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "EventType", m_server.NamespaceUris);
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "SourceName", m_server.NamespaceUris);
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "SourceNode", m_server.NamespaceUris);
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "Severity", m_server.NamespaceUris);
                AddField(m_server.DefaultRequestContext, m_server.FilterManager, null, "Message", m_server.NamespaceUris);

                // Add the data types used by the server.
                m_server.MessageContext.Factory.AddEncodeableType(typeof(LantaviaDrvPropValueDataType));

                // Validate the event filter.
                EventFilterResult result1 = null;
                // A bad validation result is only traced. The filter is still marked as used, and
                // the server node is still created.
                StatusCode errorCode = m_server.FilterManager.ValidateFilter(m_server.DefaultRequestContext, m_filter, out result1);
                if (errorCode.IsBad())
                {
                    TraceBase<TraceServerModuleInfo>.Error("Unexpected error parsing SelectClause in event history file. Error={0}", errorCode);
                }

                // Mark the filter as used.
                m_server.FilterManager.UpdateReferenceCount(m_filter, true);

                // The caller's string is set before the node is created, so it holds "SOLNENIA-Server"
                // even when creation fails.
                nodeIdStringServer = CServerConstants.ROOT_NODE_IDENTIFIER;
                // The root object's NodeId uses the root identifier in the instance namespace, and
                // its type definition is numeric id 1002 in the type namespace.
                m_opcServerNodeID = new NodeId(nodeIdStringServer, m_server.InstanceNamespaceIndex);
                NodeId serverTypeNodeId = new NodeId(1002u, m_server.TypeNamespaceIndex);


                // The root object is placed under the Objects folder through an Organizes
                // reference, and its notifier parent is the standard Server object.
                CreateObjectSettings serverSettings = new CreateObjectSettings()
                {
                    ParentNodeId = ObjectIds.ObjectsFolder,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    RequestedNodeId = m_opcServerNodeID,
                    BrowseName = new QualifiedName("SOLNENIA-Server", m_server.InstanceNamespaceIndex),
                    TypeDefinitionId = serverTypeNodeId,
                    NotifierParent = ObjectIds.Server,
                };
                // The created node is kept in m_ServerNode. If CreateObject throws,
                // m_opcServerNodeID is already set but m_ServerNode keeps its earlier value.
                m_ServerNode = m_server.NodeManager.CreateObject(m_server.DefaultRequestContext, serverSettings);

                // The log viewer subscription comes last, so it happens only when node creation
                // succeeded. Each successful call adds another handler, because += does not
                // replace an existing subscription.
                parent.NewLogViewerMessageEvent += new CHFBOPCUAServerService.NewLogViewerMessageEventHandler(this.Parent_NewLogViewerMessageEvent);
            }
            catch (Exception exc)
            {
                parent.Write2LogViewer(ELOG_ENTRY_TYPES.error, $"SOLNENIA UA Server Thread: AddServerNodeAndStartLogViewerStuff: Exception! See the log file for a detailed fault description");
                logger.LogException(exc, exc.StackTrace);
                // Only this catch turns the result false. The caller sees false for any exception,
                // whether it came from the filter setup or from node creation.
                result = false;
            }
            return result;
        }
        #endregion
    }
}
