using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalvaVan.LANTAVIA_SRV_UA;
using ServerService;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using Xunit;

public class ServerStartTests
{
    /// <summary>
    /// Starts the service as the program does, waits for the log viewer line that ends the start,
    /// stops the service and looks for the first channel node; returns the console lines.
    /// </summary>
    private static List<string> StartAndStop(string lastStartLine, out Node channelNode)
    {
        var console = new StringWriter();
        var consoleOut = Console.Out;
        Console.SetOut(TextWriter.Synchronized(console));
        try
        {
            var service = new CHFBOPCUAServerService();
            var started = new ManualResetEventSlim();
            service.NewLogViewerMessageEvent += (sender, e) => { if (e.Message.Contains(lastStartLine)) started.Set(); };
            service.Start();
            Assert.True(started.Wait(TimeSpan.FromSeconds(60)), lastStartLine);
            service.Stop();
            var server = (CICSServerManager)ApplicationInstance.Default.Server;
            channelNode = server.NodeManager.FindInMemoryNode(new NodeId("SOLNENIA-Server.Channels.PN_Channel", server.InstanceNamespaceIndex));
        }
        finally
        {
            Console.SetOut(consoleOut);
        }
        return console.ToString().Split(Environment.NewLine).ToList();
    }

    private static void AssertInOrder(List<string> lines, params string[] parts)
    {
        int index = 0;
        foreach (var part in parts)
        {
            index = lines.FindIndex(index, line => line.Contains(part));
            Assert.True(index >= 0, "missing or out of order: " + part);
        }
    }

    [Fact]
    public void Start_BuildsTheAddressSpaceInDemoModeAndStops()
    {
        var lines = StartAndStop("symbols added!", out Node channelNode);

        AssertInOrder(lines, "Start command received!", "Endpoint: opc.tcp://");
        AssertInOrder(lines, "Start command received!", "UA node manager successfully started", "All Server Method Nodes added!",
            "Driver Background Process connected!", "warning: SOLNENIA UA Server Thread: No 'OPC UA' license found! Server runs in demo mode!",
            "symbols added!", "Driver Background Process disconnected!");
        Assert.NotNull(channelNode);
        Assert.DoesNotContain(lines, line => line.Contains("Exception"));
    }

    [Fact]
    public void Start_DriverConfigurationMissing_NoChannelsAndStopsCleanly()
    {
        SOLNENIADrv.CSOLNENIADrv.ConfigurationFile = Path.Combine(AppContext.BaseDirectory, "missing.ini");
        List<string> lines;
        Node channelNode;
        try
        {
            lines = StartAndStop("Failed to connect to Driver Background Process!", out channelNode);
        }
        finally
        {
            SOLNENIADrv.CSOLNENIADrv.ConfigurationFile = null;
        }

        AssertInOrder(lines, "All Server Method Nodes added!", "error: SOLNENIA UA Server Thread: Failed to connect to Driver Background Process!",
            "Driver Background Process disconnected!", "State machine exit");
        Assert.Null(channelNode);
        Assert.DoesNotContain(lines, line => line.Contains("symbols added!") || line.Contains("Exception"));
    }
}
