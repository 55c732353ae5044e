/*
 * Checks small parsers and helpers: the number in a COM port name, device identifiers in both
 * directions, host and port parsing, and saving calibration values beside the assembly. Each test
 * feeds valid input and then input just outside what is accepted.
 */
using System;
using System.IO;
using System.Net;
using Calbetor.Devices;
using Calbetor.Hardware;
using Calbetor.Hardware.Calibration;
using Calbetor.Hardware.Ethernet;
using Calbetor.Hardware.PlugAndPlay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

public class ComPortIdTests
{
    [Fact]
    public void ComPortIdIsTheNumberAfterCom()
    {
        // The number after COM is read with or without the \\.\ prefix; a non-COM path and a
        // number too large for an int both throw NotSupportedException.
        Assert.Equal(7, "COM7".GetComPortId());
        Assert.Equal(20, @"\\.\COM20".GetComPortId());
        Assert.Throws<NotSupportedException>(() => "/dev/ttyUSB0".GetComPortId());
        Assert.Throws<NotSupportedException>(() => "COM99999999999".GetComPortId());
    }
}

public class DeviceNameTests
{
    [Fact]
    public void DeviceIdentifierEncodesAndDecodes()
    {
        // Pipette with 300 must give exactly as04012C, which must decode back to the same pair.
        CalbetorDeviceNameHelper.BuildCALBETORDeviceIdentifier(DeviceTypes.Pipette, 300, out var name);
        Assert.Equal("as04012C", name);
        CalbetorDeviceNameHelper.GetDeviceTypeAndIdentifier(name, out var type, out var id);
        Assert.Equal((DeviceTypes.Pipette, 300), (type, id));
    }

    [Fact]
    public void BadIdentifiersAreRejected()
    {
        // 65536 and -1 are refused when building; a seven-character name, and names with xx or zz
        // among the inner characters, are refused when decoding.
        Assert.Throws<ArgumentException>(() => CalbetorDeviceNameHelper.BuildCALBETORDeviceIdentifier(DeviceTypes.IO, 65536, out _));
        Assert.Throws<ArgumentException>(() => CalbetorDeviceNameHelper.BuildCALBETORDeviceIdentifier(DeviceTypes.IO, -1, out _));
        Assert.Throws<Exception>(() => CalbetorDeviceNameHelper.GetDeviceTypeAndIdentifier("as04012", out _, out _));
        Assert.Throws<Exception>(() => CalbetorDeviceNameHelper.GetDeviceTypeAndIdentifier("asxx012C", out _, out _));
        Assert.Throws<Exception>(() => CalbetorDeviceNameHelper.GetDeviceTypeAndIdentifier("as04zz2C", out _, out _));
    }
}

public class HostPortTests
{
    [Fact]
    public void ParsesAddressOrHostnameAndPort()
    {
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 8080), IPHelper.ParseIpEndPoint("127.0.0.1:8080"));
        // A host name is resolved, so localhost gives a loopback address and keeps the port.
        var byName = IPHelper.ParseIpEndPoint("localhost:200");
        Assert.True(IPAddress.IsLoopback(byName.Address));
        Assert.Equal(200, byName.Port);
    }

    [Fact]
    public void RejectsMissingPortOrBadHost()
    {
        // A missing port, an empty port and a name that cannot resolve all raise
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => IPHelper.ParseIpEndPoint("127.0.0.1"));
        Assert.Throws<NotSupportedException>(() => IPHelper.ParseIpEndPoint("127.0.0.1:"));
        Assert.Throws<NotSupportedException>(() => IPHelper.ParseIpEndPoint("no-such-host.invalid:200"));
    }
}

public class CalibrationTests
{
    private sealed class StageCalibration : CalibrationValuesBase
    {
        /// <summary>
        /// Only Offset is marked with JsonProperty, and the test expects NotSaved to be absent from
        /// the file.
        /// </summary>
        [JsonProperty] public double Offset { get; set; }
        public double NotSaved { get; set; }
        public override void Upgrade(Version toVersion) => _version = toVersion;
    }

    [Fact]
    public void SaveOverwritesTheCalibrationFileBesideTheAssembly()
    {
        // Save writes Calibration.json in the folder of the assembly that defines
        // CalibrationValuesBase.
        var path = Path.Combine(Path.GetDirectoryName(typeof(CalibrationValuesBase).Assembly.Location), "Calibration.json");
        File.Delete(path);
        var cal = new StageCalibration { Offset = 2.5, NotSaved = 9 };
        cal.Upgrade(new Version(1, 2));
        Assert.True(cal.Save());
        Assert.True(File.Exists(path));

        // Replacing the file with {} makes the second Save show that it overwrites existing
        // content, with Version written as 1.2 from Upgrade.
        File.WriteAllText(path, "{}");
        try
        {
            Assert.True(cal.Save());
            var json = JObject.Parse(File.ReadAllText(path));
            Assert.Equal("1.2", (string)json["Version"]);
            Assert.Equal(2.5, (double)json["Offset"]);
            Assert.Null(json["NotSaved"]);
        }
        finally { File.Delete(path); }
    }
}
