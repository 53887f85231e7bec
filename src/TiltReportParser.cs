/*
 * Sorts raw tablet reports by their second byte into out-of-range, aux button, basic and tilt
 * reports, and adds eighth-unit position detail to one 12-byte form. Aux reports use the driver's
 * own report type, found by reflection and compiled into a delegate, but only after that delegate
 * passes three button-mask probes; otherwise the local AuxReport is built. The compiled delegate
 * and the assembly count of the last failed search are static and shared by all instances. Both
 * are read and written with Volatile, so concurrent callers see a finished delegate.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Linq.Expressions;
using System.Numerics;
using OpenTabletDriver.Plugin.Tablet;

#nullable enable

namespace TabletEarsCat.OTD;

public sealed class TiltReportParser : IReportParser<IDeviceReport>
{
    // Cache for the built-in UCLogic factory - compiled once, invoked as a delegate (no MethodInfo.Invoke)
    private static Func<byte[], IDeviceReport>? _builtinAuxFactory;
    /// <summary>
    /// Set only after a search that finds nothing, so a later search runs only once the number of
    /// loaded assemblies has changed.
    /// </summary>
    private static int _lastAssemblyCount;

    static TiltReportParser()
    {
        // Pre-resolve if possible (harmless - lazy fallback in Parse handles the rest).
        TryResolveBuiltinAuxFactory();
    }

    public IDeviceReport Parse(byte[] data)
    {
        // Too short to hold the status byte, so it is wrapped as a plain report; null becomes an
        // empty array, so the constructor never receives null.
        if (data == null || data.Length < 2)
            return new DeviceReport(data ?? Array.Empty<byte>());

        // byte[1] == 0xc0 marks an out-of-range report.
        if (data[1] == 0xc0)
            return new OutOfRangeReport(data);

        // Bit 6 marks an aux button report.
        if ((data[1] & 0b0100_0000) != 0)
        {
            // 0xc0 also has bit 6 set, so the out-of-range test above must stay before this
            // branch.
            var factory = GetBuiltinAuxFactory();
            // Only reports of at least six bytes go to the built-in type; shorter aux reports use
            // AuxReport, which reads buttons only when byte[4] exists.
            if (factory != null && data.Length >= 6)
            {
                return factory(data);
            }
            // Built-in parser could not be created: fall back to the local aux report.
            return new AuxReport(data);
        }

        // Non-aux reports of 8 to 11 bytes become a basic TabletReport, and anything shorter
        // becomes a plain DeviceReport.
        if (data.Length < 12)
        {
            if (data.Length >= 8)
                return new TabletReport(data);
            return new DeviceReport(data);
        }

        var report = new TiltTabletReport(data, false, true);
        // 12-byte report with bit 7 set and bit 6 clear: add the sub-unit remainder from byte[8] and byte[9]
        // to the position, unless the coordinate is already at its maximum.
        if (data.Length == 12 && data[0] == 8 && (data[1] & 0b1100_0000) == 0b1000_0000
            && data[8] <= 7 && data[9] <= 7)
        {
            var posX = report.Position.X;
            var posY = report.Position.Y;
            // Each remainder (0 to 7, times 0.125) is added only below the maxima 33020 and 20320,
            // or at a maximum when that axis's remainder is zero, so the result never exceeds the
            // maximum; for example, X 100 with byte[8] 3 gives 100.375.
            if (posX <= 33020f && posY <= 20320f && (posX < 33020f || data[8] == 0) && (posY < 20320f || data[9] == 0))
            {
                report.Position = new Vector2(posX + data[8] * 0.125f, posY + data[9] * 0.125f);
            }
        }
        return report;
    }

    private static Func<byte[], IDeviceReport>? GetBuiltinAuxFactory()
    {
        // Only rescan when the number of loaded assemblies has changed since the last failed attempt.
        var cacheHit = Volatile.Read(ref _builtinAuxFactory);
        if (cacheHit != null)
            return cacheHit;
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        // Same count as the last failed search, so the search is skipped and Parse falls back to
        // AuxReport.
        if (assemblies.Length == Volatile.Read(ref _lastAssemblyCount))
        {
            return null;
        }

        return TryResolveBuiltinAuxFactory(assemblies);
    }

    /// <summary>
    /// Checks the assembly-qualified name, then every loaded assembly, and caches the first type
    /// that compiles and passes the probes. An exception returns null without recording the count,
    /// so the next aux report searches again.
    /// </summary>
    private static Func<byte[], IDeviceReport>? TryResolveBuiltinAuxFactory(Assembly[]? assemblies = null)
    {
        try
        {
            // Fast path: try the assembly-qualified name first
            var knownType = Type.GetType("OpenTabletDriver.Configurations.Parsers.UCLogic.UCLogicAuxReport, OpenTabletDriver.Configurations", throwOnError: false);
            var compiled = TryCompileVerifiedAuxFactory(knownType);
            if (compiled != null)
            {
                Volatile.Write(ref _builtinAuxFactory, compiled);
                return compiled;
            }

            assemblies ??= AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in assemblies)
            {
                var t = asm.GetType("OpenTabletDriver.Configurations.Parsers.UCLogic.UCLogicAuxReport", throwOnError: false);
                compiled = TryCompileVerifiedAuxFactory(t);
                if (compiled != null)
                {
                    Volatile.Write(ref _builtinAuxFactory, compiled);
                    return compiled;
                }
            }
            Volatile.Write(ref _lastAssemblyCount, assemblies.Length);
        }
        catch
        {
        }
        return null;
    }

    private static Func<byte[], IDeviceReport>? TryCompileVerifiedAuxFactory(Type? t)
    {
        // Accepts only a public, concrete IAuxReport type that also has a public byte[]
        // constructor.
        if (t is null || !t.IsPublic || t.IsAbstract || !typeof(IAuxReport).IsAssignableFrom(t))
        {
            return null;
        }

        var ctor = t.GetConstructor(new[] { typeof(byte[]) });
        if (ctor is null)
        {
            return null;
        }

        var dataParam = Expression.Parameter(typeof(byte[]), "data");
        var newExpr = Expression.New(ctor, dataParam);
        // Compiles data => (IDeviceReport)new T(data), so each aux report avoids reflective
        // invocation.
        var factory = Expression.Lambda<Func<byte[], IDeviceReport>>(Expression.Convert(newExpr, typeof(IDeviceReport)), dataParam).Compile();

        // Verify that the mask bits map to the expected aux buttons, in both polarities and with no bits set.
        if (!VerifyAuxProbe(factory, mask: 0x05, b0: true, b1: false, b2: true, b3: false)
            || !VerifyAuxProbe(factory, mask: 0x0A, b0: false, b1: true, b2: false, b3: true)
            || !VerifyAuxProbe(factory, mask: 0x00, b0: false, b1: false, b2: false, b3: false))
        {
            // Any failed probe rejects the type, so aux reports keep using the local AuxReport.
            return null;
        }

        return factory;
    }

    private static bool VerifyAuxProbe(Func<byte[], IDeviceReport> factory, byte mask, bool b0, bool b1, bool b2, bool b3)
    {
        // 12-byte probe report with the button mask at byte[4].
        var probeData = new byte[] { 0x08, 0xE0, 0x01, 0x01, mask, 0, 0, 0, 0, 0, 0, 0 };
        // The probe fails if the result is not an IAuxReport or has fewer than four buttons. For
        // example, mask 0x05 must give buttons 0 and 2 pressed and buttons 1 and 3 released.
        if (factory(probeData) is not IAuxReport probe || probe.AuxButtons is null || probe.AuxButtons.Length < 4)
        {
            return false;
        }
        return probe.AuxButtons[0] == b0 && probe.AuxButtons[1] == b1 && probe.AuxButtons[2] == b2 && probe.AuxButtons[3] == b3;
    }
}
