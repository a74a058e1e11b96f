// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaServer): the application instance (settings, certificates, endpoints, start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaSchema;

namespace UnifiedAutomation.UaServer
{
    /// <summary>
    /// The server application: its settings file, certificate stores and endpoints; starts a
    /// ServerManager. The instance created last is ApplicationInstance.Default.
    /// </summary>
    public class ApplicationInstance
    {
        #region Construction
        /// <summary>
        /// This constructor registers the new instance as Default. LoadConfiguration reads the
        /// settings file and opens the own, trusted and rejected stores. Start loads the
        /// configuration first if that has not happened, and requires at least one enabled profile.
        /// It then looks up the certificate by thumbprint, asking the MissingApplicationCertificate
        /// handler for one if it is missing. For each base address it adds one endpoint per None
        /// profile and a Sign and a SignAndEncrypt endpoint per other profile. For example, two
        /// URLs with one secure profile give four endpoints. It then passes itself to the server
        /// and runs the callback. PresentClientCertificate accepts certificates that are in the
        /// trusted store. Any other certificate goes to the rejected store, and the
        /// UntrustedCertificate handler decides whether to accept it.
        /// </summary>
        public ApplicationInstance()
        {
            SecurityProvider = new SecurityProvider();
            Default = this;
        }

        public static ApplicationInstance Default { get; private set; }

        /// <summary>
        /// The settings file that LoadConfiguration reads.
        /// </summary>
        public static string ConfigurationFilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "ServerConfig.xml");
        #endregion

        #region Properties and events
        public bool NoAutoStartService { get; set; }

        /// <summary>
        /// When set, Start raises MissingApplicationCertificate for a missing application certificate.
        /// </summary>
        public bool AutoCreateCertificate { get; set; }

        public event EventHandler<CreateCertificateEventArgs> MissingApplicationCertificate;
        public event EventHandler ConfigurationChanged;
        public event EventHandler<UntrustedCertificateEventArgs> UntrustedCertificate;

        public ApplicationSettings ApplicationSettings { get; private set; }
        public CertificateInfo ApplicationCertificate { get; private set; }
        public CertificateStore OwnStore { get; private set; }
        public CertificateStore TrustedStore { get; private set; }
        public CertificateStore RejectedStore { get; private set; }
        public SecurityProvider SecurityProvider { get; }
        public List<EndpointDescription> Endpoints { get; } = new List<EndpointDescription>();
        public ServerManager Server { get; private set; }

        public string ApplicationName
        {
            get { return ApplicationSettings?.ApplicationName; }
        }

        public string ApplicationUri
        {
            get { return ApplicationSettings?.ApplicationUri; }
            set { ApplicationSettings.ApplicationUri = value; }
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Reads the settings file (ConfigurationFilePath) and opens the certificate stores it names.
        /// </summary>
        public void LoadConfiguration(bool mustExist, bool validate)
        {
            string path = ConfigurationFilePath;
            if (!File.Exists(path))
            {
                if (mustExist)
                    throw new FileNotFoundException("The application settings file is missing.", path);
                return;
            }
            ApplicationSettings settings = ApplicationSettings.Load(path);
            if (validate)
            {
                if (string.IsNullOrEmpty(settings.ApplicationUri) || string.IsNullOrEmpty(settings.ApplicationName))
                    throw new StatusException(StatusCodes.BadConfigurationError, "ApplicationName and ApplicationUri are required.");
                if (settings.BaseAddresses.Count == 0)
                    throw new StatusException(StatusCodes.BadConfigurationError, "No endpoint URL configured.");
            }
            ApplicationSettings = settings;
            OwnStore = new CertificateStore(settings.ResolvePath(settings.ApplicationCertificate.StorePath ?? "pki/own"));
            TrustedStore = new CertificateStore(settings.ResolvePath(settings.TrustedStorePath ?? "pki/trusted"));
            RejectedStore = new CertificateStore(settings.ResolvePath(settings.RejectedStorePath ?? "pki/rejected"));
        }
        #endregion

        #region Start
        /// <summary>
        /// Checks the settings (BadConfigurationError when no security profile is enabled), finds the
        /// application certificate (raising MissingApplicationCertificate, then ConfigurationChanged
        /// when the handler updated the settings), computes the endpoints and starts the server.
        /// </summary>
        public void Start(ServerManager server, WaitCallback callback, object userData, bool wait)
        {
            if (server == null)
                throw new ArgumentNullException(nameof(server));
            if (ApplicationSettings == null)
                LoadConfiguration(true, true);
            if (!ApplicationSettings.SecurityProfiles.Any(X => X.Enabled))
                throw new StatusException(StatusCodes.BadConfigurationError, "No security profile is enabled.");

            ApplicationCertificate = OwnStore.Find(ApplicationSettings.ApplicationCertificate.Thumbprint);
            if (ApplicationCertificate == null && AutoCreateCertificate && MissingApplicationCertificate != null)
            {
                CreateCertificateEventArgs e = new CreateCertificateEventArgs(this, new CertificateStoreSettings(OwnStore.StorePath), false);
                MissingApplicationCertificate(this, e);
                ApplicationCertificate = e.NewCertificate;
                if (e.NewCertificate != null && e.UpdateConfiguration)
                    ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }

            Endpoints.Clear();
            foreach (string url in ApplicationSettings.BaseAddresses)
            {
                foreach (SecurityProfile profile in ApplicationSettings.SecurityProfiles.Where(X => X.Enabled))
                {
                    if (profile.ProfileUri == SecurityProfiles.None)
                    {
                        Endpoints.Add(new EndpointDescription(url, profile.ProfileUri, MessageSecurityMode.None, TransportProfiles.UaTcp));
                    }
                    else
                    {
                        Endpoints.Add(new EndpointDescription(url, profile.ProfileUri, MessageSecurityMode.Sign, TransportProfiles.UaTcp));
                        Endpoints.Add(new EndpointDescription(url, profile.ProfileUri, MessageSecurityMode.SignAndEncrypt, TransportProfiles.UaTcp));
                    }
                }
            }

            Server = server;
            server.Start(this);
            callback?.Invoke(userData);
        }

        /// <summary>
        /// Good for an endpoint of the running server whose URL is opc.tcp on this machine and whose
        /// security has the certificate it needs.
        /// </summary>
        public StatusCode GetEndpointStatus(EndpointDescription endpoint)
        {
            if (Server == null || !Server.IsRunning || !Endpoints.Contains(endpoint))
                return StatusCodes.BadServerHalted;
            Uri url;
            if (!Uri.TryCreate(endpoint.EndpointUrl, UriKind.Absolute, out url) || url.Scheme != "opc.tcp" || url.Port <= 0 || !IsThisMachine(url.Host))
                return StatusCodes.BadTcpEndpointUrlInvalid;
            if (endpoint.SecurityMode != MessageSecurityMode.None && ApplicationCertificate == null)
                return StatusCodes.BadCertificateInvalid;
            return StatusCodes.Good;
        }

        private static bool IsThisMachine(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                return true;
            IPAddress address;
            if (!IPAddress.TryParse(host.Trim('[', ']'), out address))
                return false;
            return IPAddress.IsLoopback(address) || NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(X => X.GetIPProperties().UnicastAddresses)
                .Any(X => X.Address.Equals(address));
        }
        #endregion

        #region Host side: client certificates
        /// <summary>
        /// A client presents its certificate: trusted when in the trusted store; otherwise it goes
        /// to the rejected store and UntrustedCertificate decides (Accept).
        /// </summary>
        public bool PresentClientCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            if (TrustedStore.Contains(certificate.Thumbprint))
                return true;
            CertificateInfo info = new CertificateInfo(certificate);
            RejectedStore.Add(info, true, false, null);
            UntrustedCertificateEventArgs e = new UntrustedCertificateEventArgs(info);
            UntrustedCertificate?.Invoke(this, e);
            return e.Accept;
        }
        #endregion
    }
}
