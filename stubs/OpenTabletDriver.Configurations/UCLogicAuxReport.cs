/*
 * Stand-in for OpenTabletDriver's own configurations assembly, which can't be had here: its aux
 * report type alone, reading the four aux buttons from bits 0-3 of byte[4].
 */
using OpenTabletDriver.Plugin.Tablet;

namespace OpenTabletDriver.Configurations.Parsers.UCLogic;

public class UCLogicAuxReport : IAuxReport, IDeviceReport
{
    public UCLogicAuxReport(byte[] report)
    {
        Raw = report;
        AuxButtons = new bool[4];
        for (int i = 0; i < AuxButtons.Length; i++)
            AuxButtons[i] = (report[4] & (1 << i)) != 0;
    }

    public bool[] AuxButtons { get; set; }

    public byte[] Raw { get; set; }
}
