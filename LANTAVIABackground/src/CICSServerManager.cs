/*
 * Implements the server thread's OPC UA server manager on top of the SDK's ServerManager. When the
 * root node manager has started, it creates and starts its own node manager with a type namespace
 * and an instance namespace. It records both namespace indices and sends exactly one indication to
 * the server thread: either nodeManagerStarted or nodeManagerStartException. The certificate check
 * reads a host name and an application URI from the certificate. It then tests the validity
 * period, the host name against this machine and the URI against the host name, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using LANTAVIA.Background;
using OPCUAClassLibrary;
using OPCUAClassLibrary.OPCUAErrors;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;

namespace GalvaVan.LANTAVIA_SRV_UA
{
    /// <summary>
    /// The OPC UA server of the server thread: its namespaces, its node manager and the check of client certificates.
    /// </summary>
    public class CICSServerManager : ServerManager
    {
        /// <summary>
        /// Both URIs are handed to the node manager, and their namespace indices are looked up
        /// after it is created.
        /// </summary>
        internal const string TypeNamespaceUri = "http://galvavan.example/LANTAVIA/Types";
        internal const string InstanceNamespaceUri = "http://galvavan.example/LANTAVIA/Instances";

        // OPC UA status codes of the certificate checks
        private const uint BadCertificateTimeInvalid = 0x80140000;
        private const uint BadCertificateHostNameInvalid = 0x80160000;
        private const uint BadCertificateUriInvalid = 0x80170000;

        /// <summary>
        /// The well-known object identifier of the X.509 subject alternative name extension.
        /// </summary>
        private const string SubjectAltNameOid = "2.5.29.17";

        #region private data
        private readonly CBackgroundThreads m_backgroundThreads;
        /// <summary>
        /// Null until OnRootNodeManagerStarted has run, and stays null if the constructor throws.
        /// </summary>
        private CICSNodeManager m_nodeManager;
        #endregion

        public CICSServerManager(CBackgroundThreads backgroundThreads)
        {
            m_backgroundThreads = backgroundThreads;
        }

        /// <summary>
        /// Stays 0 until the node manager exists; after a start failure it may never be set.
        /// </summary>
        public ushort TypeNamespaceIndex { get; private set; }

        public ushort InstanceNamespaceIndex { get; private set; }

        public CICSNodeManager NodeManager
        {
            get { return m_nodeManager; }
        }

        /// <summary>
        /// Creates and starts the node manager, then tells the server thread whether it started
        /// </summary>
        protected override void OnRootNodeManagerStarted()
        {
            // The base runs first, so the SDK's own root setup is complete before the namespaces
            // are added.
            base.OnRootNodeManagerStarted();

            CBackgroundThreads.CThreadMessage message;
            try
            {
                m_nodeManager = new CICSNodeManager(this, TypeNamespaceUri, InstanceNamespaceUri);
                // The indices are read only after the node manager, which was given both URIs, has
                // been created.
                TypeNamespaceIndex = (ushort)NamespaceUris.GetIndex(TypeNamespaceUri);
                InstanceNamespaceIndex = (ushort)NamespaceUris.GetIndex(InstanceNamespaceUri);
                m_nodeManager.Startup();

                message = new CBackgroundThreads.CThreadMessage(CBackgroundThreads.CThreadMessage.EMessageType.Indication, CBackgroundThreads.CThreadMessage.EMessageID.nodeManagerStarted);
            }
            catch (Exception e)
            {
                message = new CBackgroundThreads.CThreadMessage(CBackgroundThreads.CThreadMessage.EMessageType.Indication, CBackgroundThreads.CThreadMessage.EMessageID.nodeManagerStartException);
                message.Exception = e;
            }
            SendToServerThread(message);
        }

        /// <summary>
        /// Puts a message of the server manager into the server thread's queue
        /// </summary>
        internal void SendToServerThread(CBackgroundThreads.CThreadMessage message)
        {
            // Source and destination are always overwritten, so callers never need to set them.
            message.MsgSource = CBackgroundThreads.CThreadMessage.EMessageSrcDestThread.UAServerManager;
            message.MsgDest = CBackgroundThreads.CThreadMessage.EMessageSrcDestThread.ServerThread;
            m_backgroundThreads.serverThreadMessageQueue.Add(message);
        }

        #region Certificate check
        /// <summary>
        /// Checks a certificate: its validity period always, the host name it names (subject alternative
        /// DNS name, else the host of a common name 'name@host') against this machine if checkHostName,
        /// and its application URI (subject alternative URI) against that host name if checkApplicationUri.
        /// The first failed check is reported; StsGood only if none failed.
        /// </summary>
        public EServerStatusCode ValidateCertificateAndCheckHostnameAndUri(X509Certificate2 certificate, bool checkHostName, bool checkApplicationUri, out ECertificateValidationResults certificateValidationResults, out string hostName, out StatusCode statusCode)
        {
            // Left null only for a missing certificate; it is otherwise set before any check, even
            // when a check fails.
            hostName = null;
            if (certificate == null)
            {
                certificateValidationResults = ECertificateValidationResults.NoCertificate;
                statusCode = StatusCodes.BadCertificateInvalid;
                return EServerStatusCode.StsBadCertificateInvalid;
            }

            X509Extension subjectAltNames = certificate.Extensions[SubjectAltNameOid];
            // Only the first DNS name of the subject alternative names is used.
            string dnsName = subjectAltNames == null ? null : new X509SubjectAlternativeNameExtension(subjectAltNames.RawData).EnumerateDnsNames().FirstOrDefault();
            string applicationUri = new CertificateInfo(certificate).ApplicationUri;

            string commonName = certificate.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;
            int atIndex = commonName.IndexOf('@');
            string certificateHostName = dnsName ?? (atIndex >= 0 ? commonName.Substring(atIndex + 1) : null);
            hostName = certificateHostName;

            // Local time is used because X509Certificate2.NotBefore and NotAfter are reported in
            // local time.
            DateTime now = DateTime.Now;
            if (now < certificate.NotBefore)
            {
                certificateValidationResults = ECertificateValidationResults.NotYetValid;
                statusCode = BadCertificateTimeInvalid;
            }
            else if (now > certificate.NotAfter)
            {
                certificateValidationResults = ECertificateValidationResults.Expired;
                statusCode = BadCertificateTimeInvalid;
            }
            else if (checkHostName && !IsThisHost(certificateHostName))
            {
                certificateValidationResults = ECertificateValidationResults.HostNameInvalid;
                statusCode = BadCertificateHostNameInvalid;
            }
            else if (checkApplicationUri && !IsApplicationUriOfHost(applicationUri, certificateHostName))
            {
                certificateValidationResults = ECertificateValidationResults.ApplicationUriInvalid;
                statusCode = BadCertificateUriInvalid;
            }
            else
            {
                certificateValidationResults = ECertificateValidationResults.Valid;
                statusCode = StatusCodes.Good;
                return EServerStatusCode.StsGood;
            }
            // Every failure branch ends here, differing only in its out values.
            return EServerStatusCode.StsBadCertificateInvalid;
        }

        private static string FirstLabel(string hostName)
        {
            // For example, "plant7.corp.local" becomes "plant7"; a name without dots comes back
            // whole.
            return hostName.Split('.')[0];
        }

        private static bool IsThisHost(string hostName)
        {
            // "localhost" is always accepted. Otherwise only the first labels are compared,
            // ignoring case, so "PLANT7.corp" matches a machine named "plant7".
            return !string.IsNullOrEmpty(hostName)
                && (string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(FirstLabel(hostName), FirstLabel(Dns.GetHostName()), StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsApplicationUriOfHost(string applicationUri, string hostName)
        {
            // The URI must be absolute and well formed and contain the host's first label,
            // ignoring case. For example, "urn:plant7:app" with host "plant7.corp" passes.
            return !string.IsNullOrEmpty(hostName)
                && Uri.IsWellFormedUriString(applicationUri, UriKind.Absolute)
                && applicationUri.IndexOf(FirstLabel(hostName), StringComparison.OrdinalIgnoreCase) >= 0;
        }
        #endregion
    }
}
