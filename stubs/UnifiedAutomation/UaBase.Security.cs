// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaBase): licences, endpoints, security profiles and X.509 certificates.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnifiedAutomation.UaServer;

namespace UnifiedAutomation.UaBase
{
    #region Licences
    public static class ApplicationLicenseManager
    {
        /// <summary>
        /// Looks for the licence resource in the assembly and reports what it found. It adds no
        /// licence of its own and sets no limit.
        /// </summary>
        public static void AddProcessLicenses(Assembly assembly, string licenseResourceName)
        {
            string found = (assembly == null || licenseResourceName == null) ? null :
                assembly.GetManifestResourceNames().FirstOrDefault(X => X == licenseResourceName || X.EndsWith("." + licenseResourceName, StringComparison.Ordinal));
            TraceBase<TraceServerModuleInfo>.Info(found == null ? "No process licence '{0}' found." : "Process licence '{0}' found.", licenseResourceName);
        }
    }
    #endregion

    #region Endpoints and profiles
    /// <summary>
    /// Message security modes (numbers of the OPC UA standard).
    /// </summary>
    public enum MessageSecurityMode
    {
        /// <summary>
        /// The standard also defines Invalid as 0, which this stub leaves out, so a default
        /// MessageSecurityMode has no named value here.
        /// </summary>
        None = 1,
        Sign = 2,
        SignAndEncrypt = 3
    }

    /// <summary>
    /// Only the URL, policy, mode and transport profile are kept; the standard EndpointDescription
    /// also carries the server description, server certificate, user identity tokens and security
    /// level, which this stub does not have.
    /// </summary>
    public class EndpointDescription
    {
        public EndpointDescription(string endpointUrl, string securityPolicyUri, MessageSecurityMode securityMode, string transportProfileUri)
        {
            EndpointUrl = endpointUrl;
            SecurityPolicyUri = securityPolicyUri;
            SecurityMode = securityMode;
            TransportProfileUri = transportProfileUri;
        }

        public string EndpointUrl { get; }
        public string SecurityPolicyUri { get; }
        public MessageSecurityMode SecurityMode { get; }
        public string TransportProfileUri { get; }
    }

    public static class SecurityProfiles
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";

        /// <summary>
        /// The policy name after the '#' of its URI.
        /// </summary>
        public static string GetDisplayName(string securityPolicyUri)
        {
            if (string.IsNullOrEmpty(securityPolicyUri))
                return string.Empty;
            int hash = securityPolicyUri.LastIndexOf('#');
            return (hash >= 0) ? securityPolicyUri.Substring(hash + 1) : securityPolicyUri;
        }
    }

    public static class TransportProfiles
    {
        public const string UaTcp = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";

        public static string GetDisplayName(string transportProfileUri)
        {
            if (string.IsNullOrEmpty(transportProfileUri))
                return string.Empty;
            if (transportProfileUri == UaTcp)
                return "UA TCP";
            int slash = transportProfileUri.LastIndexOf('/');
            return (slash >= 0) ? transportProfileUri.Substring(slash + 1) : transportProfileUri;
        }
    }
    #endregion

    #region Session diagnostics
    /// <summary>
    /// Only three fields of the standard SessionDiagnosticsDataType are kept, with internal
    /// setters; the standard structure also holds the session id, client description, endpoint URL
    /// and many request counters.
    /// </summary>
    public class SessionDiagnosticsDataType
    {
        public string SessionName { get; internal set; }
        public DateTime ClientConnectionTime { get; internal set; }
        public DateTime ClientLastContactTime { get; internal set; }
    }

    /// <summary>
    /// The standard SessionSecurityDiagnosticsDataType also has the session id, client user ids,
    /// authentication mechanism, encoding and client certificate, which this stub leaves out.
    /// </summary>
    public class SessionSecurityDiagnosticsDataType
    {
        public string TransportProtocol { get; internal set; }
        public string SecurityPolicyUri { get; internal set; }
        public MessageSecurityMode SecurityMode { get; internal set; }
    }
    #endregion

    #region Certificates
    public class CreateCertificateSettings
    {
        public string ApplicationUri { get; set; }
        public string CommonName { get; set; }
        public string SubjectName { get; set; }
        public string[] DomainNames { get; set; }
        public int HashSizeInBits { get; set; } = 256;
        public DateTime StartTime { get; set; } = DateTime.UtcNow;
        public int LifetimeInMonths { get; set; } = 60;
        public int KeySize { get; set; } = 2048;
        public string PrivateKeyFormat { get; set; } = "PFX";
    }

    public class CreateCertificateEventArgs : EventArgs
    {
        public CreateCertificateEventArgs(ApplicationInstance application, CertificateStoreSettings settings, bool silent)
        {
            Application = application;
            Settings = settings;
            Silent = silent;
        }

        public bool Silent { get; }
        public CertificateStoreSettings Settings { get; }
        public ApplicationInstance Application { get; }
        public CertificateInfo NewCertificate { get; set; }
        public bool UpdateConfiguration { get; set; }
    }

    public class UntrustedCertificateEventArgs : EventArgs
    {
        public UntrustedCertificateEventArgs(CertificateInfo certificate)
        {
            Certificate = certificate;
        }

        public CertificateInfo Certificate { get; }
        public bool Accept { get; set; }
    }

    public class CertificateStoreSettings
    {
        public CertificateStoreSettings(string storePath)
        {
            StorePath = storePath;
        }

        public string StorePath { get; }
    }

    /// <summary>
    /// An X.509 certificate with the fields the application reads.
    /// </summary>
    public class CertificateInfo
    {
        public CertificateInfo(X509Certificate2 certificate)
        {
            InternalCertificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        public X509Certificate2 InternalCertificate { get; }
        public string Thumbprint { get { return InternalCertificate.Thumbprint; } }
        public string SubjectName { get { return InternalCertificate.Subject; } }
        public string CommonName { get { return InternalCertificate.GetNameInfo(X509NameType.SimpleName, false); } }

        /// <summary>
        /// The URI in the subject alternative name extension, or null.
        /// </summary>
        public string ApplicationUri
        {
            get
            {
                X509Extension extension = InternalCertificate.Extensions["2.5.29.17"];
                if (extension == null)
                    return null;
                AsnReader sequence = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
                Asn1Tag uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
                while (sequence.HasData)
                {
                    if (sequence.PeekTag() == uriTag)
                        return sequence.ReadCharacterString(UniversalTagNumber.IA5String, uriTag);
                    sequence.ReadEncodedValue();
                }
                return null;
            }
        }
    }

    /// <summary>
    /// A folder of certificates, one file per certificate named by its thumbprint: .der, or .pfx
    /// when it holds the private key.
    /// </summary>
    public class CertificateStore
    {
        public CertificateStore(string storePath)
        {
            StorePath = storePath;
        }

        public string StorePath { get; }

        public void Add(CertificateInfo certificate, bool overwrite, bool includePrivateKey, string password)
        {
            Directory.CreateDirectory(StorePath);
            string path = Path.Combine(StorePath, certificate.Thumbprint.ToUpperInvariant() + (includePrivateKey ? ".pfx" : ".der"));
            if (File.Exists(path) && !overwrite)
                return;
            byte[] data = includePrivateKey ? certificate.InternalCertificate.Export(X509ContentType.Pfx, password) : certificate.InternalCertificate.RawData;
            File.WriteAllBytes(path, data);
        }

        public void Remove(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint))
                return;
            foreach (string extension in new[] { ".der", ".pfx" })
            {
                string path = Path.Combine(StorePath, thumbprint.ToUpperInvariant() + extension);
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// The certificate with this thumbprint (with its private key if the store has it), or null.
        /// </summary>
        public CertificateInfo Find(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint))
                return null;
            string pfx = Path.Combine(StorePath, thumbprint.ToUpperInvariant() + ".pfx");
            if (File.Exists(pfx))
                return new CertificateInfo(X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable));
            string der = Path.Combine(StorePath, thumbprint.ToUpperInvariant() + ".der");
            if (File.Exists(der))
                return new CertificateInfo(X509CertificateLoader.LoadCertificateFromFile(der));
            return null;
        }

        public bool Contains(string thumbprint)
        {
            return Find(thumbprint) != null;
        }
    }

    public class SecurityProvider
    {
        public CertificateFactory CreateCertificateFactory()
        {
            return new CertificateFactory();
        }
    }

    /// <summary>
    /// Makes self-signed application instance certificates (RSA, SHA-2).
    /// </summary>
    public class CertificateFactory : IDisposable
    {
        /// <summary>
        /// Creates the certificate, stores it with its private key in the folder storePath and
        /// returns it.
        /// </summary>
        public CertificateInfo CreateCertificate(string storePath, CreateCertificateSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            if (settings.PrivateKeyFormat != null && !string.Equals(settings.PrivateKeyFormat, "PFX", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"Private key format '{settings.PrivateKeyFormat}' is not supported.");

            HashAlgorithmName hash;
            switch (settings.HashSizeInBits)
            {
                case 256: hash = HashAlgorithmName.SHA256; break;
                case 384: hash = HashAlgorithmName.SHA384; break;
                case 512: hash = HashAlgorithmName.SHA512; break;
                default: throw new ArgumentException($"Hash size {settings.HashSizeInBits} is not supported.");
            }

            using (RSA rsa = RSA.Create(settings.KeySize))
            {
                CertificateRequest request = new CertificateRequest(BuildSubject(settings), rsa, hash, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

                SubjectAlternativeNameBuilder alternativeNames = new SubjectAlternativeNameBuilder();
                if (!string.IsNullOrEmpty(settings.ApplicationUri))
                    alternativeNames.AddUri(new Uri(settings.ApplicationUri));
                foreach (string domainName in settings.DomainNames ?? new string[0])
                    alternativeNames.AddDnsName(domainName);
                request.CertificateExtensions.Add(alternativeNames.Build());

                DateTimeOffset notBefore = new DateTimeOffset(DateTime.SpecifyKind(settings.StartTime, DateTimeKind.Utc));
                using (X509Certificate2 created = request.CreateSelfSigned(notBefore, notBefore.AddMonths(settings.LifetimeInMonths)))
                {
                    CertificateInfo certificate = new CertificateInfo(
                        X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable));
                    new CertificateStore(storePath).Add(certificate, true, true, null);
                    return certificate;
                }
            }
        }

        /// <summary>
        /// Subject from "CN=Name/O=Org/DC=host" (or "CN=..." of the common name when none is given).
        /// </summary>
        private static X500DistinguishedName BuildSubject(CreateCertificateSettings settings)
        {
            string subject = settings.SubjectName;
            if (string.IsNullOrEmpty(subject))
                subject = "CN=" + settings.CommonName;

            List<string> parts = new List<string>();
            foreach (string piece in subject.Split('/'))
            {
                int equals = piece.IndexOf('=');
                bool startsPart = equals > 0 && piece.Substring(0, equals).All(char.IsLetter);
                if (startsPart || parts.Count == 0)
                    parts.Add(piece);
                else
                    parts[parts.Count - 1] += "/" + piece;
            }

            X500DistinguishedNameBuilder builder = new X500DistinguishedNameBuilder();
            foreach (string part in parts)
            {
                int equals = part.IndexOf('=');
                if (equals <= 0)
                    throw new ArgumentException($"Invalid subject name '{subject}'.");
                string value = part.Substring(equals + 1);
                switch (part.Substring(0, equals).Trim().ToUpperInvariant())
                {
                    case "CN": builder.AddCommonName(value); break;
                    case "O": builder.AddOrganizationName(value); break;
                    case "OU": builder.AddOrganizationalUnitName(value); break;
                    case "DC": builder.AddDomainComponent(value); break;
                    case "L": builder.AddLocalityName(value); break;
                    case "S":
                    case "ST": builder.AddStateOrProvinceName(value); break;
                    case "C": builder.AddCountryOrRegion(value); break;
                    default: throw new ArgumentException($"Unknown subject field in '{subject}'.");
                }
            }
            return builder.Build();
        }

        public void Dispose()
        {
        }
    }
    #endregion
}
