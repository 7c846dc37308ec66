using System.Runtime.InteropServices;
using System.Security.Principal;
using MiveNix.Core.Driver;

namespace MiveNix.Core.Platform;

/// <summary>
/// The kill switch's hands in the Windows Filtering Platform: places the filters
/// <see cref="LeakGuardPlan.Build"/> makes under our provider and sublayer, tells whether they are
/// in the system, and takes them all away again.
/// </summary>
public sealed class LeakGuard : IDisposable
{
    private readonly Action<string> log;
    private readonly bool dynamic;
    private readonly object gate = new();
    private IntPtr engine;

    /// <param name="log">Where the guard tells what it did.</param>
    /// <param name="dynamic">
    /// <c>true</c>: a dynamic session, the filters vanish with the engine handle or the process.
    /// <c>false</c>: the filters stay in the system until <see cref="Release"/>, so a crash keeps
    /// the internet closed and the next launch finds and adopts them.
    /// </param>
    public LeakGuard(Action<string> log, bool dynamic)
    {
        this.log = log;
        this.dynamic = dynamic;
    }

    /// <summary>Whether the process runs as administrator, which the filtering engine requires.
    /// Mono on Linux answers the same question for root.</summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>LUID of the adapter with this alias; 0 when there is none.</summary>
    public static ulong TunnelLuid(string alias)
        => Fwp.ConvertInterfaceAliasToLuid(alias, out var luid) == 0 ? luid : 0;

    /// <summary>Whether our sublayer, and so our filters, is in the system now.</summary>
    public bool IsActive()
    {
        lock (gate)
        {
            var key = LeakGuardPlan.SubLayerKey;
            var code = Fwp.FwpmSubLayerGetByKey0(Engine(), ref key, out var subLayer);
            if (code == Fwp.ErrorSubLayerNotFound) { return false; }
            Check(code, "чтение подуровня");
            Fwp.FwpmFreeMemory0(ref subLayer);
            return true;
        }
    }

    /// <summary>Replaces our filters with the ones built from <paramref name="rules"/>, in one transaction.</summary>
    public void Apply(GuardRules rules)
    {
        var filters = LeakGuardPlan.Build(rules);
        lock (gate)
        {
            var handle = Engine();
            using var memory = new Allocations();
            Transaction(handle, () =>
            {
                var provider = new Fwp.Provider
                {
                    Key = LeakGuardPlan.ProviderKey,
                    DisplayData = memory.Display("MiveNix", "Защита от утечек"),
                };
                var code = Fwp.FwpmProviderAdd0(handle, ref provider, IntPtr.Zero);
                if (code != Fwp.ErrorAlreadyExists) { Check(code, "добавление поставщика"); }

                var subLayer = new Fwp.SubLayer
                {
                    Key = LeakGuardPlan.SubLayerKey,
                    DisplayData = memory.Display("MiveNix", "Фильтры защиты от утечек"),
                    ProviderKey = memory.Key(LeakGuardPlan.ProviderKey),
                    Weight = ushort.MaxValue,
                };
                code = Fwp.FwpmSubLayerAdd0(handle, ref subLayer, IntPtr.Zero);
                if (code != Fwp.ErrorAlreadyExists) { Check(code, "добавление подуровня"); }

                RemoveFilters(handle);
                foreach (var f in filters) { AddFilter(handle, f, memory); }
            });
        }
        log($"защита от утечек: поставлено фильтров: {filters.Count}");
    }

    /// <summary>Removes every filter of ours, then the sublayer and the provider.</summary>
    public void Release()
    {
        lock (gate)
        {
            var handle = Engine();
            Transaction(handle, () =>
            {
                RemoveFilters(handle);
                var subLayer = LeakGuardPlan.SubLayerKey;
                var code = Fwp.FwpmSubLayerDeleteByKey0(handle, ref subLayer);
                if (code != Fwp.ErrorSubLayerNotFound) { Check(code, "удаление подуровня"); }
                var provider = LeakGuardPlan.ProviderKey;
                code = Fwp.FwpmProviderDeleteByKey0(handle, ref provider);
                if (code != Fwp.ErrorProviderNotFound) { Check(code, "удаление поставщика"); }
            });
        }
        log("защита от утечек: фильтры сняты");
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (engine == IntPtr.Zero) { return; }
            Fwp.FwpmEngineClose0(engine);
            engine = IntPtr.Zero;
        }
    }

    /// <summary>Opens the engine on first use and keeps it: a dynamic session lives as long as its handle.</summary>
    private IntPtr Engine()
    {
        if (engine != IntPtr.Zero) { return engine; }
        uint code;
        if (dynamic)
        {
            var session = new Fwp.Session { Flags = Fwp.SessionFlagDynamic };
            code = Fwp.FwpmEngineOpen0(null!, Fwp.RpcAuthnWinNt, IntPtr.Zero, ref session, out engine);
        }
        else
        {
            code = Fwp.FwpmEngineOpen0(null!, Fwp.RpcAuthnWinNt, IntPtr.Zero, IntPtr.Zero, out engine);
        }
        if (code != 0) { engine = IntPtr.Zero; }
        Check(code, "открытие фильтрующей платформы");
        return engine;
    }

    private static void Transaction(IntPtr handle, Action body)
    {
        Check(Fwp.FwpmTransactionBegin0(handle, 0), "начало транзакции");
        try
        {
            body();
            Check(Fwp.FwpmTransactionCommit0(handle), "фиксация транзакции");
        }
        catch
        {
            Fwp.FwpmTransactionAbort0(handle);
            throw;
        }
    }

    /// <summary>Deletes every filter the plan can name, present or not.</summary>
    private static void RemoveFilters(IntPtr handle)
    {
        foreach (var name in LeakGuardPlan.AllNames())
        {
            var key = LeakGuardPlan.KeyOf(name);
            var code = Fwp.FwpmFilterDeleteByKey0(handle, ref key);
            if (code != Fwp.ErrorFilterNotFound) { Check(code, "удаление фильтра " + name); }
        }
    }

    private static void AddFilter(IntPtr handle, GuardFilter f, Allocations memory)
    {
        var size = Marshal.SizeOf<Fwp.FilterCondition>();
        var conditions = f.Conditions.Count == 0 ? IntPtr.Zero : memory.Alloc(size * f.Conditions.Count);
        for (var i = 0; i < f.Conditions.Count; i++)
        {
            Marshal.StructureToPtr(Condition(f.Conditions[i], memory), conditions + i * size, false);
        }

        var filter = new Fwp.Filter
        {
            Key = LeakGuardPlan.KeyOf(f.Key),
            DisplayData = memory.Display("MiveNix " + f.Key, null),
            ProviderKey = memory.Key(LeakGuardPlan.ProviderKey),
            LayerKey = f.V6 ? Fwp.LayerAleAuthConnectV6 : Fwp.LayerAleAuthConnectV4,
            SubLayerKey = LeakGuardPlan.SubLayerKey,
            Weight = new Fwp.Value { Type = Fwp.DataTypeUint8, Data = f.Tier },
            NumConditions = (uint)f.Conditions.Count,
            Conditions = conditions,
            Action = new Fwp.Action { Type = f.Permit ? Fwp.ActionPermit : Fwp.ActionBlock },
        };
        Check(Fwp.FwpmFilterAdd0(handle, ref filter, IntPtr.Zero, out _), "добавление фильтра " + f.Key);
    }

    private static Fwp.FilterCondition Condition(GuardCondition c, Allocations memory)
    {
        var (field, value) = c switch
        {
            GuardCondition.Application a => (Fwp.ConditionAleAppId,
                new Fwp.Value { Type = Fwp.DataTypeByteBlob, Data = memory.AppId(a.Path) }),
            GuardCondition.Interface i => (Fwp.ConditionIpLocalInterface,
                new Fwp.Value { Type = Fwp.DataTypeUint64, Data = memory.UInt64(i.Luid) }),
            GuardCondition.Protocol p => (Fwp.ConditionIpProtocol,
                new Fwp.Value { Type = Fwp.DataTypeUint8, Data = p.Number }),
            GuardCondition.Port p => (p.Remote ? Fwp.ConditionIpRemotePort : Fwp.ConditionIpLocalPort,
                new Fwp.Value { Type = Fwp.DataTypeUint16, Data = p.Number }),
            GuardCondition.Address a => (a.Remote ? Fwp.ConditionIpRemoteAddress : Fwp.ConditionIpLocalAddress,
                a.Bytes.Length == 4
                    ? new Fwp.Value { Type = Fwp.DataTypeV4AddrMask, Data = memory.V4(a.Bytes, a.Prefix) }
                    : new Fwp.Value { Type = Fwp.DataTypeV6AddrMask, Data = memory.V6(a.Bytes, a.Prefix) }),
            _ => throw new ArgumentException("неизвестное условие фильтра: " + c),
        };
        return new Fwp.FilterCondition { FieldKey = field, MatchType = Fwp.MatchEqual, ConditionValue = value };
    }

    private static void Check(uint code, string what)
    {
        if (code != 0) { throw new InvalidOperationException($"{what}: {Fwp.Describe(code)}"); }
    }

    /// <summary>Native memory a call is handed; freed once the transaction is over.</summary>
    private sealed class Allocations : IDisposable
    {
        private readonly List<IntPtr> ours = new();
        private readonly List<IntPtr> engines = new();

        public IntPtr Alloc(int size)
        {
            var p = Marshal.AllocHGlobal(size);
            ours.Add(p);
            return p;
        }

        public Fwp.DisplayData Display(string name, string? description)
        {
            var d = new Fwp.DisplayData { Name = Marshal.StringToHGlobalUni(name) };
            ours.Add(d.Name);
            if (description is not null)
            {
                d.Description = Marshal.StringToHGlobalUni(description);
                ours.Add(d.Description);
            }
            return d;
        }

        public IntPtr Key(Guid key)
        {
            var p = Alloc(16);
            Marshal.Copy(key.ToByteArray(), 0, p, 16);
            return p;
        }

        /// <summary>FWP_UINT64 is passed by pointer.</summary>
        public ulong UInt64(ulong value)
        {
            var p = Alloc(8);
            Marshal.WriteInt64(p, (long)value);
            return (ulong)p.ToInt64();
        }

        /// <summary>FWP_V4_ADDR_AND_MASK: address and mask in host order.</summary>
        public ulong V4(byte[] bytes, int prefix)
        {
            var p = Alloc(8);
            var address = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            Marshal.WriteInt32(p, (int)address);
            Marshal.WriteInt32(p, 4, (int)mask);
            return (ulong)p.ToInt64();
        }

        /// <summary>FWP_V6_ADDR_AND_MASK: sixteen address bytes and the prefix length.</summary>
        public ulong V6(byte[] bytes, int prefix)
        {
            var p = Alloc(17);
            Marshal.Copy(bytes, 0, p, 16);
            Marshal.WriteByte(p, 16, (byte)prefix);
            return (ulong)p.ToInt64();
        }

        /// <summary>The engine's app id of a program: a byte blob the engine allocates.</summary>
        public ulong AppId(string path)
        {
            Check(Fwp.FwpmGetAppIdFromFileName0(path, out var blob), "app id для " + path);
            engines.Add(blob);
            return (ulong)blob.ToInt64();
        }

        public void Dispose()
        {
            foreach (var p in ours) { Marshal.FreeHGlobal(p); }
            for (var i = 0; i < engines.Count; i++)
            {
                var p = engines[i];
                Fwp.FwpmFreeMemory0(ref p);
            }
        }
    }
}
