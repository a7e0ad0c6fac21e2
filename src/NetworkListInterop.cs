/*
 * Declares COM interop for the Windows Network List Manager, so managed code can create the
 * manager and query its networks. Constructing the ComImport class NetworkListManager makes the
 * runtime create the COM object by its class GUID. The query methods return IEnumerable wrappers
 * over COM collections, and INetworkItem.GetNetwork hands back an INetworkInfo with name, category
 * and connectivity. No member has a managed body.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Drarerio.BBus.Core.Networking;

/// <summary>
/// The GUID is the interface ID used when a COM object is cast to this type. As a dual interface,
/// its members map to vtable slots in declared order, so reordering or inserting members would call
/// the wrong native method.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
internal interface INetworkInfo
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetDisplayName();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void SetName([In][MarshalAs(UnmanagedType.BStr)] string p0);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetDescription();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void SetDescription([In][MarshalAs(UnmanagedType.BStr)] string p0);

    [MethodImpl(MethodImplOptions.InternalCall)]
    Guid GetNetworkId();

    [MethodImpl(MethodImplOptions.InternalCall)]
    object GetConnectionObject();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IEnumerable GetNetworkConnections();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetTime(out uint p0, out uint p1, out uint p2, out uint p3);

    bool IsConnected
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }

    bool IsInternetAvailable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }

    [MethodImpl(MethodImplOptions.InternalCall)]
    object GetConnectivity();

    /// <summary>
    /// The category comes back as an integer read as NetworkCategory, so the enum values must match
    /// the native ones.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    NetworkCategory GetCategory();
}

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
internal interface INetworkItem
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Interface)]
    INetworkInfo GetNetwork();

    bool IsReachable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }

    bool IsTrusted
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }

    [MethodImpl(MethodImplOptions.InternalCall)]
    object GetConnectivity();

    [MethodImpl(MethodImplOptions.InternalCall)]
    Guid GetNetworkGuid();

    [MethodImpl(MethodImplOptions.InternalCall)]
    Guid GetNetworkInstanceId();
}

[ComImport]
[Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
internal interface INetworkListQuery
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IEnumerable GetNetworksByConnectivity([In] NetworkConnectivityLevels p0);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IEnumerable GetAllNetworks();

    bool IsLanConnected
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }

    bool IsNetworkAvailable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }
}

/// <summary>
/// This GUID is the class ID, and new NetworkListManager() creates the COM object through it rather
/// than running a managed constructor.
/// </summary>
[ComImport]
[ClassInterface(ClassInterfaceType.None)]
[Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
[ComSourceInterfaces("Microsoft.Windows.NetworkList.Internal.INetworkEvents\0Microsoft.Windows.NetworkList.Internal.INetworkConnectionEvents\0Microsoft.Windows.NetworkList.Internal.INetworkListManagerEvents")]
[TypeLibType(TypeLibTypeFlags.FCanCreate)]
internal class NetworkListManager : INetworkListQuery
{
    /// <summary>
    /// The DispId values are the dispatch IDs used when a member is invoked late-bound through
    /// IDispatch.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(3)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public virtual extern IEnumerable GetAllNetworks();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public virtual extern IEnumerable GetNetworksByConnectivity([In] NetworkConnectivityLevels p0);

    /// <summary>
    /// The authenticated and private checks exist only on the class, not on INetworkListQuery, so
    /// calling them needs a NetworkListManager reference.
    /// </summary>
    [DispId(6)]
    public virtual extern bool IsNetworkAuthenticated
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        get;
    }

    [DispId(5)]
    public virtual extern bool IsNetworkPrivate
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        get;
    }

    /// <summary>
    /// These are explicit implementations, so IsLanConnected and IsNetworkAvailable are reachable
    /// only through an INetworkListQuery reference.
    /// </summary>
    extern bool INetworkListQuery.IsLanConnected
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }

    extern bool INetworkListQuery.IsNetworkAvailable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;
    }
}
