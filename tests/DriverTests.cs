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
    private readonly string m_config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
    private readonly CHFBDrv m_drv;

    public DriverTests()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SOLNENIADrv.ini"), m_config);
        CSOLNENIADrv.ConfigurationFile = m_config;
        NIOAPI.NIO.LoadDriverSpecificNioDLL("SOLNENIA");
        m_drv = new CHFBDrv();
    }

    public void Dispose()
    {
        m_drv.Deinitialize();
        File.Delete(m_config);
    }

    private void ChangeConfig(string oldText, string newText)
    {
        File.WriteAllText(m_config + ".new", File.ReadAllText(m_config).Replace(oldText, newText));
        File.Move(m_config + ".new", m_config, true);
    }

    private static List<LBHEX> Fetch()
    {
        LBHEX[] entries = new LBHEX[100];
        NIOAPI.NIO.NIO_fetchOPCUA(ref entries, 100, out ushort count);
        return entries.Take(count).ToList();
    }

    private static object Read(string address)
    {
        CICSDrvSymbol symbol = null;
        Assert.True(NIOAPI.ParseIOAddressAtDrv(address, ref symbol));
        Assert.True(NIOAPI.ReadValue(symbol, out ushort result, out object value, out ushort quality, out _));
        Assert.Equal(0, result);
        return value;
    }

    [Fact]
    public void Connect_ReadsDemoLicence_ReleasesAndRejectsUnknownProgId()
    {
        Assert.Equal(0, m_drv.Initialize());
        Assert.False(m_drv.LicenseInfoValid);
        m_drv.GetPropertyValues("License");
        Assert.True(m_drv.LicenseInfoValid);
        Assert.True(m_drv.LicenseDemoMode);
        Assert.False(m_drv.LicenseForOPCUA);

        m_drv.Deinitialize();
        Assert.False(m_drv.GetPropertyValues("License"));
        Assert.Equal((int)CICSDrvOLEWrapper.Hresult.RPC_E_DISCONNECTED, m_drv.Last_COM_HResult);

        CHFBOLEWrapper wrapper = new CHFBOLEWrapper();
        Assert.Equal((int)CICSDrvOLEWrapper.Hresult.REGDB_E_CLASSNOTREG, wrapper.Initialize("GalvaVan.NoSuchDrv"));
        Assert.Equal((int)CICSDrvOLEWrapper.Hresult.REGDB_E_CLASSNOTREG, wrapper.Last_COM_HResult);
    }

    [Fact]
    public void Connect_MissingConfigurationFileFailsTheDriverStart()
    {
        CSOLNENIADrv.ConfigurationFile = m_config + ".missing";
        Assert.NotEqual(0, m_drv.Initialize());
        Assert.Equal(unchecked((int)0x80070002), m_drv.Last_COM_HResult);
    }

    [Fact]
    public void Channels_AreCommWaySpecific_AndLookupReplacesKeepingTagAndSubscribers()
    {
        Assert.Equal(0, m_drv.Initialize());
        m_drv.GetChannelList();
        Assert.IsType<CHFBChannel_RE_CIFX>(m_drv.ChannelList.Single(x => x.Name == "PN_Channel"));
        Assert.IsType<CHFBChannel_DP_CIFX_CIF50>(m_drv.ChannelList.Single(x => x.Name == "DP_Channel"));

        Assert.True(m_drv.GetChannelByNameAndCreateCommWaySpecInstance("PN_Channel", out CICSDrvChannel first));
        int changes = 0;
        first.Tag = "node";
        first.PropertyChanged += (sender, e) => changes++;
        Assert.True(m_drv.GetChannelByNameAndCreateCommWaySpecInstance("PN_Channel", out CICSDrvChannel second));
        Assert.NotSame(first, second);
        Assert.IsType<CHFBChannel_RE_CIFX>(second);
        Assert.Equal("node", second.Tag);
        Assert.Same(second, m_drv.ChannelList.Single(x => x.Name == "PN_Channel"));
        second.SetPropertyValue("CommWay", "ECommWay_PROFIBUS_DP");
        Assert.Equal(1, changes);

        Assert.True(m_drv.GetChannelByNameAndCreateCommWaySpecInstance("NoSuchChannel", out CICSDrvChannel none));
        Assert.Null(none);
    }

    [Fact]
    public void Channels_EverySolneniaWayMatchesAChannelAndADeviceWay()
    {
        string[] names = Enum.GetNames<CICSDrvChannel.ECommWay_t>();
        foreach (string way in names.Where(x => x.StartsWith("ECommWay_")))
        {
            int value = (int)Enum.Parse<CICSDrvChannel.ECommWay_t>(way);
            Assert.Contains(names, x => x.StartsWith("LANTAVIA_CCONFIG_") && (int)Enum.Parse<CICSDrvChannel.ECommWay_t>(x) == value);
            Assert.Contains(names, x => x.StartsWith("e") && (int)Enum.Parse<CICSDrvChannel.ECommWay_t>(x) == value);
        }
    }

    [Fact]
    public void Objects_DevicesDataBlocksSymbolsAndProperties()
    {
        Assert.Equal(0, m_drv.Initialize());
        m_drv.GetChannelList();
        CICSDrvChannel channel = m_drv.ChannelList.Single(x => x.Name == "PN_Channel");
        Assert.True(channel.GetDeviceList());
        CICSDrvDevice device = channel.DeviceList.Single();
        Assert.Equal("PN_Device", device.Name);
        Assert.True(device.GetDataBlockList());
        CICSDrvDataBlock dataBlock = device.DataBlockList.Single();
        Assert.Equal("PN_DB1", dataBlock.Name);
        Assert.True(dataBlock.GetPropertyValue(() => dataBlock.SymbolStructure));
        Assert.Equal(ESymbolStruct.HIERARCHICAL, dataBlock.SymbolStructure);

        List<uint> handles = null;
        List<string> names = null;
        Assert.True(dataBlock.GetSymbols(string.Empty, true, ref handles, ref names));
        Assert.Equal(new[] { "Start", "Flags", "Message", "Speed", "Positions" }, names);

        CICSDrvSymbol symbol = new CICSDrvSymbol { Handle = (int)handles[3] };
        Assert.False(symbol.IsPropertyRequired("FullAddress"));
        Assert.True(symbol.GetPropertyValues("Configuration"));
        Assert.Equal("PN_DB1.Speed", symbol.Name);
        Assert.Equal("Data:1:50:DWORD", symbol.FullAddress);
        Assert.Equal(1, symbol.SigCond);
        Assert.Equal(27648.0, symbol.HwoParam2);
        Assert.True(symbol.IsPropertyRequired("FullAddress"));

        object[] values = null;
        object errorCodes = null;
        Assert.True(symbol.GetPropertyValues(new object[] { "EGUMax", "NoSuchProperty" }, ref values, ref errorCodes));
        Assert.Equal(100, values[0]);
        Assert.Equal(new[] { 0, (int)CICSDrvOLEWrapper.Hresult.DISP_E_UNKNOWNNAME }, (int[])errorCodes);

        Assert.True(symbol.GetPropertiesOfOpcUaCategory("SigCond", out List<string> properties, out _, out List<string> browseNames, out List<Type> types, out _, out _));
        Assert.Equal(new[] { "EGU_Min", "EGU_Max", "RawMin", "RawMax" }, browseNames);
        Assert.Equal("HwoParam1", properties[browseNames.IndexOf("RawMin")]);
        Assert.All(types, x => Assert.Equal(typeof(double), x));
    }

    [Fact]
    public void Addresses_ParseAndRegisteredExceptionsDeliverValues()
    {
        Assert.Equal(0, m_drv.Initialize());
        CICSDrvSymbol parsed = null;
        Assert.True(m_drv.ParseAddressString("Inp:1:1.0:sysByteBin1:8", ref parsed));
        Assert.Equal(4, parsed.DataType);
        Assert.Equal(EValueType.arr, parsed.ValueType);
        Assert.Equal(8u, parsed.ArraySize);
        Assert.Equal(EAddressType.Input, parsed.AddressType);
        Assert.False(m_drv.ParseAddressString("Inp:1:x:sysByteBin1", ref parsed));

        CICSDrvSymbol speed = null;
        Assert.True(NIOAPI.ParseIOAddressAtDrv("Data:1:50:DWORD", ref speed));
        Assert.Equal(0, speed.ParseError);
        Assert.True(m_drv.RegisterException(Environment.ProcessId, CICSDrv.CONST_EXCEPTION_QUEUE_OPCUA, true, 0, 0, 0, 0, speed.FullAddress, 0, (IntPtr)4711, 0, 1));
        Assert.Contains(Fetch(), x => x.ipn == (IntPtr)4711);
        Assert.Equal(1234.0, Read(speed.FullAddress));

        ChangeConfig("Value=1234", "Value=99.5");
        Assert.Contains(Fetch(), x => x.ipn == (IntPtr)4711 && x.cause == NIOAPI.NIO.CONSTANTS.LBET_PrimaryEvent);
        Assert.Equal(99.5, Read(speed.FullAddress));
        Assert.True(m_drv.RegisterException(Environment.ProcessId, CICSDrv.CONST_EXCEPTION_QUEUE_OPCUA, false, 0, 0, 0, 0, speed.FullAddress, 0, (IntPtr)4711, 0, 1));
        Assert.False(m_drv.RegisterException(Environment.ProcessId, CICSDrv.CONST_EXCEPTION_QUEUE_OPCUA, true, 0, 0, 0, 0, "Data:9:0:DWORD", 0, (IntPtr)4712, 0, 1));
    }

    [Fact]
    public void Addresses_ValuesComeAsThePollUnboxesThem()
    {
        Assert.Equal(0, m_drv.Initialize());
        Assert.Equal(true, Read("Inp:1:0.0:sysByteBin1"));
        Assert.Equal(new[] { true, false, true, true, false, false, false, true }, Read("Inp:1:1.0:sysByteBin1:8"));
        Assert.Equal("Conveyor running", Read("Outp:1:10:sysChar255Asc:32"));
        Assert.Equal(new[] { 10.0, 20.0, 30.0, 40.0 }, Read("Data:1:60:DWORD:4"));
    }

    [Fact]
    public void Lists_ParseAndAChangedSymbolListRaisesTheEvent()
    {
        Assert.Equal(0, m_drv.Initialize());
        List<string> sigCondList = null;
        m_drv.GetSigCondList(ref sigCondList);
        CSigCondEntry sigCond = sigCondList.Select(x => new CSigCondEntry(x)).Single(x => x.SigCondId == 1);
        Assert.Equal(CSigCondEntry.EParamSetId.EGU_Raw_MinMax, sigCond.ParamSetId);
        List<string> hardwareOptionList = null;
        m_drv.GetHardwareOptionList(ref hardwareOptionList);
        CHwoEntry hardwareOption = new CHwoEntry(hardwareOptionList.Single());
        Assert.Equal(5u, hardwareOption.HwoId);
        Assert.Equal("ASCII string option", hardwareOption.HwoName);

        CHFBDrvPropertyChangedSink sink = new CHFBDrvPropertyChangedSink();
        uint cookie = 0;
        m_drv.ConnectToPropertyChangeSink(sink, ref cookie);
        List<ServerObjectPropertyChangedEventArgs> changes = new List<ServerObjectPropertyChangedEventArgs>();
        sink.ServerObjectPropertyChanged += (sender, e) => { changes.Add(e); return true; };
        m_drv.GetChannelList();
        CICSDrvChannel channel = m_drv.ChannelList.Single(x => x.Name == "DP_Channel");
        channel.GetDeviceList();
        channel.DeviceList.Single().GetDataBlockList();
        List<uint> handles = null;
        List<string> names = null;
        Assert.True(channel.DeviceList.Single().DataBlockList.Single().GetSymbols(string.Empty, true, ref handles, ref names));
        CICSDrvSymbol level = new CICSDrvSymbol { Handle = (int)handles[names.IndexOf("Level")] };

        ChangeConfig("[Symbol Level]", "[Symbol Height]");
        Fetch();
        Assert.Equal(1u, changes.Single().Operation);
        Assert.Equal("DP_DB1", changes.Single().ObjectName);
        Assert.False(level.GetPropertyValues("Configuration"));
        Assert.Equal((int)CICSDrvOLEWrapper.Hresult.E_HANDLE, level.Last_COM_HResult);
    }
}
