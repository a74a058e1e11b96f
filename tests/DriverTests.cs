/*
 * Tests of the driver class library (CHFBDrv): each test instance copies the sample ini to a
 * uniquely named temporary file, points CSOLNENIADrv.ConfigurationFile at it, loads the "SOLNENIA"
 * NIO library and initializes the driver, and Dispose undoes these steps in reverse order.
 * ChangeConfig edits that file, and the driver reports the change through its exception queue,
 * which Fetch drains. The tests cover licence properties, HRESULT failures, channel classes per
 * comm way, the channel, device, data block and symbol hierarchy, address parsing, exception
 * registration, and property change events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANTAVIADrvClassLibrary;
using NIOWrapper;
using ObvaVia;
using SOLNENIAClassLibrary;
using SOLNENIADrv;
using Xunit;

/// <summary>
/// The driver class library joined to the driver stand-in, each test on its own copy of the
/// sample configuration.
/// </summary>
public class DriverTests : IDisposable
{
    /// <summary>
    /// A GUID file name keeps tests that run at the same time from sharing or deleting one
    /// another's configuration.
    /// </summary>
    private readonly string m_config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
    private readonly CHFBDrv m_drv;

    public DriverTests()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SOLNENIADrv.ini"), m_config);
        CSOLNENIADrv.ConfigurationFile = m_config;
        NIOAPI.NIO.LoadDriverSpecificNioDLL("SOLNENIA");
        m_drv = new CHFBDrv();
        // Initialize returns 0 on success; any other value fails the constructor, so the test does
        // not run.
        Assert.Equal(0, m_drv.Initialize());
    }

    public void Dispose()
    {
        m_drv.Deinitialize();
        CSOLNENIADrv.ConfigurationFile = null;
        File.Delete(m_config);
    }

    private void ChangeConfig(string oldText, string newText)
    {
        // The edited text goes to a sibling ".new" file, which then replaces the configuration
        // with one move, so the file is never seen half-written. If oldText does not occur, the
        // content stays the same and no change should be reported.
        File.WriteAllText(m_config + ".new", File.ReadAllText(m_config).Replace(oldText, newText));
        File.Move(m_config + ".new", m_config, true);
    }

    private static List<LBHEX> Fetch()
    {
        // Fetch takes at most 100 entries per call; count gives how many were filled, and Take
        // drops the unused slots.
        LBHEX[] entries = new LBHEX[100];
        NIOAPI.NIO.NIO_fetchOPCUA(ref entries, 100, out ushort count);
        return entries.Take(count).ToList();
    }

    [Fact]
    public void Connect_ReadsTheDemoLicence()
    {
        Assert.True(m_drv.GetPropertyValues("License"));
        Assert.True(m_drv.LicenseInfoValid);
        Assert.True(m_drv.LicenseDemoMode);
        Assert.False(m_drv.LicenseForOPCUA);
    }

    [Fact]
    public void Connect_UnknownProgIdAndCallsAfterDisconnect_FailWithTheirHResult()
    {
        // An unknown ProgId fails with REGDB_E_CLASSNOTREG, returned as its int value.
        Assert.Equal((int)CICSDrvOLEWrapper.Hresult.REGDB_E_CLASSNOTREG, new CHFBOLEWrapper().Initialize("GalvaVan.NoSuchDrv"));
        m_drv.Deinitialize();
        // After Deinitialize, a driver call returns false and records RPC_E_DISCONNECTED in
        // Last_COM_HResult.
        Assert.False(m_drv.GetPropertyValues("License"));
        Assert.Equal((int)CICSDrvOLEWrapper.Hresult.RPC_E_DISCONNECTED, m_drv.Last_COM_HResult);
    }

    [Fact]
    public void Channels_AreCommWaySpecific()
    {
        Assert.True(m_drv.GetChannelList());
        // The channel list holds a subclass chosen by each channel's comm way, so the two sample
        // channels come back as different types.
        Assert.IsType<CHFBChannel_RE_CIFX>(m_drv.ChannelList.Single(x => x.Name == "PN_Channel"));
        Assert.IsType<CHFBChannel_DP_CIFX_CIF50>(m_drv.ChannelList.Single(x => x.Name == "DP_Channel"));
    }

    [Fact]
    public void Channels_LookupReplacesTheListedChannel_KeepingTagAndSubscribers()
    {
        m_drv.GetChannelList();
        CICSDrvChannel first = m_drv.ChannelList.Single(x => x.Name == "PN_Channel");
        int changes = 0;
        first.Tag = "node";
        first.PropertyChanged += (sender, e) => changes++;
        // The lookup puts a new comm-way-specific instance into ChannelList in place of the listed
        // one. It carries over Tag and the PropertyChanged handlers, so the handler attached to
        // first counts the change made on second exactly once.
        Assert.True(m_drv.GetChannelByNameAndCreateCommWaySpecInstance("PN_Channel", out CICSDrvChannel second));
        Assert.IsType<CHFBChannel_RE_CIFX>(second);
        Assert.Same(second, m_drv.ChannelList.Single(x => x.Name == "PN_Channel"));
        Assert.Equal("node", second.Tag);
        second.SetPropertyValue("CommWay", "ECommWay_PROFIBUS_DP");
        Assert.Equal(1, changes);
    }

    [Fact]
    public void Channels_EverySolneniaWayMatchesAChannelAndADeviceWay()
    {
        // Each ECommWay_ value must also exist under a LANTAVIA_CCONFIG_ name and under a name
        // beginning with lowercase "e". The prefix check is case-sensitive, so the ECommWay_ names
        // themselves never satisfy the "e" check.
        string[] names = Enum.GetNames<CICSDrvChannel.ECommWay_t>();
        foreach (string way in names.Where(x => x.StartsWith("ECommWay_")))
        {
            int value = (int)Enum.Parse<CICSDrvChannel.ECommWay_t>(way);
            Assert.Contains(names, x => x.StartsWith("LANTAVIA_CCONFIG_") && (int)Enum.Parse<CICSDrvChannel.ECommWay_t>(x) == value);
            Assert.Contains(names, x => x.StartsWith("e") && (int)Enum.Parse<CICSDrvChannel.ECommWay_t>(x) == value);
        }
    }

    [Fact]
    public void Objects_DevicesDataBlocksSymbolsAndTheirProperties()
    {
        m_drv.GetChannelList();
        CICSDrvChannel channel = m_drv.ChannelList.Single(x => x.Name == "PN_Channel");
        Assert.True(channel.GetDeviceList());
        Assert.True(channel.DeviceList.Single().GetDataBlockList());
        CICSDrvDataBlock dataBlock = channel.DeviceList.Single().DataBlockList.Single();
        Assert.Equal("PN_DB1", dataBlock.Name);
        Assert.True(dataBlock.GetPropertyValue(() => dataBlock.SymbolStructure));
        Assert.Equal(ESymbolStruct.HIERARCHICAL, dataBlock.SymbolStructure);

        List<uint> handles = null;
        List<string> names = null;
        // GetSymbols fills handles and names as parallel lists in configuration order, so index 3
        // is the handle of Speed.
        Assert.True(dataBlock.GetSymbols(string.Empty, true, ref handles, ref names));
        Assert.Equal(new[] { "Start", "Flags", "Message", "Speed", "Positions" }, names);
        // A symbol built from only a handle has its properties loaded on request, as the group
        // read below shows.
        CICSDrvSymbol speed = new CICSDrvSymbol { Handle = (int)handles[3] };
        // FullAddress reports as not required before the "Configuration" group is read and as
        // required afterwards.
        Assert.False(speed.IsPropertyRequired("FullAddress"));
        Assert.True(speed.GetPropertyValues("Configuration"));
        Assert.Equal("Data:1:50:DWORD", speed.FullAddress);
        Assert.Equal(27648.0, speed.HwoParam2);
        Assert.True(speed.IsPropertyRequired("FullAddress"));
    }

    [Fact]
    public void Addresses_ParsedAndRegisteredExceptionsReportChanges()
    {
        CICSDrvSymbol parsed = null;
        // The trailing ":8" field makes the parsed symbol an array of 8 elements, and the "Inp"
        // area makes it an input address.
        Assert.True(m_drv.ParseAddressString("Inp:1:1.0:sysByteBin1:8", ref parsed));
        Assert.Equal(4, parsed.DataType);
        Assert.Equal(EValueType.arr, parsed.ValueType);
        Assert.Equal(8u, parsed.ArraySize);
        Assert.Equal(EAddressType.Input, parsed.AddressType);
        // A non-numeric offset ("x") makes parsing fail.
        Assert.False(m_drv.ParseAddressString("Inp:1:x:sysByteBin1", ref parsed));

        // Registering (true) an exception for the Speed address on the OPC UA queue, with tag
        // 4711, queues an entry carrying that tag. Changing the value in the file then queues a
        // PrimaryEvent entry, and the call with false deregisters it.
        Assert.True(m_drv.RegisterException(Environment.ProcessId, CICSDrv.CONST_EXCEPTION_QUEUE_OPCUA, true, 0, 0, 0, 0, "Data:1:50:DWORD", 0, (IntPtr)4711, 0, 1));
        Assert.Contains(Fetch(), x => x.ipn == (IntPtr)4711);
        ChangeConfig("Value=1234", "Value=99.5");
        Assert.Contains(Fetch(), x => x.ipn == (IntPtr)4711 && x.cause == NIOAPI.NIO.CONSTANTS.LBET_PrimaryEvent);
        Assert.True(m_drv.RegisterException(Environment.ProcessId, CICSDrv.CONST_EXCEPTION_QUEUE_OPCUA, false, 0, 0, 0, 0, "Data:1:50:DWORD", 0, (IntPtr)4711, 0, 1));
    }

    [Fact]
    public void Lists_ParseAndAChangedSymbolListRaisesTheEvent()
    {
        List<string> sigCondList = null;
        m_drv.GetSigCondList(ref sigCondList);
        // Each list string is parsed by its entry class; sig cond 1 must use the EGU_Raw_MinMax
        // parameter set, and the single hardware option has id 5.
        Assert.Equal(CSigCondEntry.EParamSetId.EGU_Raw_MinMax, sigCondList.Select(x => new CSigCondEntry(x)).Single(x => x.SigCondId == 1).ParamSetId);
        List<string> hardwareOptionList = null;
        m_drv.GetHardwareOptionList(ref hardwareOptionList);
        Assert.Equal(5u, new CHwoEntry(hardwareOptionList.Single()).HwoId);

        CHFBDrvPropertyChangedSink sink = new CHFBDrvPropertyChangedSink();
        List<ServerObjectPropertyChangedEventArgs> changes = new List<ServerObjectPropertyChangedEventArgs>();
        sink.ServerObjectPropertyChanged += (sender, e) => { changes.Add(e); return true; };
        uint cookie = 0;
        // The sink receives the driver's object property change events; the call fills in cookie.
        m_drv.ConnectToPropertyChangeSink(sink, ref cookie);
        // Renaming the symbol section changes the symbol list of DP_DB1. The following Fetch is
        // what lets the single event (operation 1) reach the sink.
        ChangeConfig("[Symbol Level]", "[Symbol Height]");
        Fetch();
        Assert.Equal(1u, changes.Single().Operation);
        Assert.Equal("DP_DB1", changes.Single().ObjectName);
    }
}
