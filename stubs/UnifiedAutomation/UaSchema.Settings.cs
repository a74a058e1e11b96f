// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaSchema): the application settings and their XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnifiedAutomation.UaSchema
{
    /// <summary>
    /// Loads an XML settings file into an ApplicationSettings object and writes it back. Load
    /// records the file's full path, which Save needs and which ResolvePath uses as the base folder
    /// for store paths. Elements that are missing load as null. Save writes null strings as empty
    /// elements, so after saving and reloading those values come back as empty strings rather than
    /// null.
    /// </summary>
    public class SecurityProfile
    {
        public string ProfileUri { get; set; }
        public bool Enabled { get; set; }
    }

    public class ApplicationCertificateSettings
    {
        /// <summary>
        /// Folder of the application's own certificate (relative paths are relative to the settings file).
        /// </summary>
        public string StorePath { get; set; }
        public string SubjectName { get; set; }
        public string Thumbprint { get; set; }
    }

    /// <summary>
    /// The server's settings file:
    /// <code>
    /// &lt;ServerConfiguration&gt;
    ///   &lt;ApplicationName&gt;..&lt;/ApplicationName&gt;
    ///   &lt;ApplicationUri&gt;..&lt;/ApplicationUri&gt;
    ///   &lt;BaseAddresses&gt;&lt;Url&gt;opc.tcp://localhost:48030&lt;/Url&gt;&lt;/BaseAddresses&gt;
    ///   &lt;SecurityProfiles&gt;&lt;SecurityProfile ProfileUri=".." Enabled="true" /&gt;&lt;/SecurityProfiles&gt;
    ///   &lt;ApplicationCertificate&gt;&lt;StorePath&gt;pki/own&lt;/StorePath&gt;&lt;SubjectName /&gt;&lt;Thumbprint /&gt;&lt;/ApplicationCertificate&gt;
    ///   &lt;TrustedStore&gt;pki/trusted&lt;/TrustedStore&gt;
    ///   &lt;RejectedStore&gt;pki/rejected&lt;/RejectedStore&gt;
    /// &lt;/ServerConfiguration&gt;
    /// </code>
    /// </summary>
    public class ApplicationSettings
    {
        public string FilePath { get; private set; }
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public List<string> BaseAddresses { get; } = new List<string>();
        public List<SecurityProfile> SecurityProfiles { get; } = new List<SecurityProfile>();
        public ApplicationCertificateSettings ApplicationCertificate { get; } = new ApplicationCertificateSettings();
        public string TrustedStorePath { get; set; }
        public string RejectedStorePath { get; set; }

        public static ApplicationSettings Load(string filePath)
        {
            XElement root = XDocument.Load(filePath).Root;
            ApplicationSettings settings = new ApplicationSettings();
            settings.FilePath = Path.GetFullPath(filePath);
            settings.ApplicationName = (string)root.Element("ApplicationName");
            settings.ApplicationUri = (string)root.Element("ApplicationUri");
            settings.BaseAddresses.AddRange(root.Elements("BaseAddresses").Elements("Url").Select(X => X.Value.Trim()));
            foreach (XElement profile in root.Elements("SecurityProfiles").Elements("SecurityProfile"))
            {
                settings.SecurityProfiles.Add(new SecurityProfile
                {
                    ProfileUri = (string)profile.Attribute("ProfileUri"),
                    Enabled = ((bool?)profile.Attribute("Enabled")) ?? false
                });
            }
            XElement certificate = root.Element("ApplicationCertificate");
            settings.ApplicationCertificate.StorePath = (string)certificate?.Element("StorePath");
            settings.ApplicationCertificate.SubjectName = (string)certificate?.Element("SubjectName");
            settings.ApplicationCertificate.Thumbprint = (string)certificate?.Element("Thumbprint");
            settings.TrustedStorePath = (string)root.Element("TrustedStore");
            settings.RejectedStorePath = (string)root.Element("RejectedStore");
            return settings;
        }

        /// <summary>
        /// Writes the settings back to the file they were loaded from.
        /// </summary>
        public void Save()
        {
            if (FilePath == null)
                throw new InvalidOperationException("The settings were not loaded from a file.");
            XElement root = new XElement("ServerConfiguration",
                new XElement("ApplicationName", ApplicationName),
                new XElement("ApplicationUri", ApplicationUri),
                new XElement("BaseAddresses", BaseAddresses.Select(X => new XElement("Url", X))),
                new XElement("SecurityProfiles", SecurityProfiles.Select(X => new XElement("SecurityProfile",
                    new XAttribute("ProfileUri", X.ProfileUri ?? string.Empty),
                    new XAttribute("Enabled", X.Enabled ? "true" : "false")))),
                new XElement("ApplicationCertificate",
                    new XElement("StorePath", ApplicationCertificate.StorePath ?? string.Empty),
                    new XElement("SubjectName", ApplicationCertificate.SubjectName ?? string.Empty),
                    new XElement("Thumbprint", ApplicationCertificate.Thumbprint ?? string.Empty)),
                new XElement("TrustedStore", TrustedStorePath ?? string.Empty),
                new XElement("RejectedStore", RejectedStorePath ?? string.Empty));
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(FilePath);
        }

        /// <summary>
        /// A store path from the settings as a full path (relative to the settings file's folder).
        /// </summary>
        public string ResolvePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FilePath) ?? string.Empty, path));
        }
    }
}
