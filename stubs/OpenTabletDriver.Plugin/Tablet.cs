/*
 * Stand-in for OpenTabletDriver's plugin library, which can't be had here: only the report types
 * and members that the parser uses, each report keeping its bytes in Raw.
 */
using System.Numerics;

namespace OpenTabletDriver.Plugin.Tablet;

public interface IReportParser<T>
{
    T Parse(byte[] report);
}

public interface IDeviceReport
{
    byte[] Raw { get; set; }
}

public interface IAuxReport
{
    bool[] AuxButtons { get; set; }
}

public class DeviceReport : IDeviceReport
{
    public DeviceReport(byte[] report)
    {
        Raw = report;
    }

    public byte[] Raw { get; set; }
}

public class OutOfRangeReport : DeviceReport
{
    public OutOfRangeReport(byte[] report) : base(report)
    {
    }
}

public class TabletReport : DeviceReport
{
    // X is the little-endian 16-bit value of bytes 2-3, Y that of bytes 4-5.
    public TabletReport(byte[] report) : base(report)
    {
        Position = new Vector2(report[2] | report[3] << 8, report[4] | report[5] << 8);
    }

    public Vector2 Position { get; set; }
}

public class TiltTabletReport : TabletReport
{
    // Tilt X and Y are the signed bytes 10 and 11, each negated when its flag is set.
    public TiltTabletReport(byte[] report, bool negateTiltX, bool negateTiltY) : base(report)
    {
        Tilt = new Vector2((sbyte)report[10] * (negateTiltX ? -1 : 1), (sbyte)report[11] * (negateTiltY ? -1 : 1));
    }

    public Vector2 Tilt { get; set; }
}
