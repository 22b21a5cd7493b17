using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.Storage.CloudFilters;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Telemetry;

namespace NorvoNo.Interop.CldApi;

/// <summary>
/// Production implementation of ICldApiClient using Windows CldAPI with CsWin32 native interop.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class CldApiClient : ICldApiClient, IAsyncDisposable
{
    // Class-level connection registry for static callbacks
    private static readonly ConcurrentDictionary<ulong, ConnectionState> s_connections = new();

    /// <summary>
    /// Holds handler + callback delegates kept alive by a GC handle that is freed on disconnect.
    /// </summary>
    private sealed class ConnectionState
    {
        /// <summary>
        /// Callback target for every notification on this connection; it is called on native
        /// callback threads and must not let exceptions escape the thunks.
        /// </summary>
        public CfCallbackHandler Handler { get; }
        public GCHandle DelegateHandle { get; }
        /// <summary>
        /// Delegates whose function pointers were registered with cldapi; they must stay reachable
        /// for as long as the connection exists.
        /// </summary>
        public CF_CALLBACK[] DelegateRefs { get; }

        public ConnectionState(CfCallbackHandler handler, GCHandle delegateHandle, CF_CALLBACK[] delegateRefs)
        {
            Handler = handler;
            DelegateHandle = delegateHandle;
            DelegateRefs = delegateRefs;
        }
    }
    private readonly ILogger<CldApiClient> _logger;

    /// <summary>
    /// Connections made by this instance; each is also in the class-level dictionary, where the
    /// unmanaged callback thunks look up handlers by connection key.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, ConnectionState> _connections = new();

    // Native P/Invoke: CfConnectSyncRoot
    [DllImport("cldapi.dll", EntryPoint = "CfConnectSyncRoot", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    private static extern unsafe int CfConnectSyncRootNative(
        [MarshalAs(UnmanagedType.LPWStr)] string syncRootPath,
        CF_CALLBACK_REGISTRATION_NATIVE* callbackTable,
        void* callbackContext,
        uint connectFlags,
        CF_CONNECTION_KEY* connectionKey);

    /// <summary>
    /// Sequential layout with an int followed by a pointer-sized field gives the native
    /// CF_CALLBACK_REGISTRATION shape, including the padding before the pointer on 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CF_CALLBACK_REGISTRATION_NATIVE
    {
        public int Type;
        public nint Callback;  // function pointer
    }

    // Native P/Invoke: CfGetSyncRootInfoByPath — diagnostic to retrieve sync root details
    [DllImport("cldapi.dll", EntryPoint = "CfGetSyncRootInfoByPath", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    private static extern unsafe int CfGetSyncRootInfoByPathNative(
        [MarshalAs(UnmanagedType.LPWStr)] string filePath,
        int infoClass,  // CF_SYNC_ROOT_INFO_CLASS: 0 = CF_SYNC_ROOT_INFO_BASIC
        void* infoBuffer,
        uint infoBufferLength,
        uint* returnedLength);

    // Native P/Invoke: CreateFileW — used to obtain a valid file handle for CfSetPinState.
    // Returns a SafeFileHandle; do NOT use Marshal.GetLastPInvokeError
    // to determine success — the SafeHandle is the authoritative validity signal.
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    public CldApiClient(ILogger<CldApiClient> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // Static callback thunks — must be static per P/Invoke rules.
    // Each looks up the connection key and dispatches to the registered handler.

    private static unsafe void OnFetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            // Callbacks run on cldapi threads, so the handler is found only through the connection
            // key; a key that has been disconnected, or is not yet registered, makes the callback
            // return without dispatching.
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.FetchData);
            var cbParams = CldApiMarshal.MapFetchDataParameters(parms);
            // Any exception thrown by the mapping or the handler is caught below, because an
            // exception must not cross back into native code.
            state.Handler(cbInfo, cbParams);
        }
        catch (Exception)
        {
            // Static callback — cannot propagate. CldAPI will time out and log the gap.
        }
    }

    private static unsafe void OnFetchPlaceholders(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.FetchPlaceholders);
            var cbParams = CldApiMarshal.MapFetchPlaceholdersParameters(parms);
            state.Handler(cbInfo, cbParams);
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnValidateData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.ValidateData);
            // ValidateData has no parameter mapping here, so the handler receives an all-null
            // parameter set and must not depend on parameters for this type.
            state.Handler(cbInfo, new CfCallbackParameters(null, null, null, null, null, null, null));
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnCancelFetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.CancelFetchData);
            // CancelFetchData likewise receives all-null parameters; the handler must identify the
            // transfer being cancelled from cbInfo alone.
            state.Handler(cbInfo, new CfCallbackParameters(null, null, null, null, null, null, null));
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnNotifyFileOpenCompletion(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.NotifyFileOpenCompletion);
            // Open completion carries no mapped parameters either.
            state.Handler(cbInfo, new CfCallbackParameters(null, null, null, null, null, null, null));
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnNotifyFileCloseCompletion(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.NotifyFileCloseCompletion);
            // Close, delete, rename, dehydrate and dehydrate-completion map their parameters from
            // both info and parms.
            var cbParams = CldApiMarshal.MapNotifyCloseParameters(info, parms);
            state.Handler(cbInfo, cbParams);
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnNotifyDelete(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.NotifyDelete);
            var cbParams = CldApiMarshal.MapNotifyDeleteParameters(info, parms);
            state.Handler(cbInfo, cbParams);
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnNotifyRename(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.NotifyRename);
            var cbParams = CldApiMarshal.MapNotifyRenameParameters(info, parms);
            state.Handler(cbInfo, cbParams);
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnNotifyDehydrate(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.NotifyDehydrate);
            var cbParams = CldApiMarshal.MapNotifyDehydrateParameters(info, parms);
            state.Handler(cbInfo, cbParams);
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    private static unsafe void OnNotifyDehydrateCompletion(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        try
        {
            var key = (ulong)info->ConnectionKey.Value;
            if (!s_connections.TryGetValue(key, out var state)) return;
            var cbInfo = CldApiMarshal.MapCallbackInfo(info, CfCallbackType.NotifyDehydrateCompletion);
            var cbParams = CldApiMarshal.MapNotifyDehydrateCompletionParameters(info, parms);
            state.Handler(cbInfo, cbParams);
        }
        catch (Exception)
        {
            // Static callback — cannot propagate.
        }
    }

    public unsafe Task<ulong> ConnectSyncRootAsync(string localPath, CfCallbackHandler callbackHandler, CancellationToken ct = default)
    {
        // Validation happens before any GC handle is allocated, so invalid arguments leave nothing
        // to free.
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentNullException.ThrowIfNull(callbackHandler);

        // Create static-lifetime callback delegates — these must not be GC'd while cldapi.dll holds them.
        // The GCHandle.Alloc on the array ensures the array itself stays alive.
        var delegateRefs = new CF_CALLBACK[]
        {
            new(OnFetchData),
            new(OnFetchPlaceholders),
            new(OnValidateData),
            new(OnCancelFetchData),
            new(OnNotifyFileOpenCompletion),
            new(OnNotifyFileCloseCompletion),
            new(OnNotifyDelete),
            new(OnNotifyRename),
            new(OnNotifyDehydrate),
            new(OnNotifyDehydrateCompletion),
        };
        // The array holds the only managed references to the ten delegates; this normal (not
        // pinned) handle keeps them reachable so the function pointers handed to cldapi.dll stay
        // callable until DisconnectSyncRootAsync frees it.
        var delegateHandle = GCHandle.Alloc(delegateRefs, GCHandleType.Normal);

        // Callback table: FETCH_DATA, FETCH_PLACEHOLDERS, VALIDATE_DATA, CANCEL_FETCH_DATA,
        // NOTIFY_FILE_OPEN_COMPLETION, NOTIFY_FILE_CLOSE_COMPLETION, NOTIFY_DELETE, NOTIFY_RENAME,
        // NOTIFY_DEHYDRATE, NOTIFY_DEHYDRATE_COMPLETION
        var nativeRegistrations = new CF_CALLBACK_REGISTRATION_NATIVE[]
        {
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA,                   Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[0]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS,           Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[1]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_VALIDATE_DATA,                Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[2]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA,            Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[3]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION,  Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[4]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION, Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[5]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE,                Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[6]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME,                Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[7]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE,             Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[8]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION,  Callback = Marshal.GetFunctionPointerForDelegate(delegateRefs[9]) },
            new() { Type = (int)CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE, Callback = IntPtr.Zero },
        };

        // Pin the native registration array for the call duration
        try
        {
            // Diagnostic: check sync root info before connecting to isolate the failure
            unsafe
            {
                // The 1024-byte stack buffer is used only to obtain an HRESULT and a length for
                // logging; its contents are never read, and a failure here does not stop the
                // connect attempt.
                var infoBuffer = stackalloc byte[1024];
                uint returnedLength = 0;
                int infoHr = CfGetSyncRootInfoByPathNative(localPath, (int)CF_SYNC_ROOT_INFO_CLASS.CF_SYNC_ROOT_INFO_BASIC, infoBuffer, 1024, &returnedLength);
                _logger.LogInformation("CldAPI: CfGetSyncRootInfoByPath HRESULT=0x{Hr:X8} returned={Bytes} for {PathHash}",
                    (uint)infoHr, returnedLength, TelemetryPii.SanitizePath(localPath));
            }

            // CF_CONNECT_FLAGS in cfapi.h:
            //   0x0002 = CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO
            //   0x0004 = CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH
            //   0x0008 = CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION
            uint cfConnectFlags = (uint)(CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO
                | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH
                | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION);
            // Written by CfConnectSyncRoot; it is read only after the HRESULT check below has
            // passed.
            CF_CONNECTION_KEY connectionKey = default;
            ulong keyValue;
            int connectHr;
            unsafe
            {
                // The registration array is pinned only for the duration of the call; cldapi
                // copies the table, while the delegates themselves stay alive through
                // delegateHandle.
                fixed (CF_CALLBACK_REGISTRATION_NATIVE* pRegistrations = nativeRegistrations)
                {
                    // The callback context is null because dispatch goes through the static
                    // registry keyed by connection key, not through a context pointer.
                    connectHr = CfConnectSyncRootNative(localPath, pRegistrations, null, cfConnectFlags, &connectionKey);
                }
            }
            _logger.LogInformation("CldAPI: CfConnectSyncRoot returned HRESULT 0x{Hr:X8} for path {PathHash}",
                (uint)connectHr, TelemetryPii.SanitizePath(localPath));
            // Throws on a failing HRESULT before the key is read or registered; the catch below
            // then frees the delegate handle, so a failed connect leaves no entry behind.
            Marshal.ThrowExceptionForHR(connectHr);
            keyValue = (ulong)connectionKey.Value;

            // From here on the ConnectionState owns delegateHandle, and DisconnectSyncRootAsync is
            // responsible for freeing it.
            var state = new ConnectionState(callbackHandler, delegateHandle, delegateRefs);
            _connections[keyValue] = state;
            // Callbacks that arrive between a successful connect and this point find no entry and
            // return without dispatching.
            s_connections[keyValue] = state;  // also register in class-level dict for static callbacks
            _logger.LogDebug("CldAPI: Connected sync root {PathHash} connectionHandle={ConnectionHandle}",
                TelemetryPii.SanitizePath(localPath), keyValue);
            return Task.FromResult(keyValue);
        }
        catch
        {
            // Only reached before ownership moves to the registry; once the state is registered,
            // nothing later in the try block can throw in a way that would free the handle twice.
            delegateHandle.Free();
            throw;
        }
    }

    public Task DisconnectSyncRootAsync(ulong connectionKey, CancellationToken ct = default)
    {
        // The connection key is rebuilt from the ulong that ConnectSyncRootAsync returned; the
        // same reinterpretation between ulong and long is used for every key in this file.
        var cfKey = new CF_CONNECTION_KEY();
        System.Runtime.CompilerServices.Unsafe.AsRef<long>(in cfKey.Value) = (long)connectionKey;

        // A failing disconnect is only logged; the registry entry and the delegate handle are
        // still released below, so callers cannot retry through this client.
        var hr = PInvoke.CfDisconnectSyncRoot(cfKey);
        if (hr.Value < 0)
        {
            _logger.LogWarning("CldAPI: CfDisconnectSyncRoot returned HRESULT {Hr:X8}",
                (uint)hr.Value);
        }
        // An unknown or already-removed key is tolerated, which makes a repeated disconnect a
        // logged no-op apart from the native call.
        if (_connections.TryRemove(connectionKey, out var removedState))
        {
            s_connections.TryRemove(connectionKey, out _);
            // Free the delegate array handle so the GC can reclaim it.
            if (removedState.DelegateHandle.IsAllocated)
                removedState.DelegateHandle.Free();
        }

        _logger.LogDebug("CldAPI: Disconnected sync root connectionHandle={ConnectionHandle}", connectionKey);
        return Task.CompletedTask;
    }

    public unsafe Task CreatePlaceholdersAsync(string parentPath, IReadOnlyList<PlaceholderCreateInfo> placeholders, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(placeholders);
        // An empty list returns before any native call, so cldapi is never asked to create zero
        // entries.
        if (placeholders.Count == 0)
            return Task.CompletedTask;

        int n = placeholders.Count;

        // Pinned allocations that must survive the CfCreatePlaceholders call.
        var nativePlaceholders = new CF_PLACEHOLDER_CREATE_INFO[n];
        // Every slot that was allocated is freed in the finally block; slots left unset when an
        // exception interrupts the loop report IsAllocated as false and are skipped.
        var pinnedHandles = new GCHandle[n];   // identity blobs; must stay pinned through the P/Invoke call
        var nameHandles = new GCHandle[n];     // relative file names; must stay pinned through the P/Invoke call

        try
        {
            for (int i = 0; i < n; i++)
            {
                var p = placeholders[i];

                // Serialize the item ID as the identity blob.
                var serialized = System.Text.Encoding.UTF8.GetBytes(
                    System.Text.Json.JsonSerializer.Serialize(new { id = p.ItemId, v = 1 }));

                // Pin the serialized blob so CfCreatePlaceholders can read it.
                pinnedHandles[i] = GCHandle.Alloc(serialized, GCHandleType.Pinned);

                // Pin a null-terminated UTF-16 character array for the relative filename.
                var nameChars = (p.WindowsName + "\0").ToCharArray();
                nameHandles[i] = GCHandle.Alloc(nameChars, GCHandleType.Pinned);

                nativePlaceholders[i].FileIdentity = (void*)pinnedHandles[i].AddrOfPinnedObject();
                nativePlaceholders[i].FileIdentityLength = (uint)serialized.Length;
                // Names are relative to parentPath; a WindowsName containing separators would
                // point into a subfolder.
                nativePlaceholders[i].RelativeFileName = (PCWSTR)(char*)nameHandles[i].AddrOfPinnedObject();
                // MARK_IN_SYNC: no background hydration dialog for new server-sourced files.
                nativePlaceholders[i].Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC;

                // FileAttributes: directory vs normal file.
                uint fileAttributes = (uint)(p.IsDirectory
                    ? FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY
                    : FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL);

                // Directories are always reported with size 0 whatever p.Size holds; all four
                // timestamps are converted to FILETIME through ToFileTime, which uses local-time
                // rules for DateTime values that are not UTC.
                nativePlaceholders[i].FsMetadata = new CF_FS_METADATA
                {
                    FileSize = p.IsDirectory ? 0 : p.Size,
                    BasicInfo = new Windows.Win32.Storage.FileSystem.FILE_BASIC_INFO
                    {
                        FileAttributes = fileAttributes,
                        CreationTime = p.ServerCreated.ToFileTime(),
                        LastWriteTime = p.ServerUpdated.ToFileTime(),
                        LastAccessTime = p.ServerUpdated.ToFileTime(),
                        ChangeTime = p.ServerUpdated.ToFileTime()
                    }
                };
            }

            // cldapi reports how many entries it processed; a shortfall is only logged and does
            // not throw.
            uint entriesProcessed = 0;
            // A failure before any entry was processed (e.g. a parent outside a connected sync
            // root) throws; failures of single entries show only as entriesProcessed below n.
            var createHr = PInvoke.CfCreatePlaceholders(
                parentPath,
                nativePlaceholders.AsSpan(),
                CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE,
                &entriesProcessed);
            if (createHr.Value < 0 && entriesProcessed == 0)
                Marshal.ThrowExceptionForHR(createHr.Value);

            // Log partial creation — transient conditions (ACL gaps, disk full)
            // can silently leave a directory partially populated with no error surface.
            if (entriesProcessed < (uint)n)
            {
                _logger.LogWarning(
                    "CldAPI: CreatePlaceholders created {Created}/{Total} in {PathHash}",
                    entriesProcessed, n, TelemetryPii.SanitizePath(parentPath));
            }
            else
            {
                _logger.LogDebug("CldAPI: Created {Count} placeholders in {PathHash}", n, TelemetryPii.SanitizePath(parentPath));
            }

            // Post-creation hook: reset the pin state of each created file placeholder to unspecified.
            // Best-effort: failures are logged at Debug and skipped.
            for (int i = 0; i < (int)entriesProcessed; i++)
            {
                if (!placeholders[i].IsDirectory)
                {
                    // The path is rebuilt from parentPath and the relative name, so it must match
                    // the file that was just created.
                    var fullPath = Path.Combine(parentPath, placeholders[i].WindowsName);
                    // Runs after creation while the name buffers are still pinned; errors here
                    // never fail the overall call.
                    try { RestorePinStateUnspecified(fullPath); }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "CldAPI: RestorePinState failed for {PathHash}",
                            TelemetryPii.SanitizePath(fullPath));
                    }
                }
            }
        }
        finally
        {
            for (int i = 0; i < n; i++)
            {
                // Freed only after CfCreatePlaceholders has returned, because cldapi reads the
                // blobs and names through raw pointers during the call.
                if (pinnedHandles[i].IsAllocated) pinnedHandles[i].Free();
                if (nameHandles[i].IsAllocated) nameHandles[i].Free();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs synchronously despite the Task return type; ct is not observed.
    /// </summary>
    public unsafe Task TransferDataAsync(CfCallbackInfo info, ReadOnlyMemory<byte> data, long offset, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);

        // CldAPI is synchronous, so transfer is also synchronous
        // Data lifetime must be managed by the caller until this call returns
        using var handle = data.Pin();

        // Transfer and request keys must come from the FetchData callback being answered; a key
        // from another request does not match it.
        var op = new CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF_OPERATION_INFO),
            Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = default,
            TransferKey = info.TransferKey,
            RequestKey = info.RequestKey
        };
        // ConnectionKey is written through Unsafe.AsRef because the generated struct exposes Value
        // as read-only.
        System.Runtime.CompilerServices.Unsafe.AsRef<long>(in op.ConnectionKey.Value) = (long)info.ConnectionKey;

        var transferParams = new CF_OPERATION_PARAMETERS
        {
            ParamSize = (uint)sizeof(CF_OPERATION_PARAMETERS)
        };
        // The buffer stays pinned until the using scope ends, which is after CfExecute has
        // returned; the data need not outlive this call.
        transferParams.Anonymous.TransferData.Buffer = handle.Pointer;
        // Offset and Length describe where the bytes sit in the file; for example a 4096-byte
        // chunk at offset 8192 fills bytes 8192 to 12287.
        transferParams.Anonymous.TransferData.Offset = offset;
        transferParams.Anonymous.TransferData.Length = data.Length;
        // CompletionStatus must be zero on success — a non-zero value here
        // is interpreted by CldAPI as an error completion, failing the hydration.
        System.Runtime.CompilerServices.Unsafe.AsRef<int>(in transferParams.Anonymous.TransferData.CompletionStatus.Value) = 0;

        _logger.LogDebug("[FETCH-TD] CfExecute TRANSFER_DATA: CK={CK:X}, TK={TK:X}, RK={RK:X}, Offset={Offset}, Length={Length}, ParamSize={PS}",
            info.ConnectionKey, info.TransferKey, info.RequestKey, offset, data.Length, transferParams.ParamSize);

        var hr = PInvoke.CfExecute(&op, &transferParams);
        _logger.LogDebug("[FETCH-TD] CfExecute returned hr=0x{HR:X8}", (uint)hr.Value);

        // A failed transfer surfaces as an exception to the caller, unlike the error and ack
        // paths, which only log.
        Marshal.ThrowExceptionForHR(hr.Value);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports a transfer-data failure to CldAPI via CfExecute with CF_OPERATION_TYPE_TRANSFER_DATA.
    /// This tells CldAPI that our provider FAILED to supply data.
    /// </summary>
    public unsafe Task TransferDataErrorAsync(CfCallbackInfo info, int ntStatus, CancellationToken ct = default)
    {
        // ntStatus is expected to be a failure status; passing 0 here would send a zero-length
        // success completion instead of an error.
        ArgumentNullException.ThrowIfNull(info);

        // CF_OPERATION_TYPE_TRANSFER_DATA with NULL buffer and a non-zero CompletionStatus
        // signals to CldAPI that our provider could not satisfy the FETCH_DATA request.
        var errOp = new CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF_OPERATION_INFO),
            Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = default,
            TransferKey = info.TransferKey,
            RequestKey = info.RequestKey
        };
        System.Runtime.CompilerServices.Unsafe.AsRef<long>(in errOp.ConnectionKey.Value) = (long)info.ConnectionKey;

        var errParams = new CF_OPERATION_PARAMETERS
        {
            ParamSize = (uint)sizeof(CF_OPERATION_PARAMETERS)
        };
        errParams.Anonymous.TransferData.Buffer = null;       // NULL buffer + non-zero CompletionStatus = error signal
        // Offset and length are zeroed because no data accompanies the error signal.
        errParams.Anonymous.TransferData.Offset = 0;
        errParams.Anonymous.TransferData.Length = 0;
        System.Runtime.CompilerServices.Unsafe.AsRef<int>(in errParams.Anonymous.TransferData.CompletionStatus.Value) = ntStatus;

        _logger.LogDebug("[FETCH-ERR] CfExecute TRANSFER_DATA error: CK={CK:X}, TK={TK:X}, NtStatus=0x{NtStatus:X8}",
            info.ConnectionKey, info.TransferKey, (uint)ntStatus);

        var hr = PInvoke.CfExecute(&errOp, &errParams);
        _logger.LogDebug("[FETCH-ERR] CfExecute returned hr=0x{HR:X8}", (uint)hr.Value);

        // A failure while reporting the error is only logged at Debug level and never thrown.
        if (hr.Value < 0)
        {
            _logger.LogDebug("CldAPI: TransferDataError CfExecute 0x{Hr:X8} ntStatus=0x{NtStatus:X8} for {PathHash}",
                (uint)hr.Value, (uint)ntStatus, TelemetryPii.SanitizePath(info.FilePath));
        }

        return Task.CompletedTask;
    }

    public unsafe Task AcknowledgePendingAsync(CfCallbackInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        // Type is not set here; the switch below assigns it for every case that reaches CfExecute.
        var op = new CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF_OPERATION_INFO),
            ConnectionKey = default,
            TransferKey = info.TransferKey,
            RequestKey = info.RequestKey
        };
        System.Runtime.CompilerServices.Unsafe.AsRef<long>(in op.ConnectionKey.Value) = (long)info.ConnectionKey;

        var opParams = new CF_OPERATION_PARAMETERS
        {
            ParamSize = (uint)sizeof(CF_OPERATION_PARAMETERS)
        };

        // FETCH_DATA callbacks do NOT enter a pending-ack state in CldAPI.
        // The callback thread is blocked synchronously waiting for data.
        // The correct operation to deliver data is TransferDataAsync via
        // CF_OPERATION_TYPE_TRANSFER_DATA.
        switch (info.CallbackType)
        {
            case CfCallbackType.FetchData:
                throw new InvalidOperationException(
                    "AcknowledgePendingAsync must not be called for FetchData. " +
                    "Use TransferDataAsync to stream data. FETCH_DATA has no pending-ack protocol — " +
                    "the callback thread is blocked until transfer completes.");

            case CfCallbackType.FetchPlaceholders:
                // CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS with an empty placeholder list and
                // CompletionStatus = STATUS_SUCCESS, so the request is not failed.
                op.Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS;
                // The empty placeholder list reports that entries will follow later, rather than
                // that the folder is empty.
                opParams.Anonymous.TransferPlaceholders.CompletionStatus = (NTSTATUS)0;
                opParams.Anonymous.TransferPlaceholders.Flags = CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_NONE;
                opParams.Anonymous.TransferPlaceholders.PlaceholderTotalCount = 0;
                opParams.Anonymous.TransferPlaceholders.PlaceholderArray = null;
                opParams.Anonymous.TransferPlaceholders.PlaceholderCount = 0;
                break;

            default:
                // Other callback types: ACK_DATA with STATUS_SUCCESS and no data payload.
                op.Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DATA;
                // The pending ack sends no data range, so Offset and Length stay 0.
                opParams.Anonymous.AckData.CompletionStatus = (NTSTATUS)0;
                opParams.Anonymous.AckData.Offset = 0;
                opParams.Anonymous.AckData.Length = 0;
                break;
        }

        // The HRESULT is ignored, so a rejected pending ack is not visible to the caller.
        PInvoke.CfExecute(&op, &opParams);

        return Task.CompletedTask;
    }

    public unsafe Task CompleteRequestAsync(CfCallbackInfo info, int hresult)
    {
        ArgumentNullException.ThrowIfNull(info);

        var op = new CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF_OPERATION_INFO),
            ConnectionKey = default,
            TransferKey = info.TransferKey,
            RequestKey = info.RequestKey
        };
        System.Runtime.CompilerServices.Unsafe.AsRef<long>(in op.ConnectionKey.Value) = (long)info.ConnectionKey;

        var opParams = new CF_OPERATION_PARAMETERS
        {
            ParamSize = (uint)sizeof(CF_OPERATION_PARAMETERS)
        };

        // For pending-ack'd callbacks (vs. synchronous). Use the operation
        // matching the callback type:
        //   - FETCH_PLACEHOLDERS -> CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS (hresult = CompletionStatus)
        //   - DELETE             -> CF_OPERATION_TYPE_ACK_DELETE            (hresult = CompletionStatus)
        //   - RENAME             -> CF_OPERATION_TYPE_ACK_RENAME            (hresult = CompletionStatus)
        //   - otherwise          -> CF_OPERATION_TYPE_ACK_DATA              (hresult = CompletionStatus; no data)
        switch (info.CallbackType)
        {
            // Unlike the pending ack, the final listing response sets
            // DISABLE_ON_DEMAND_POPULATION, which tells cldapi not to ask for this directory's
            // contents again.
            case CfCallbackType.FetchPlaceholders:
                // Listing-request completion: TRANSFER_PLACEHOLDERS with CompletionStatus = hresult
                // and an empty placeholder list.
                op.Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS;
                opParams.Anonymous.TransferPlaceholders.Flags = CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION;
                // unchecked lets a negative HRESULT such as 0x80070005 pass through as the status
                // bits unchanged.
                opParams.Anonymous.TransferPlaceholders.CompletionStatus = unchecked((NTSTATUS)hresult);
                opParams.Anonymous.TransferPlaceholders.PlaceholderTotalCount = 0;
                opParams.Anonymous.TransferPlaceholders.PlaceholderArray = null;
                opParams.Anonymous.TransferPlaceholders.PlaceholderCount = 0;
                break;

            case CfCallbackType.NotifyDelete:
            // The Completion variants map to the same ack as their notification; any other type
            // falls through to ACK_DATA.
            case CfCallbackType.NotifyDeleteCompletion:
                op.Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE;
                opParams.Anonymous.AckDelete.CompletionStatus = unchecked((NTSTATUS)hresult);
                break;

            case CfCallbackType.NotifyRename:
            case CfCallbackType.NotifyRenameCompletion:
                op.Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_RENAME;
                opParams.Anonymous.AckRename.CompletionStatus = unchecked((NTSTATUS)hresult);
                break;

            default:
                op.Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DATA;
                opParams.Anonymous.AckData.CompletionStatus = unchecked((NTSTATUS)hresult);
                // Offset/Length = 0/0 marks a pure status ack (no data payload).
                opParams.Anonymous.AckData.Offset = 0;
                opParams.Anonymous.AckData.Length = 0;
                break;
        }

        // Completion failures are logged but never thrown, so callers cannot tell a rejected
        // completion from a successful one.
        var completeHr = PInvoke.CfExecute(&op, &opParams);
        if (completeHr.Value < 0)
        {
            _logger.LogWarning("CldAPI: CfExecute CompleteRequest returned {Hr:X8} for {Type}",
                (uint)completeHr.Value, info.CallbackType);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes a NOTIFY_DEHYDRATE callback with CF_OPERATION_TYPE_ACK_DEHYDRATE.
    /// The dehydrate callback must be ACKed promptly, otherwise CldAPI fails the dehydrate.
    /// </summary>
    public unsafe Task AckDehydrateAsync(CfCallbackInfo info, int completionStatus, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);

        var op = new CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF_OPERATION_INFO),
            Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DEHYDRATE,
            ConnectionKey = default,
            TransferKey = info.TransferKey,
            RequestKey = info.RequestKey
        };
        System.Runtime.CompilerServices.Unsafe.AsRef<long>(in op.ConnectionKey.Value) = (long)info.ConnectionKey;

        var opParams = new CF_OPERATION_PARAMETERS
        {
            ParamSize = (uint)sizeof(CF_OPERATION_PARAMETERS)
        };
        // No replacement file identity is supplied, so FileIdentity is null with length 0.
        opParams.Anonymous.AckDehydrate.Flags = CF_OPERATION_ACK_DEHYDRATE_FLAGS.CF_OPERATION_ACK_DEHYDRATE_FLAG_NONE;
        System.Runtime.CompilerServices.Unsafe.AsRef<int>(in opParams.Anonymous.AckDehydrate.CompletionStatus.Value) = completionStatus;
        opParams.Anonymous.AckDehydrate.FileIdentity = null;
        opParams.Anonymous.AckDehydrate.FileIdentityLength = 0;

        var hr = PInvoke.CfExecute(&op, &opParams);
        if (hr.Value < 0)
        {
            _logger.LogWarning("CldAPI: AckDehydrate CfExecute 0x{Hr:X8} completionStatus=0x{Status:X8} for {PathHash}",
                (uint)hr.Value, (uint)completionStatus, TelemetryPii.SanitizePath(info.FilePath));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Best-effort counterpart to SetPinStateAsync that only logs; CreatePlaceholdersAsync relies
    /// on it not throwing for ordinary failures.
    /// </summary>
    private unsafe void RestorePinStateUnspecified(string filePath)
    {
        // CfSetPinState requires a valid file handle to the placeholder.
        // Open it with minimal access and full sharing.
        using var fileHandle = CreateFileW(
            filePath,
            dwDesiredAccess: (uint)FILE_ACCESS_RIGHTS.FILE_READ_ATTRIBUTES,   // READ_ATTRIBUTES only — minimal access
            dwShareMode: (uint)(FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE | FILE_SHARE_MODE.FILE_SHARE_DELETE),  // full sharing so we don't block hydration
            lpSecurityAttributes: nint.Zero,
            dwCreationDisposition: (uint)FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            dwFlagsAndAttributes: (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
            hTemplateFile: nint.Zero);

        // Validity is judged by the SafeHandle; the last error is read only for the log line.
        if (fileHandle.IsInvalid)
        {
            _logger.LogDebug("CldAPI: RestorePinState CreateFile failed Win32={Err} for {PathHash}",
                Marshal.GetLastWin32Error(),
                TelemetryPii.SanitizePath(filePath));
            return;
        }

        // The handle opened with FILE_READ_ATTRIBUTES is what CfSetPinState receives here.
        var hr = PInvoke.CfSetPinState(fileHandle, CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED, CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE, null);
        if (hr.Value < 0)
        {
            _logger.LogDebug("CldAPI: RestorePinState CfSetPinState(UNSPECIFIED) 0x{Hr:X8} for {PathHash}",
                (uint)hr.Value, TelemetryPii.SanitizePath(filePath));
        }
        else
        {
            _logger.LogDebug("CldAPI: RestorePinState pin state set to UNSPECIFIED for {PathHash}",
                TelemetryPii.SanitizePath(filePath));
        }
    }

    public unsafe Task SetPinStateAsync(string filePath, PlaceholderPinState pinState, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // CfSetPinState requires a valid HANDLE to the placeholder.
        // Open it with minimal access and full sharing.
        using var fileHandle = CreateFileW(
            filePath,
            dwDesiredAccess: (uint)FILE_ACCESS_RIGHTS.FILE_READ_ATTRIBUTES,   // READ_ATTRIBUTES only — minimal access
            dwShareMode: (uint)(FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE | FILE_SHARE_MODE.FILE_SHARE_DELETE),  // full sharing so we don't block hydration
            lpSecurityAttributes: nint.Zero,
            dwCreationDisposition: (uint)FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            dwFlagsAndAttributes: (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_BACKUP_SEMANTICS,  // needed to open a folder
            hTemplateFile: nint.Zero);

        if (fileHandle.IsInvalid)
        {
            // SafeHandle is the authoritative validity signal — not GetLastPInvokeError.
            var win32Err = Marshal.GetLastWin32Error();
            // Both values are read immediately after CreateFileW, before any other call can
            // overwrite the last error.
            var hr = Marshal.GetHRForLastWin32Error();
            _logger.LogWarning("CldAPI: SetPinState CreateFile failed Win32={Win32Err} for {PathHash}",
                win32Err, TelemetryPii.SanitizePath(filePath));
            // Unlike RestorePinStateUnspecified, an open failure here throws to the caller.
            Marshal.ThrowExceptionForHR(hr);
        }

        // Any pin state other than Pinned or Unpinned, including values outside the enum, maps to
        // UNSPECIFIED.
        var cfPinState = pinState switch
        {
            PlaceholderPinState.Pinned => CF_PIN_STATE.CF_PIN_STATE_PINNED,
            PlaceholderPinState.Unpinned => CF_PIN_STATE.CF_PIN_STATE_UNPINNED,
            _ => CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED
        };

        var hrPin = PInvoke.CfSetPinState(fileHandle, cfPinState, CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE, null);
        if (hrPin.Value < 0)
        {
            _logger.LogWarning("CldAPI: CfSetPinState 0x{Hr:X8} pinState={PinState} for {PathHash}",
                (uint)hrPin.Value, pinState, TelemetryPii.SanitizePath(filePath));
            Marshal.ThrowExceptionForHR(hrPin.Value);
        }
        else
        {
            _logger.LogInformation("CldAPI: SetPinState {PinState} for {PathHash}", pinState, TelemetryPii.SanitizePath(filePath));
        }

        // File handle auto-closed by using block
        return Task.CompletedTask;
    }

    public unsafe Task DehydratePlaceholderAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Dehydration via oplock + CfCloseHandle pattern.
        // CfDehydratePlaceholder is called on a handle obtained via CfOpenFileWithOplock.

        // Step 1: Acquire oplock on the placeholder file
        var hrOplock = PInvoke.CfOpenFileWithOplock(
            filePath,
            CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE,
            out var oplockHandle);

        // The oplock handle is not closed on this path because the open failed; the throw comes
        // before the try/finally.
        if (hrOplock.Value < 0)
        {
            _logger.LogDebug("CldAPI: DehydratePlaceholder CfOpenFileWithOplock 0x{Hr:X8} for {PathHash}", 
                (uint)hrOplock.Value, TelemetryPii.SanitizePath(filePath));
            Marshal.ThrowExceptionForHR(hrOplock.Value);
        }

        try
        {
            // Step 2: Dehydrate using the oplock handle with -1 (EOF) meaning entire file
            // CF_DEHYDRATE_FLAG_BACKGROUND marks the dehydration as background (not user-initiated).
            var hr = PInvoke.CfDehydratePlaceholder(
                new Windows.Win32.Foundation.HANDLE(oplockHandle.DangerousGetHandle()),
                0,   // StartingOffset = 0 (beginning of file)
                -1,  // Length = -1 = to EOF (entire file)
                CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_BACKGROUND,
                null);

            if (hr.Value < 0)
            {
                _logger.LogWarning("CldAPI: CfDehydratePlaceholder 0x{Hr:X8} for {PathHash}", 
                    (uint)hr.Value, TelemetryPii.SanitizePath(filePath));
                Marshal.ThrowExceptionForHR(hr.Value);
            }
            else
            {
                _logger.LogInformation("CldAPI: Dehydrated placeholder {PathHash}", TelemetryPii.SanitizePath(filePath));
            }
        }
        finally
        {
            // Step 3: Close the oplock (releases the exclusive lock on the file)
            PInvoke.CfCloseHandle(oplockHandle);
            
            // Mark the handle as invalid so it doesn't try to close again
            oplockHandle.SetHandleAsInvalid();
        }

        return Task.CompletedTask;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
    public unsafe Task HydratePlaceholderAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Hydration via oplock + CfHydratePlaceholder pattern
        // Same pattern as dehydration: acquire oplock, hydrate, release oplock

        // Step 1: Acquire oplock on the placeholder file
        var hrOplock = PInvoke.CfOpenFileWithOplock(
            filePath,
            CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE,
            out var oplockHandle);

        // Same pattern as dehydration: a failed open throws before the try, so there is nothing to
        // close.
        if (hrOplock.Value < 0)
        {
            _logger.LogDebug("CldAPI: HydratePlaceholder CfOpenFileWithOplock 0x{Hr:X8} for {PathHash}",
                (uint)hrOplock.Value, TelemetryPii.SanitizePath(filePath));
            Marshal.ThrowExceptionForHR(hrOplock.Value);
        }

        try
        {
            // Step 2: Hydrate using the oplock handle
            // Offset 0 with length -1 hydrates the entire file
            var hr = PInvoke.CfHydratePlaceholder(
                new Windows.Win32.Foundation.HANDLE(oplockHandle.DangerousGetHandle()),
                0,   // StartingOffset = 0 (beginning of file)
                -1,  // Length = -1 = to EOF (entire file)
                CF_HYDRATE_FLAGS.CF_HYDRATE_FLAG_NONE,
                null);

            if (hr.Value < 0)
            {
                _logger.LogWarning("CldAPI: CfHydratePlaceholder 0x{Hr:X8} for {PathHash}",
                    (uint)hr.Value, TelemetryPii.SanitizePath(filePath));
                Marshal.ThrowExceptionForHR(hr.Value);
            }
            else
            {
                _logger.LogInformation("CldAPI: Hydrated placeholder {PathHash}", TelemetryPii.SanitizePath(filePath));
            }
        }
        finally
        {
            // Step 3: Close the oplock (releases the exclusive lock on the file)
            PInvoke.CfCloseHandle(oplockHandle);
            // Prevents a second close of a handle that CfCloseHandle has already released.
            oplockHandle.SetHandleAsInvalid();
        }

        return Task.CompletedTask;
    }

    public Task ReportProgressAsync(CfCallbackInfo info, long totalSize, long completedSize, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);

        // Report download progress to provide UI feedback during hydration
        // This updates the progress indicator in the Explorer file dialog/status bar
        // Failures are logged at Trace and swallowed.
        try
        {
            var connKey = new CF_CONNECTION_KEY();
            System.Runtime.CompilerServices.Unsafe.AsRef<long>(in connKey.Value) = (long)info.ConnectionKey;
            // Progress is tied to the connection and the transfer key of the current fetch; for
            // example total 1000 with completed 250 reports a quarter done.
            var hr = PInvoke.CfReportProviderProgress(connKey, info.TransferKey, totalSize, completedSize);
            if (hr.Value < 0)
            {
                _logger.LogTrace("CldAPI: CfReportProviderProgress 0x{Hr:X8} {Completed}/{Total} for {PathHash}",
                    (uint)hr.Value, completedSize, totalSize, TelemetryPii.SanitizePath(info.FilePath));
            }
            else
            {
                _logger.LogTrace("CldAPI: ReportProgress {Completed}/{Total} for {PathHash}",
                    completedSize, totalSize, TelemetryPii.SanitizePath(info.FilePath));
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "CldAPI: ReportProgress exception {Completed}/{Total} for {PathHash}",
                completedSize, totalSize, TelemetryPii.SanitizePath(info.FilePath));
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The keys are copied first so removal during disconnect does not disturb the enumeration;
        // only the connections made by this instance are disconnected.
        foreach (var key in _connections.Keys.ToArray())
        {
            try
            {
                // Each failure is logged and the loop continues, so one bad key does not stop the
                // remaining disconnects.
                await DisconnectSyncRootAsync(key).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "CldAPI: Failed to disconnect sync root {ConnectionHandle} during dispose", key);
            }
        }
    }

}
