/*
 * Local aux button report used when no verified built-in parser exists; it keeps the raw bytes and
 * reads four buttons from the low bits of byte[4].
 */
using System;
using OpenTabletDriver.Plugin.Tablet;

#nullable enable

namespace TabletEarsCat.OTD;

public sealed class AuxReport : IAuxReport, IDeviceReport
{
    public AuxReport()
    {
        Raw = Array.Empty<byte>();
        AuxButtons = new bool[4];
    }

    public AuxReport(byte[] data)
    {
        Raw = data ?? Array.Empty<byte>();
        AuxButtons = new bool[4];

        // Reports of four bytes or fewer leave every button false.
        if (Raw.Length > 4)
        {
            for (int i = 0; i < AuxButtons.Length; i++)
            {
                // Mask bits 0-3 of byte[4] map to aux buttons 1-4.
                AuxButtons[i] = (Raw[4] & (1 << i)) != 0;
            }
        }
    }

    public bool[] AuxButtons { get; set; }

    public byte[] Raw { get; set; }
}
