/*
 * Starts the service through TestServer, with or without a driver configuration, and captures
 * everything it prints until it stops. The tests then check that key startup and shutdown lines
 * appear in order, whether the first channel node existed, and that no exception was printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ServerStartTests
{
    /// <summary>
    /// Runs the service as the program does until the address space is built, then stops it;
    /// returns the console lines and whether the first channel node existed.
    /// </summary>
    private static List<string> StartAndStop(bool driverConfigured, out bool hasChannelNode)
    {
        var console = new StringWriter();
        var consoleOut = Console.Out;
        // The writer is synchronized because background threads write during start and stop. The
        // finally block restores the console even if TestServer throws.
        Console.SetOut(TextWriter.Synchronized(console));
        try
        {
            using (var server = new TestServer(driverConfigured))
            {
                // Checked inside the using block, while the server is still running.
                hasChannelNode = server.HasNode("SOLNENIA-Server.Channels.PN_Channel");
            }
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
            // Each search starts at the previous match, so every part must occur at or after the
            // line holding the part before it. One line can satisfy two consecutive parts, and a
            // -1 result fails the assert.
            index = lines.FindIndex(index, line => line.Contains(part));
            Assert.True(index >= 0, "missing or out of order: " + part);
        }
    }

    [Fact]
    public void Start_BuildsTheAddressSpaceInDemoModeAndStops()
    {
        var lines = StartAndStop(true, out bool hasChannelNode);

        AssertInOrder(lines, "Start command received!", "Configuration loaded!", "Endpoint: opc.tcp://");
        // The endpoint line is checked in a separate call, so its position relative to the later
        // lines is not fixed.
        AssertInOrder(lines, "Start command received!", "Configuration loaded!", "UA node manager successfully started", "All Server Method Nodes added!",
            "Driver Background Process connected!", "warning: SOLNENIA UA Server Thread: No 'OPC UA' license found! Server runs in demo mode!",
            "'PN_DB1': 5 symbols added!", "Driver Background Process disconnected!");
        Assert.True(hasChannelNode);
        Assert.DoesNotContain(lines, line => line.Contains("Exception"));
    }

    [Fact]
    public void Start_DriverConfigurationMissing_NoChannelsAndStopsCleanly()
    {
        var lines = StartAndStop(false, out bool hasChannelNode);

        // Even when the driver connection fails, the driver disconnect and state machine exit must
        // still be logged.
        AssertInOrder(lines, "All Server Method Nodes added!", "error: SOLNENIA UA Server Thread: Failed to connect to Driver Background Process!",
            "Driver Background Process disconnected!", "State machine exit");
        Assert.False(hasChannelNode);
        Assert.DoesNotContain(lines, line => line.Contains("symbols added!") || line.Contains("Exception"));
    }
}
