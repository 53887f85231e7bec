/*
 * Checks the tilt parser against hex reports through the same IReportParser interface the host
 * uses: which report type each length and status byte yields, and the values read from it. The
 * last test loads an assembly into the process, and it stays loaded for any test that runs after
 * it.
 */
using System;
using System.IO;
using System.Reflection;
using OpenTabletDriver.Plugin.Tablet;
using TabletEarsCat.OTD;
using Xunit;

public class ParserTests
{
    // Created as the host creates the parser that a tablet's configuration names.
    private readonly IReportParser<IDeviceReport> parser = new TiltReportParser();

    private IDeviceReport Parse(string hex) => parser.Parse(Convert.FromHexString(hex));

    [Fact]
    public void TiltReportGetsPositionDetailAndTilt()
    {
        // Bytes 8 and 9 (03, 05) add eighths to X=0x0064 and Y=0x00c8, giving 100.375 and 200.625.
        // Tilt byte 11 is 0xf6, or -10, so the expected 10 means Y is negated.
        var report = Assert.IsType<TiltTabletReport>(Parse("08806400c800000103050af6"));
        Assert.Equal(new(100.375f, 200.625f), report.Position);
        Assert.Equal(new(10, 10), report.Tilt);
        Assert.Equal(12, report.Raw.Length);
    }

    [Fact]
    public void ReportsTooShortForTheStatusByteArePlain()
    {
        Assert.Empty(Assert.IsType<DeviceReport>(parser.Parse(null!)).Raw);
        Assert.Single(Assert.IsType<DeviceReport>(Parse("08")).Raw);
    }

    [Fact]
    public void OutOfRangeComesBeforeTheAuxBit()
    {
        Assert.IsType<OutOfRangeReport>(Parse("08c0"));
    }

    [Fact]
    public void AuxButtonsAreTheLowBitsOfByte4()
    {
        // 0xfa has low bits 1010, so buttons 1 and 3 are set. A two-byte report has no byte 4 and
        // reads all false.
        Assert.Equal(new[] { false, false, false, false }, Assert.IsType<AuxReport>(Parse("08e0")).AuxButtons);
        Assert.Equal(new[] { false, true, false, true }, Assert.IsType<AuxReport>(Parse("08400000fa")).AuxButtons);
        Assert.Equal(new[] { true, false, true, false }, Assert.IsAssignableFrom<IAuxReport>(Parse("08e00000f50000")).AuxButtons);
    }

    [Fact]
    public void ShorterReportsArePlainOrBasic()
    {
        Assert.IsType<DeviceReport>(Parse("08806400c80000"));
        Assert.Equal(new(100, 200), Assert.IsType<TabletReport>(Parse("08806400c8000000")).Position);
    }

    [Theory]
    [InlineData("0880fc80c800000103050000", 33020f, 200f)]
    [InlineData("0880fc80c800000100050000", 33020f, 200.625f)]
    [InlineData("08806400604f000103050000", 100f, 20320f)]
    [InlineData("08806400c800000103080000", 100f, 200f)]
    [InlineData("08006400c800000103050000", 100f, 200f)]
    [InlineData("09806400c800000103050000", 100f, 200f)]
    [InlineData("08806400c80000010305000000", 100f, 200f)]
    public void EighthUnitDetailOnlyOnTheTwelveByteForm(string hex, float x, float y)
    {
        // Each row changes one byte or the length from the detailed case. The second row keeps Y's
        // eighths while X's detail byte is 00.
        Assert.Equal(new(x, y), Assert.IsType<TiltTabletReport>(Parse(hex)).Position);
    }

    [Fact]
    public void DriverAuxTypeIsTakenOnceItsAssemblyIsLoaded()
    {
        Assert.IsType<AuxReport>(Parse("08e00000050000"));
        // The load is never undone, so the first check must run before it.
        Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "unloaded", "OpenTabletDriver.Configurations.dll"));
        var report = Parse("08e00000050000");
        Assert.Equal("UCLogicAuxReport", report.GetType().Name);
        Assert.Equal(new[] { true, false, true, false }, ((IAuxReport)report).AuxButtons);
        Assert.IsType<AuxReport>(Parse("08e0000005"));
    }
}
