/*
 * Starting the test server must build an OPC UA address space that mirrors the driver's
 * configuration: server method nodes, property nodes, and a node for every configured channel,
 * device, data block and symbol value. Find looks a node up by string id in the node manager's
 * in-memory nodes, and AssertValueNode uses it to check a symbol value node's data type, access
 * level, array dimension and driver user data. The second test flips the process-wide
 * ValueNodesOnly flag and restores it in a finally block, so later tests in the same process see
 * the original setting.
 */
using System.IO;
using System.Linq;
using GalvaVan.LANTAVIA_SRV_UA;
using UnifiedAutomation.UaBase;
using Xunit;
using static LANTAVIA.Background.CBackgroundThreads;

public class AddressSpaceTests
{
    /// <summary>
    /// Id prefix of the sample data block's symbols; a symbol name plus ".Value" completes a value
    /// node id.
    /// </summary>
    private const string Symbols = "SOLNENIA-Server.Channels.PN_Channel.Devices.PN_Device.DataBlocks.PN_DB1.Symbols.";

    private static Node Find(TestServer server, string id) => server.Server.NodeManager.FindInMemoryNode(server.Id(id));

    private static void AssertValueNode(TestServer server, string symbol, NodeId dataType, byte accessLevel, uint dimension)
    {
        var value = (VariableNode)Find(server, Symbols + symbol + ".Value");
        Assert.Equal(dataType, value.DataType);
        Assert.Equal(accessLevel, value.AccessLevel);
        // A scalar is expected to report dimension 0, so Start checks { 0 } and the eight-element
        // Flags checks { 8 }.
        Assert.Equal(new[] { dimension }, value.ArrayDimensions);
        Assert.IsType<CHFBDrvProcessDataAddressInfo>(value.UserData);
    }

    [Fact]
    public void Start_MirrorsServerMethodsPropertiesAndEveryConfiguredObject()
    {
        using (var server = new TestServer())
        {
            // Takes the forward references of the server root and keeps the targets whose UserData
            // is a CSystemFunction; their function numbers must be exactly 1 through 19, each
            // once.
            var functions = Find(server, "SOLNENIA-Server").FindAllReferences().Where(x => !x.IsInverse)
                .Select(x => server.Server.NodeManager.FindInMemoryNode((NodeId)x.TargetId).UserData).OfType<CSystemFunction>();
            Assert.Equal(Enumerable.Range(1, 19), functions.Select(x => x.Function).OrderBy(x => x));

            foreach (var property in new[] { "SOLNENIA-Server.LicenseInformation.LicenseDemoMode", Symbols + "Speed.AddressSettings.FullAddress", Symbols + "Speed.AddressSettings.MemArea" })
            {
                Assert.IsType<CHFBDrvPropertyAddressInfo>(Find(server, property)?.UserData);
            }

            // Every object of the driver's configuration: channel, device, data block, symbol value
            string id = null, channel = null, device = null;
            // Section headers look like "[Kind Name]": the brackets are trimmed and the text is
            // split into kind and name; header lines without a space are skipped. Ids are built
            // from the last channel and device seen, so the file must list each object after its
            // parent.
            foreach (var header in File.ReadLines(server.ConfigFile).Where(x => x.StartsWith("[") && x.Contains(' ')).Select(x => x.Trim('[', ']').Split(' ')))
            {
                switch (header[0])
                {
                    case "Channel": id = channel = "SOLNENIA-Server.Channels." + header[1]; break;
                    case "Device": id = device = channel + ".Devices." + header[1]; break;
                    case "DataBlock": id = device + ".DataBlocks." + header[1]; break;
                    // A symbol is checked through its Value node, and continue skips the check
                    // below, because id still holds the data block id.
                    case "Symbol": Assert.True(server.HasNode(id + ".Symbols." + header[1] + ".Value"), header[1]); continue;
                    default: continue;
                }
                Assert.True(server.HasNode(id), id);
            }

            // Access level 3 has the CurrentRead (1) and CurrentWrite (2) bits set, so Start and
            // Flags are writable, while Message and Positions (1) are read-only.
            AssertValueNode(server, "Start", DataTypeIds.Boolean, 3, 0);
            AssertValueNode(server, "Flags", DataTypeIds.Boolean, 3, 8);
            AssertValueNode(server, "Message", DataTypeIds.String, 1, 0);
            AssertValueNode(server, "Positions", DataTypeIds.UInt32, 1, 4);
            Assert.True(server.HasNode(Symbols + "Speed.SignalConditioning.EGU_Min"));
        }
    }

    [Fact]
    public void Start_ValueNodesOnly_SymbolsKeepOnlyTheirValue()
    {
        // Saves the global flag so the finally block can put it back even if an assertion fails.
        bool valueNodesOnly = ServerService.CGalleVio.IDO_App_GP.ValueNodesOnly;
        ServerService.CGalleVio.IDO_App_GP.ValueNodesOnly = true;
        try
        {
            using (var server = new TestServer())
            {
                Assert.True(server.HasNode(Symbols + "Speed.Value"));
                Assert.False(server.HasNode(Symbols + "Speed.AddressSettings"));
                Assert.False(server.HasNode(Symbols + "Speed.SignalConditioning"));
            }
        }
        finally
        {
            ServerService.CGalleVio.IDO_App_GP.ValueNodesOnly = valueNodesOnly;
        }
    }
}
