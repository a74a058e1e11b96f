/*
 * Runs server tests against a private copy of the UA settings file in a new temporary directory,
 * with console output captured in a synchronized writer so lines printed from other threads can be
 * searched. The constructor redirects ApplicationInstance.ConfigurationFilePath and Console.Out,
 * and Dispose restores both and deletes the directory, so each test starts with empty certificate
 * stores. The tests cover the application certificate being created once and reused, which client
 * certificates become trusted, the endpoint list, a start with no usable security profile, session
 * messages, and the log viewer's events and buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ServerService;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaSchema;
using UnifiedAutomation.UaServer;
using Xunit;

/// <summary>
/// Certificates, endpoints, sessions and the log viewer. Each test runs on its own copy of the UA
/// settings (empty certificate stores) and reads the foreground's console lines.
/// </summary>
public class ServerSessionTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the directory exists when File.Copy
    /// runs. xUnit creates a new instance per test, so each test gets its own directory.
    /// </summary>
    private readonly string m_configFile = Path.Combine(Directory.CreateTempSubdirectory("LANTAVIA").FullName, "ServerConfig.xml");
    private readonly StringWriter m_console = new StringWriter();
    /// <summary>
    /// The real console writer is kept here so Dispose can put it back.
    /// </summary>
    private readonly TextWriter m_consoleOut = Console.Out;
    private readonly TextWriter m_syncConsole;

    public ServerSessionTests()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ServerConfig.xml"), m_configFile);
        ApplicationInstance.ConfigurationFilePath = m_configFile;
        // WaitForLine and the failed-start test lock this wrapper before reading m_console, which
        // serializes their reads with writes made through it.
        m_syncConsole = TextWriter.Synchronized(m_console);
        Console.SetOut(m_syncConsole);
    }

    public void Dispose()
    {
        Console.SetOut(m_consoleOut);
        // Points later tests back at the settings file beside the test binaries. The recursive
        // delete also removes the pki folders created under the temporary directory.
        ApplicationInstance.ConfigurationFilePath = Path.Combine(AppContext.BaseDirectory, "ServerConfig.xml");
        Directory.Delete(Path.GetDirectoryName(m_configFile), true);
    }

    /// <summary>
    /// Waits until the console holds a line containing text.
    /// </summary>
    private void WaitForLine(string text)
    {
        string console = null;
        // The result of WaitFor is ignored; on a timeout, the Assert.Contains below fails and
        // shows the captured console.
        TestServer.WaitFor(() => { lock (m_syncConsole) console = m_console.ToString(); return console.Contains(text); });
        Assert.Contains(text, console);
    }

    /// <summary>
    /// Builds a self-signed ECDSA certificate whose URI ends with the part of commonName before
    /// '@'. For example, "OtherTool@toolhost" gives a URI ending in ":OtherTool".
    /// </summary>
    private static X509Certificate2 ClientCertificate(string commonName, string uriHost, int validDays)
    {
        using (var key = ECDsa.Create())
        {
            var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256);
            var alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddUri(new Uri("urn:" + uriHost + ":GALVAVAN:" + commonName.Split('@')[0]));
            request.CertificateExtensions.Add(alternativeNames.Build());
            // Validity starts ten days back, so a validDays of -1 yields a certificate that has
            // already expired.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(validDays));
        }
    }

    [Fact]
    public void FirstStart_CreatesApplicationCertificate_NextStartReusesIt()
    {
        string thumbprint;
        using (new TestServer())
        {
            var certificate = ApplicationInstance.Default.ApplicationCertificate;
            thumbprint = certificate.Thumbprint;
            Assert.Contains("CN=SOLNENIA OPC UA Server", certificate.SubjectName);
            Assert.Contains("O=GALVAVAN", certificate.SubjectName);
            Assert.Contains("DC=" + Dns.GetHostName(), certificate.SubjectName);
            // The thumbprint must also be stored in the copied settings file.
            Assert.Equal(thumbprint, ApplicationSettings.Load(m_configFile).ApplicationCertificate.Thumbprint);
        }
        using (new TestServer())
        {
            Assert.Equal(thumbprint, ApplicationInstance.Default.ApplicationCertificate.Thumbprint);
        }
        // A single file in pki/own after two starts shows that the second start reused the
        // certificate rather than creating another one.
        Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(m_configFile), "pki", "own")));
    }

    [Fact]
    public void UntrustedClientCertificate_OnlyValidPowerToolIsMovedToTrusted()
    {
        using (new TestServer())
        {
            var application = ApplicationInstance.Default;
            var powerTool = ClientCertificate("SOLNENIAPowerTool@toolhost", "toolhost", 365);
            // Each rejected certificate differs from powerTool in exactly one way: expiry, the
            // host in its URI, or the tool name.
            var expired = ClientCertificate("SOLNENIAPowerTool@toolhost", "toolhost", -1);
            var uriOfOtherHost = ClientCertificate("SOLNENIAPowerTool@toolhost", "otherhost", 365);
            var otherTool = ClientCertificate("OtherTool@toolhost", "toolhost", 365);

            Assert.True(application.PresentClientCertificate(powerTool));
            Assert.True(application.TrustedStore.Contains(powerTool.Thumbprint));
            Assert.False(application.RejectedStore.Contains(powerTool.Thumbprint));
            foreach (var rejected in new[] { expired, uriOfOtherHost, otherTool })
            {
                Assert.False(application.PresentClientCertificate(rejected));
                Assert.False(application.TrustedStore.Contains(rejected.Thumbprint));
            }
        }
    }

    [Fact]
    public void EndpointList_ReachesTheForeground()
    {
        using (new TestServer())
        {
            WaitForLine("Endpoint: opc.tcp://localhost:48030 None None UA TCP (Good");
            WaitForLine("Endpoint: opc.tcp://localhost:48030 Basic256Sha256 SignAndEncrypt UA TCP (Good");
        }
    }

    [Fact]
    public void StartWithoutUsableSecurityProfile_IsReportedAsFailedWithoutEndpoints()
    {
        // Every Enabled="true" attribute becomes false, and lines mentioning Basic256Sha256 are
        // dropped, so no security profile is left to open an endpoint with.
        var settings = File.ReadAllText(m_configFile).Replace("Enabled=\"true\"", "Enabled=\"false\"");
        File.WriteAllText(m_configFile, string.Join("\n", settings.Split('\n').Where(X => !X.Contains("Basic256Sha256"))));
        // The service is used directly instead of TestServer because the start is expected to
        // fail; Stop in finally still shuts it down.
        var service = new CHFBOPCUAServerService();
        service.Start();
        try
        {
            WaitForLine("error: SOLNENIA UA Server: StartUAStuff: Exception!");
            lock (m_syncConsole) Assert.DoesNotContain("Endpoint:", m_console.ToString());
        }
        finally
        {
            service.Stop();
        }
    }

    [Fact]
    public void ClientSession_CreateActivateContactClose_ReachTheForeground()
    {
        using (var server = new TestServer())
        {
            var session = server.Server.CreateSession("Client1");
            WaitForLine("Session created: Client1 ");
            server.Server.ActivateSession(session, null);
            WaitForLine("Session activated: Client1 identity <unknown>");
            // Reactivating the same session with a user identity must change the reported identity
            // from <unknown> to that user.
            server.Server.ActivateSession(session, new UserIdentity("john"));
            WaitForLine("Session activated: Client1 identity john");
            WaitForLine("Session Client1: last contact ");
            server.Server.CloseSession(session);
            WaitForLine("Session closed: Client1");
        }
    }

    [Fact]
    public void LogViewer_MessageBecomesEvent_BufferKeepsNewest100()
    {
        using (var server = new TestServer())
        {
            var events = new List<GenericEvent>();
            server.Server.SubscribeEvents(server.Server.CreateSession("Client1"), null, ev => { lock (events) events.Add(ev); });
            ushort ns = server.Server.TypeNamespaceIndex;
            string id = Guid.NewGuid().ToString("N");
            // Indices 0 to 100 give 101 messages, one more than the buffer holds, so message "0"
            // must be evicted while its event was still delivered. The GUID prefix keeps these
            // messages apart from other log lines.
            for (int i = 0; i <= 100; i++)
            {
                server.Service.Write2LogViewer(ELOG_ENTRY_TYPES.warning, id + i);
            }

            GenericEvent first;
            // QualifiedName without a namespace means namespace 0. EventType and Severity are
            // therefore standard fields, while Message, Time and MessageType sit in the server's
            // type namespace.
            lock (events) first = events.Single(X => (X.Get(X.ToPath(new QualifiedName("Message", ns))) as string) == id + "0");
            Assert.Equal(new NodeId(1003, ns), first.Get(first.ToPath(new QualifiedName("EventType"))));
            Assert.IsType<DateTime>(first.Get(first.ToPath(new QualifiedName("Time", ns))));
            Assert.Equal((ushort)ELOG_ENTRY_TYPES.warning, first.Get(first.ToPath(new QualifiedName("MessageType", ns))));
            // A warning entry must map to medium severity.
            Assert.Equal((ushort)EventSeverity.Medium, first.Get(first.ToPath(new QualifiedName("Severity"))));

            var buffer = server.Threads.GetAllLogViewerMessages();
            Assert.Equal(100, buffer.Count);
            // Among the buffered test messages the newest must be "100", and "0" must be absent.
            Assert.Equal(id + "100", buffer.Last(X => X.Message.StartsWith(id)).Message);
            Assert.DoesNotContain(buffer, X => X.Message == id + "0");
        }
    }
}
