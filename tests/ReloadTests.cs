/*
 * Drives the server thread with reload requests (full reload, configuration load, channel reload,
 * symbols-folder and single-symbol reload) and with configuration edits that the driver reports as
 * a change event. Each test then checks which address-space nodes exist and what values they
 * carry. Every test owns one TestServer. A request either goes through server.Request, which
 * returns its response, or is put straight onto serverThreadMessageQueue and waited on with
 * WaitForIdle or WaitFor. EditConfigOnLogLine uses the log event to land a configuration edit
 * inside a request's handling, and Read opens a new session for each value it reads.
 */
using System;
using System.Threading;
using LANTAVIA.Logger;
using Xunit;
using static LANTAVIA.Background.CBackgroundThreads;
using static LANTAVIA.Background.CBackgroundThreads.CThreadMessage;

/// <summary>
/// The foreground's reload requests and the driver's change event, each on a device that changed.
/// </summary>
public class ReloadTests
{
    /// <summary>
    /// These are dotted paths handed to server.Id. DP_DB1 and FMS_DB1 name the same data block
    /// under the channel's old and new headings, because two tests rename "[Channel DP_Channel]" to
    /// "[Channel FMS_Channel]".
    /// </summary>
    private const string DB1 = "SOLNENIA-Server.Channels.PN_Channel.Devices.PN_Device.DataBlocks.PN_DB1";
    private const string DP_DB1 = "SOLNENIA-Server.Channels.DP_Channel.Devices.DP_Device.DataBlocks.DP_DB1";
    private const string FMS_DB1 = "SOLNENIA-Server.Channels.FMS_Channel.Devices.DP_Device.DataBlocks.DP_DB1";

    /// <summary>
    /// The device changes while the server thread logs the line, so between a request's arrival
    /// and its work (or the next queued request) comes no poll of the driver and no change event.
    /// </summary>
    private static void EditConfigOnLogLine(TestServer server, string line, string oldText, string newText, CThreadMessage next = null)
    {
        // The handler stays attached for the rest of the test and runs for every later log message
        // that contains line, not only the first one.
        server.Service.NewLogViewerMessageEvent += (sender, e) =>
        {
            if (!e.Message.Contains(line)) return;
            server.EditConfig(oldText, newText);
            // The follow-up is queued from inside the log callback, while the current request is
            // still being handled. It therefore runs next against the edited configuration, before
            // anything else can react to the edit.
            if (next != null) server.Threads.serverThreadMessageQueue.Add(next);
        };
    }

    private static object Read(TestServer server, string identifier)
    {
        // Each call creates and activates its own session, so a test can read a value without
        // setting one up first.
        var session = server.Server.CreateSession("ReloadTests");
        server.Server.ActivateSession(session, null);
        return server.Server.Read(session, server.Id(identifier)).WrappedValue.Value;
    }

    [Fact]
    public void Reload_RebuildsTheAddressSpaceFromTheDevice()
    {
        using (var server = new TestServer())
        {
            // The Start symbol is rewritten into Stop and Started while the reload message is
            // being logged. The reload itself must therefore pick up the new symbols.
            EditConfigOnLogLine(server, "Reload command received", "[Symbol Start]", "[Symbol Stop]\nFullAddress=Inp:1:0.1:sysByteBin1\n[Symbol Started]");

            var response = server.Request(new CServerThreadMessage(EMessageType.Request, EMessageID.serverReload));

            Assert.Equal(EBackgroundErrorCodes.ERR_OK, response.BG_ErrorCode);
            // WaitFor covers work that finishes after the response: PN_DB1's symbol count must be
            // logged and the DP data block's nodes must reappear.
            Assert.True(TestServer.WaitFor(() => server.Logged("'PN_DB1': 6 symbols added!") && server.HasNode(DP_DB1 + ".Symbols.Level.Value")));
            Assert.True(server.HasNode(DB1 + ".Symbols.Started.Value"));
            Assert.False(server.HasNode(DB1 + ".Symbols.Start"));
        }
    }

    [Fact]
    public void ConfigLoad_OnlyWhenStopped_RebuildsTheChannels()
    {
        using (var server = new TestServer())
        {
            // The rename is made while the server runs, so this first configLoad must be refused
            // with an error and leave DP_Channel in place.
            server.EditConfig("[Channel DP_Channel]", "[Channel FMS_Channel]");
            server.Threads.serverThreadMessageQueue.Add(new CServerThreadMessage(EMessageType.Request, EMessageID.configLoad) { configFile = server.ConfigFile });
            server.WaitForIdle();
            Assert.True(server.Logged("error: SOLNENIA UA Server Thread: Configuration load request not allowed while server is running"));
            Assert.True(server.HasNode("SOLNENIA-Server.Channels.DP_Channel"));

            // Stop and configLoad are queued back to back. The load therefore runs after the stop,
            // is accepted, and rebuilds the channels from the renamed configuration.
            server.Threads.serverThreadMessageQueue.Add(new CServerThreadMessage(EMessageType.Request, EMessageID.serverStop));
            server.Threads.serverThreadMessageQueue.Add(new CServerThreadMessage(EMessageType.Request, EMessageID.configLoad) { configFile = server.ConfigFile });
            server.WaitForIdle();

            Assert.False(server.HasNode("SOLNENIA-Server.Channels.DP_Channel"));
            Assert.True(TestServer.WaitFor(() => server.HasNode(FMS_DB1 + ".Symbols.Level.Value") && server.HasNode(DB1 + ".Symbols.Speed.Value")));
        }
    }

    [Fact]
    public void ReloadChannels_RebuildsTheChannels_DriverPropertiesKeepUpdating()
    {
        using (var server = new TestServer())
        {
            var session = server.Server.CreateSession("ReloadTests");
            server.Server.ActivateSession(session, null);
            int updates = 0;
            // Counts data changes on a driver property node, to show it keeps updating after the
            // channels are rebuilt.
            server.Server.CreateMonitoredItem(session, server.Id("SOLNENIA-Server.LicenseInformation.LicenseDemoMode"), (s, item, value, doNotBlock) => Interlocked.Increment(ref updates));
            server.EditConfig("[Channel DP_Channel]", "[Channel FMS_Channel]");

            server.Request(new CServerThreadMessageChannelReload(EMessageType.Request, EMessageID.reloadChannels));

            Assert.False(server.HasNode("SOLNENIA-Server.Channels.DP_Channel"));
            Assert.True(server.HasNode("SOLNENIA-Server.Channels.FMS_Channel.Devices.DP_Device"));
            Assert.True(TestServer.WaitFor(() => server.HasNode(FMS_DB1 + ".Symbols.Level.Value") && server.HasNode(DB1 + ".Symbols.Speed.Value")));
            int updatesBefore = updates;
            // The count is taken after the rebuild, so requiring more than two further updates
            // shows that updates keep arriving afterwards.
            Assert.True(TestServer.WaitFor(() => updates > updatesBefore + 2));
        }
    }

    [Fact]
    public void SymbolReloads_AddRefreshAndDeleteSymbolNodes()
    {
        using (var server = new TestServer())
        {
            // the driver's change event
            server.EditConfig("[Symbol Start]", "[Symbol Started]");
            // No request is sent here: the edit alone has to swap Start for Started, so the test
            // polls until the change event has been handled.
            Assert.True(TestServer.WaitFor(() => server.HasNode(DB1 + ".Symbols.Started.Value") && !server.HasNode(DB1 + ".Symbols.Start")));

            // symbols NODEID: the refreshed symbol keeps its live value
            server.EditConfig("EGUMax=100", "EGUMax=200");
            // The folder reload must re-read DB1's symbols, so EGU_Max reads 200 as soon as the
            // response arrives.
            server.Request(new CServerThreadMessageSymbolReload(EMessageType.Request, EMessageID.reloadSymbolsFolder) { ParentNodeId = server.Id(DB1) });
            Assert.Equal(200.0, Read(server, DB1 + ".Symbols.Speed.SignalConditioning.EGU_Max"));
            var session = server.Server.CreateSession("ReloadTests");
            server.Server.ActivateSession(session, null);
            object speed = null;
            server.Server.CreateMonitoredItem(session, server.Id(DB1 + ".Symbols.Speed.Value"), (s, item, value, doNotBlock) => speed = value.WrappedValue.Value);
            // The subscription is made after the folder reload and must still see 1234, which
            // means the refreshed Speed node kept its live value.
            Assert.True(TestServer.WaitFor(() => Equals(speed, 1234u)));

            // symbol PARENTID SYMBOLID
            var symbolReload = new CServerThreadMessageSymbolReload(EMessageType.Request, EMessageID.reloadSingleSymbol) { ParentNodeId = server.Id(DB1), SymbolNodeId = server.Id(DB1 + ".Symbols.Speed") };
            // The message object is built before the edit and is queued again later by the log
            // handler.
            server.EditConfig("EGUMax=200", "EGUMax=300");
            server.Request(symbolReload);
            Assert.Equal(300.0, Read(server, DB1 + ".Symbols.Speed.SignalConditioning.EGU_Max"));

            // the driver loses Speed while a stop request is logged; the symbol reload comes next
            symbolReload.ResponseQueue = new CThreadMessageQueue();
            // A new response queue is set because this reload is queued by the log handler rather
            // than through Request. The test reads the answer from this queue.
            EditConfigOnLogLine(server, "Stop command received", "[Symbol Speed]", "[Symbol Speed2]", symbolReload);
            server.Threads.serverThreadMessageQueue.Add(new CServerThreadMessage(EMessageType.Request, EMessageID.serverStop));
            // A response in that queue shows the reload ran after the stop. Speed had been renamed
            // in the configuration by then, so its node must be gone and no exception may be
            // logged.
            Assert.True(TestServer.WaitFor(() => symbolReload.ResponseQueue.Count > 0));
            Assert.False(server.HasNode(DB1 + ".Symbols.Speed"));
            Assert.False(server.Logged("Exception"));
        }
    }

    [Fact]
    public void SymbolReload_MovedAddress_KeptSubscriptionGetsTheNewValue()
    {
        using (var server = new TestServer())
        {
            var session = server.Server.CreateSession("ReloadTests");
            server.Server.ActivateSession(session, null);
            object speed = null;
            server.Server.CreateMonitoredItem(session, server.Id(DB1 + ".Symbols.Speed.Value"), (s, item, value, doNotBlock) => speed = value.WrappedValue.Value);
            Assert.True(TestServer.WaitFor(() => Equals(speed, 1234u)));

            // Speed's address and value both change in the configuration, and only that symbol is
            // reloaded. The monitored item created before the reload must then report 4321.
            server.EditConfig("FullAddress=Data:1:50:DWORD", "FullAddress=Data:1:70:DWORD");
            server.EditConfig("Value=1234", "Value=4321");
            server.Request(new CServerThreadMessageSymbolReload(EMessageType.Request, EMessageID.reloadSingleSymbol) { ParentNodeId = server.Id(DB1), SymbolNodeId = server.Id(DB1 + ".Symbols.Speed") });

            Assert.True(TestServer.WaitFor(() => Equals(speed, 4321u)));
        }
    }
}
