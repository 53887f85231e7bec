// The host's part: creates the parser and hands it each argument as one report in hex digits.
using System;
using OpenTabletDriver.Plugin.Tablet;
using TabletEarsCat.OTD;

IReportParser<IDeviceReport> parser = new TiltReportParser();
foreach (var hex in args)
{
    var report = parser.Parse(Convert.FromHexString(hex));
    var line = $"{report.GetType().Name}: {report.Raw.Length} bytes";
    if (report is TabletReport tablet)
        line += $", position {tablet.Position}";
    if (report is TiltTabletReport tilt)
        line += $", tilt {tilt.Tilt}";
    if (report is IAuxReport aux)
        line += $", aux buttons {string.Join(' ', aux.AuxButtons)}";
    Console.WriteLine(line);
}
