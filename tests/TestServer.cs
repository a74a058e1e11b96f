using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalvaVan.LANTAVIA_SRV_UA;
using LANTAVIA.Background;
using ServerService;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using Xunit;
using static LANTAVIA.Background.CBackgroundThreads;

/// <summary>
/// Starts the service as the program does, on a copy of the driver's sample configuration, and
/// waits until the server thread has built the address space; Dispose stops it.
/// </summary>
internal sealed class TestServer : IDisposable
{
    public readonly CHFBOPCUAServerService Service = new CHFBOPCUAServerService();
    public readonly List<string> Log = new List<string>();
    public readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "SOLNENIADrv." + Guid.NewGuid().ToString("N") + ".ini");

    public TestServer(bool driverConfigured = true)
    {
        if (driverConfigured) File.Copy(Path.Combine(AppContext.BaseDirectory, "SOLNENIADrv.ini"), ConfigFile);
        SOLNENIADrv.CSOLNENIADrv.ConfigurationFile = ConfigFile;
        var connected = new ManualResetEventSlim();
        Service.NewLogViewerMessageEvent += (sender, e) =>
        {
            lock (Log) Log.Add(e.MessageType + ": " + e.Message);
            if (e.Message.Contains("Driver Background Process connected!") || e.Message.Contains("Failed to connect to Driver")) connected.Set();
        };
        Service.Start();
        Assert.True(connected.Wait(TimeSpan.FromSeconds(60)), "no driver connect");
        WaitForIdle();
    }

    public CICSServerManager Server => (CICSServerManager)ApplicationInstance.Default.Server;

    public CBackgroundThreads Threads => Service.BackgroundThreads;

    public NodeId Id(string identifier) => new NodeId(identifier, Server.InstanceNamespaceIndex);

    public bool HasNode(string identifier) => Server.NodeManager.FindInMemoryNode(Id(identifier)) != null;

    /// <summary>
    /// Queues a message that the server thread ignores; once it is taken, the thread has finished
    /// the steps before and is back at its message queue.
    /// </summary>
    public void WaitForIdle()
    {
        Threads.serverThreadMessageQueue.Add(new CThreadMessage(CThreadMessage.EMessageType.Request, CThreadMessage.EMessageID.none));
        WaitFor(() => Threads.serverThreadMessageQueue.Count == 0);
        // The symbols of each data block are added by a task of their own.
        WaitFor(DataBlockSymbolsAdded);
        Thread.Sleep(50);
    }

    /// <summary>
    /// Waits (at most a minute) until the condition holds; returns whether it does.
    /// </summary>
    public static bool WaitFor(Func<bool> condition)
    {
        var waitEndTime = DateTime.Now.AddSeconds(60);
        while (!condition() && DateTime.Now < waitEndTime) Thread.Sleep(10);
        return condition();
    }

    public bool Logged(string text)
    {
        lock (Log) return Log.Any(line => line.Contains(text));
    }

    private bool DataBlockSymbolsAdded()
    {
        lock (Log)
        {
            var blocks = Log.Where(line => line.EndsWith(": All nodes added")).Select(line => line.Substring(line.IndexOf("Data block") + 10).Replace(": All nodes added", "")).ToList();
            return blocks.All(block => Log.Count(line => line.Contains("'" + block + "': ") && line.Contains(" symbols added!")) >= blocks.Count(x => x == block));
        }
    }

    /// <summary>
    /// Sends a request to the server thread and waits for its response.
    /// </summary>
    public CThreadMessage Request(CThreadMessage request)
    {
        request.MsgSource = CThreadMessage.EMessageSrcDestThread.Foreground;
        request.MsgDest = CThreadMessage.EMessageSrcDestThread.ServerThread;
        request.ResponseQueue = new CThreadMessageQueue();
        Threads.serverThreadMessageQueue.Add(request);
        CThreadMessage response = null;
        Assert.True(WaitFor(() => (response ??= request.ResponseQueue.Remove()) != null), "no response");
        return response;
    }

    /// <summary>
    /// Rewrites the driver's configuration file: the device changes. The new file replaces the old
    /// one at once, so the driver never reads a half-written file.
    /// </summary>
    public void EditConfig(string oldText, string newText)
    {
        var text = File.ReadAllText(ConfigFile);
        Assert.Contains(oldText, text);
        File.WriteAllText(ConfigFile + ".new", text.Replace(oldText, newText));
        File.Move(ConfigFile + ".new", ConfigFile, true);
    }

    public void Dispose()
    {
        Service.Stop();
        SOLNENIADrv.CSOLNENIADrv.ConfigurationFile = null;
        File.Delete(ConfigFile);
    }
}
