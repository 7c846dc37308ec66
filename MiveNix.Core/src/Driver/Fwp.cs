/*
 * Declares the Windows Filtering Platform and IP helper entry points and the structs they take, so
 * that other code can open a filtering engine session, add or delete providers, sublayers and
 * filters inside transactions, and turn status codes into text. The structs carry no layout
 * attributes, so they rely on the default sequential layout of C# structs to match the native
 * field order. Every status-returning import gives a uint, which compares directly with the error
 * constants and with Describe.
 */
using System;
using System.Runtime.InteropServices;

namespace MiveNix.Core.Driver;

//   https://learn.microsoft.com/windows/win32/fwp/
// Windows Filtering Platform interop.

internal static class Fwp
{
    // Layers
    public static readonly Guid LayerAleAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    /// <summary>
    /// The V4 and V6 connect layers are separate, so a rule meant to cover both address families
    /// needs one filter per layer.
    /// </summary>
    public static readonly Guid LayerAleAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");

    // Conditions
    public static readonly Guid ConditionIpRemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static readonly Guid ConditionIpLocalAddress = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
    public static readonly Guid ConditionIpRemotePort = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    public static readonly Guid ConditionIpLocalPort = new("0c1ba1af-5765-453f-af22-a8f791ac775b");
    public static readonly Guid ConditionIpProtocol = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    public static readonly Guid ConditionIpLocalInterface = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    public static readonly Guid ConditionAleAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

    public struct DisplayData
    {
        public IntPtr Name;
        public IntPtr Description;
    }

    public struct ByteBlob
    {
        /// <summary>
        /// Number of bytes at Data; the struct only points to the buffer, so the caller keeps that
        /// memory alive for the whole native call.
        /// </summary>
        public uint Size;
        public IntPtr Data;
    }

    /// <summary>
    /// Passed by ref to the first FwpmEngineOpen0 overload; setting SessionFlagDynamic in Flags
    /// makes objects added in the session go away when the engine handle is closed.
    /// </summary>
    public struct Session
    {
        public Guid Key;

        public DisplayData DisplayData;
        public uint Flags;
        public uint TxnWaitTimeoutInMSec;
        public uint ProcessId;
        public IntPtr Sid;
        public IntPtr Username;
        /// <summary>
        /// An int, not a bool, so that it stays four bytes wide to match the native BOOL.
        /// </summary>
        public int KernelMode;
    }

    public struct SubLayer
    {
        public Guid Key;
        public DisplayData DisplayData;
        public uint Flags;
        public IntPtr ProviderKey;
        public ByteBlob ProviderData;
        public ushort Weight;
    }

    public struct FilterCondition
    {
        public Guid FieldKey;
        public int MatchType;
        /// <summary>
        /// For an address mask or byte blob, the Type field holds the matching DataType constant
        /// and Data holds a pointer rather than the value itself.
        /// </summary>
        public Value ConditionValue;
    }

    /// <summary>
    /// Two ulongs span 16 bytes, which is enough room for the largest member of the native context
    /// union it stands in for.
    /// </summary>
    public struct ContextUnion
    {
        public ulong Low;
        public ulong High;
    }

    public struct Provider
    {
        public Guid Key;
        public DisplayData DisplayData;
        public uint Flags;
        public ByteBlob ProviderData;
        public IntPtr ServiceName;
    }

    public struct Value
    {
        public int Type;
        /// <summary>
        /// A ulong holds either a small scalar, such as a UINT64 interface LUID, or a pointer,
        /// which is why pointer-typed values still fit.
        /// </summary>
        public ulong Data;
    }

    public struct Action
    {
        public uint Type;
        public Guid FilterType;
    }

    public struct Filter
    {
        public Guid Key;

        public DisplayData DisplayData;
        public uint Flags;
        public IntPtr ProviderKey;
        public ByteBlob ProviderData;
        public Guid LayerKey;
        public Guid SubLayerKey;
        public Value Weight;
        /// <summary>
        /// Must equal the number of FilterCondition elements in the unmanaged array that Conditions
        /// points to.
        /// </summary>
        public uint NumConditions;
        public IntPtr Conditions;
        public Action Action;
        public ContextUnion Context;
        /// <summary>
        /// Reserved, FilterId and EffectiveWeight are left at their defaults on input;
        /// FwpmFilterAdd0 reports the new id through its out parameter.
        /// </summary>
        public IntPtr Reserved;
        public ulong FilterId;
        public Value EffectiveWeight;
    }

    public const int DataTypeUint8 = 1;
    public const int DataTypeUint16 = 2;
    public const int DataTypeUint32 = 3;
    public const int DataTypeUint64 = 4;
    public const int DataTypeByteBlob = 12;
    public const int DataTypeV4AddrMask = 256;
    public const int DataTypeV6AddrMask = 257;
    public const int MatchEqual = 0;
    public const uint ActionBlock = 0x1001;
    public const uint ActionPermit = 0x1002;
    public const uint SessionFlagDynamic = 1;
    public const uint RpcAuthnWinNt = 10;
    /// <summary>
    /// These codes let callers treat "already exists" on add, or "not found" on delete, as outcomes
    /// that can be expected rather than as failures.
    /// </summary>
    public const uint ErrorAlreadyExists = 0x80320009;
    public const uint ErrorFilterNotFound = 0x80320003;
    public const uint ErrorSubLayerNotFound = 0x80320007;
    public const uint ErrorProviderNotFound = 0x80320005;
    public const uint ErrorInUse = 0x8032000A;

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, ref Session session, out IntPtr engineHandle);

    /// <summary>
    /// The IntPtr overload lets callers pass IntPtr.Zero instead of a Session struct, which opens
    /// the engine with default session settings.
    /// </summary>
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, IntPtr session, out IntPtr engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmEngineClose0(IntPtr engineHandle);

    /// <summary>
    /// Adds made after Begin take effect only on Commit; after a failed step, Abort discards all of
    /// them.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmProviderAdd0(IntPtr engineHandle, ref Provider provider, IntPtr securityDescriptor);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmProviderDeleteByKey0(IntPtr engineHandle, ref Guid key);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref SubLayer subLayer, IntPtr securityDescriptor);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmSubLayerDeleteByKey0(IntPtr engineHandle, ref Guid key);

    /// <summary>
    /// The returned pointer is native memory and must be released with FwpmFreeMemory0.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmSubLayerGetByKey0(IntPtr engineHandle, ref Guid key, out IntPtr subLayer);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref Filter filter, IntPtr securityDescriptor, out ulong filterId);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmFilterDeleteByKey0(IntPtr engineHandle, ref Guid key);

    /// <summary>
    /// Takes the pointer by ref so that the library can clear the caller's variable after freeing
    /// the memory.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern void FwpmFreeMemory0(ref IntPtr memory);

    /// <summary>
    /// Returns a byte blob allocated by the library, which is also released with FwpmFreeMemory0.
    /// </summary>
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint ConvertInterfaceAliasToLuid(string interfaceAlias, out ulong interfaceLuid);

    /// <summary>
    /// Known codes map to fixed text, and anything else falls through to eight-digit hex; for
    /// example, 5 gives "0x00000005".
    /// </summary>
    public static string Describe(uint code) => code switch
    {
        0 => "успешно",
        0x8007_0005 => "нет прав администратора (ERROR_ACCESS_DENIED)",
        0x8007_0057 => "E_INVALIDARG",
        ErrorFilterNotFound => "FWP_E_FILTER_NOT_FOUND",
        ErrorProviderNotFound => "FWP_E_PROVIDER_NOT_FOUND",
        ErrorSubLayerNotFound => "FWP_E_SUBLAYER_NOT_FOUND",
        ErrorAlreadyExists => "FWP_E_ALREADY_EXISTS",
        ErrorInUse => "FWP_E_IN_USE",
        _ => "0x" + code.ToString("X8"),
    };
}
