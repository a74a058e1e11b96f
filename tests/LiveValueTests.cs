/*
 * Tests that run a started TestServer, open a client session through the server's own calls,
 * subscribe monitored items to process values and driver properties, and drive changes by editing
 * the configuration file. Subscriber collects the values the server sends from its own thread,
 * guarding them with a lock, and waits for a match through TestServer.WaitFor.
 * WhileServerThreadHeld keeps the server's background thread blocked inside a subscription
 * callback, so the test alone fetches the driver's exception queue or calls the private poll
 * through reflection. The tests cover the first and changed values, property polling,
 * deregistration when a subscription ends, demo expiry, and bad driver results or quality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using LANTAVIA.Background;
using NIOWrapper;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using Xunit;

/// <summary>
/// Live values: a client (played through the SDK stand-in's host entries) subscribes to process
/// values and driver properties of the started server.
/// </summary>
public class LiveValueTests
{
    private const string DB1 = "SOLNENIA-Server.Channels.PN_Channel.Devices.PN_Device.DataBlocks.PN_DB1.Symbols.";

    /// <summary>
    /// A subscription of a node's value whose callbacks collect the values sent.
    /// </summary>
    private sealed class Subscriber
    {
        public readonly List<DataValue> Values = new List<DataValue>();
        public readonly MonitoredItemHandle Item;

        public Subscriber(TestServer server, Session session, string identifier)
        {
            // The callback runs on a server thread, so it adds under the same lock on Values that
            // readers use.
            Item = server.Server.CreateMonitoredItem(session, server.Id(identifier), (s, item, value, doNotBlock) => { lock (Values) Values.Add(value); });
        }

        /// <summary>
        /// Waits until a value sent matches and returns it.
        /// </summary>
        public DataValue WaitFor(Func<DataValue, bool> match)
        {
            DataValue value = null;
            // LastOrDefault returns the newest matching value, captured through the closure; on
            // timeout the test fails and lists every value received.
            if (TestServer.WaitFor(() => { lock (Values) return (value = Values.LastOrDefault(match)) != null; })) return value;
            lock (Values) Assert.Fail("no matching value; got: " + string.Join(", ", Values.Select(X => X.StatusCode + " " + X.WrappedValue)));
            // Only reached for the compiler; Assert.Fail throws.
            return null;
        }
    }

    private static Session OpenSession(TestServer server)
    {
        var session = server.Server.CreateSession("client");
        server.Server.ActivateSession(session, null);
        return session;
    }

    private static bool IsGood(DataValue value, object expected)
    {
        // Equals compares boxed values, so the expected value must have the node's exact type:
        // 1234u matches a UInt32 value, while 1234 (an int) does not.
        return value.StatusCode == StatusCodes.Good && Equals(value.WrappedValue.Value, expected);
    }

    /// <summary>
    /// Holds the server thread in a callback of its property poll, before its exception poll, while
    /// the action runs: the action alone fetches the driver's exception queue.
    /// </summary>
    private static void WhileServerThreadHeld(TestServer server, Session session, Action action)
    {
        // Callbacks on the test thread, such as one raised while the item is being created, must
        // not block: only this thread can set release, so blocking there would never end.
        var testThread = Thread.CurrentThread;
        var held = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var item = server.Server.CreateMonitoredItem(session, server.Id("SOLNENIA-Server.LicenseInformation.LicenseInfoValid"), (s, i, value, doNotBlock) =>
        {
            // Once release is set, later callbacks pass straight through, so deleting the item
            // cannot hang.
            if (Thread.CurrentThread != testThread && !release.IsSet) { held.Set(); release.Wait(); }
        });
        try
        {
            // If the server thread never reaches the callback within 20 seconds, the assertion
            // fails and the finally block still releases and removes the item.
            Assert.True(held.Wait(TimeSpan.FromSeconds(20)));
            action();
        }
        finally
        {
            // Frees the server thread before removing the item, even when the action throws.
            release.Set();
            server.Server.DeleteMonitoredItem(item);
        }
    }

    [Fact]
    public void ProcessValueSubscription_GetsDeviceValueAndChangesWithNodeType()
    {
        using (var server = new TestServer())
        {
            var session = OpenSession(server);
            var speed = new Subscriber(server, session, DB1 + "Speed.Value");
            var start = new Subscriber(server, session, DB1 + "Start.Value");
            var message = new Subscriber(server, session, DB1 + "Message.Value");
            var positions = new Subscriber(server, session, DB1 + "Positions.Value");

            speed.WaitFor(X => IsGood(X, 1234u));
            // The first value sent is BadWaitingForInitialData; the device value follows it.
            lock (speed.Values) Assert.Equal(StatusCodes.BadWaitingForInitialData, speed.Values[0].StatusCode);
            start.WaitFor(X => IsGood(X, true));
            message.WaitFor(X => IsGood(X, "Conveyor running"));
            Assert.Equal(new uint[] { 10, 20, 30, 40 }, positions.WaitFor(X => X.StatusCode == StatusCodes.Good && X.WrappedValue.Value is uint[]).WrappedValue.Value);

            // Each edit replaces a distinct setting in the file, so Speed, Start and Message each
            // get one new value.
            server.EditConfig("Value=1234", "Value=4321");
            server.EditConfig("Value=true", "Value=false");
            server.EditConfig("Value=Conveyor running", "Value=Conveyor stopped");
            speed.WaitFor(X => IsGood(X, 4321u));
            start.WaitFor(X => IsGood(X, false));
            message.WaitFor(X => IsGood(X, "Conveyor stopped"));
        }
    }

    [Fact]
    public void DriverPropertySubscription_GetsPolledValueAndChanges()
    {
        using (var server = new TestServer())
        {
            var fullAddress = new Subscriber(server, OpenSession(server), DB1 + "Speed.AddressSettings.FullAddress");

            fullAddress.WaitFor(X => IsGood(X, "Data:1:50:DWORD"));
            server.EditConfig("FullAddress=Data:1:50:DWORD", "FullAddress=Data:1:54:DWORD");
            fullAddress.WaitFor(X => IsGood(X, "Data:1:54:DWORD"));
        }
    }

    [Fact]
    public void EndOfSubscription_DeregistersTheExceptionAtTheDriver()
    {
        using (var server = new TestServer())
        {
            var session = OpenSession(server);
            var speed = new Subscriber(server, session, DB1 + "Speed.Value");
            speed.WaitFor(X => IsGood(X, 1234u));

            server.Server.DeleteMonitoredItem(speed.Item);
            // WaitForIdle lets the server finish the deregistration. The queue is then fetched
            // while the server thread is held, so the server's own poll cannot take entries first;
            // an empty queue after the value change shows that no exception remains registered.
            server.WaitForIdle();
            WhileServerThreadHeld(server, session, () =>
            {
                server.EditConfig("Value=1234", "Value=4321");
                LBHEX[] entries = new LBHEX[100];
                NIOAPI.NIO.NIO_fetchOPCUA(ref entries, 100, out ushort count);
                Assert.Equal(0, count);
            });
        }
    }

    [Fact]
    public void DemoExpiry_PublishesNoMoreAndSetsSubscribersOutOfService()
    {
        using (var server = new TestServer())
        {
            var session = OpenSession(server);
            var speed = new Subscriber(server, session, DB1 + "Speed.Value");
            speed.WaitFor(X => IsGood(X, 1234u));

            // The demo start is more than 120 minutes back; the licence stays as the driver reports it (demo, no 'OPC UA').
            var poll = typeof(CBackgroundThreads).GetMethod("PollExceptionsAtDrv", BindingFlags.NonPublic | BindingFlags.Instance);
            // The arguments are -1 and a demo start 121 minutes back, one minute past the
            // 120-minute demo span.
            var args = new object[] { -1, DateTime.Now.AddMinutes(-121) };
            WhileServerThreadHeld(server, session, () =>
            {
                server.EditConfig("Value=1234", "Value=4321");
                // Polling twice after expiry still publishes neither 4321 nor 5555. The last value
                // is BadOutOfService with no value, and the expiry message is logged only once.
                poll.Invoke(server.Threads, args);
                server.EditConfig("Value=4321", "Value=5555");
                poll.Invoke(server.Threads, args);
            });

            lock (speed.Values)
            {
                Assert.Equal(StatusCodes.BadOutOfService, speed.Values.Last().StatusCode);
                Assert.True(speed.Values.Last().WrappedValue.IsNull);
                Assert.DoesNotContain(speed.Values, X => !X.WrappedValue.IsNull && !Equals(X.WrappedValue.Value, 1234u));
            }
            lock (server.Log) Assert.Single(server.Log, X => X.Contains("Demo time expired!"));
        }
    }

    [Fact]
    public void DriverErrorOrBadQuality_GivesBadStatusWithoutValue()
    {
        using (var server = new TestServer())
        {
            var session = OpenSession(server);
            var speed = new Subscriber(server, session, DB1 + "Speed.Value");
            var positions = new Subscriber(server, session, DB1 + "Positions.Value");
            speed.WaitFor(X => IsGood(X, 1234u));
            positions.WaitFor(X => X.StatusCode == StatusCodes.Good);

            // Speed's address leaves the device (driver result 1), Positions turn to bad quality
            server.EditConfig("FullAddress=Data:1:50:DWORD", "FullAddress=Data:1:52:DWORD");
            // The "\n" adds a Quality=0 line after the changed Positions value.
            server.EditConfig("Value=10,20,30,40", "Value=11,20,30,40\nQuality=0");
            // Moving Speed to offset 52 gives driver result 1, which appears as BadOutOfService
            // without a value; quality 0 on Positions appears as Bad, also without a value.
            Assert.True(speed.WaitFor(X => X.StatusCode == StatusCodes.BadOutOfService).WrappedValue.IsNull);
            Assert.True(positions.WaitFor(X => X.StatusCode == StatusCodes.Bad).WrappedValue.IsNull);
        }
    }
}
