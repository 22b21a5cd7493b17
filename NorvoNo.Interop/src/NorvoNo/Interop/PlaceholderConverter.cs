/*
 * Turns ordinary files into placeholders and maintains them afterwards through the Windows Cloud
 * Filter API. ConvertAsync checks that the file exists and is not already a placeholder, stamps a
 * temporary NEW:: identity built by PathItemIdMapper, and calls ConvertCore, retrying with growing
 * delays while the open hits transient errors. UpdateIdentity later replaces that blob with a real
 * item id, and SetInSync only changes the in-sync state. After a successful conversion, and after
 * any identity update whose file could be opened, the pin state is reset to unspecified through a
 * plain CreateFileW handle. Most failures are logged at debug level or returned as a result rather
 * than thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Telemetry;

namespace NorvoNo.Interop;

/// <summary>
/// Helper that converts existing on-disk files into CLOUD placeholders,
/// marks them in-sync, updates their identity blob, and restores unspecified pin
/// state via the Cloud Files API.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class PlaceholderConverter : IPlaceholderConverter
{
    private readonly ILogger<PlaceholderConverter> _logger;
    /// <summary>
    /// Builds the identity byte blobs stamped onto placeholders, from the temporary NEW:: id in
    /// ConvertAsync and from real item ids in UpdateIdentity.
    /// </summary>
    private readonly PathItemIdMapper _mapper;

    /// <summary>
    /// HRESULT values compared against Cloud Filter results; the classifier methods below group
    /// them, and HrNotUnderSyncRoot also selects a specific failure reason in ConvertCore.
    /// </summary>
    private const int HrAlreadyPlaceholder = unchecked((int)0x8007018B);
    private const int HrNotSupported = unchecked((int)0x80070183);
    private const int HrNotUnderSyncRoot = unchecked((int)0x80070180);
    private const int HrSharingViolation = unchecked((int)0x80070020);
    private const int HrLockViolation = unchecked((int)0x80070021);
    private const int HrAccessDenied = unchecked((int)0x80070005);

    public PlaceholderConverter(
        ILogger<PlaceholderConverter> logger,
        PathItemIdMapper mapper)
    {
        // Both dependencies are required; a null fails construction at once instead of at the
        // first conversion.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    // -------------------------------------------------------------------------
    // P/Invoke declarations not yet surfaced in the Windows.Win32.PInvoke extension.
    // -------------------------------------------------------------------------

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    // -------------------------------------------------------------------------
    // HRESULT classification
    // -------------------------------------------------------------------------

    private static bool IsAlreadyPlaceholderHR(int hr) => hr == HrAlreadyPlaceholder;

    /// <summary>
    /// These codes make ConvertCore return a failure result instead of throwing, so ConvertAsync
    /// never retries them.
    /// </summary>
    private static bool IsPermanentNonConvertibleHR(int hr) =>
        hr == HrNotSupported || hr == HrNotUnderSyncRoot;

    /// <summary>
    /// Only a COMException carrying one of these codes is retried by ConvertAsync; any other
    /// exception ends its loop immediately.
    /// </summary>
    private static bool IsTransientOpenError(int hr) =>
        hr == HrSharingViolation ||
        hr == HrLockViolation ||
        hr == HrAccessDenied;

    // -------------------------------------------------------------------------
    // IPlaceholderConverter.ConvertAsync
    // -------------------------------------------------------------------------

    /// <summary>
    /// Asynchronously converts a single on-disk file to a CLOUD placeholder,
    /// retrying on transient open errors.
    /// </summary>
    public async Task<PlaceholderConversionResult> ConvertAsync(
        string filePath,
        string teamId,
        CancellationToken ct = default)
    {
        // Blank arguments throw ArgumentException before any disk access.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);

        // A missing file ends here with a non-success result rather than an exception, and nothing
        // is attempted on disk.
        if (!File.Exists(filePath))
        {
            _logger.LogWarning(
                "PlaceholderConverter: file not found {PathHash}",
                TelemetryPii.SanitizePath(filePath));
            return new PlaceholderConversionResult(false, false, "File not found");
        }

        // Files that already carry placeholder attributes are skipped with the same result
        // ConvertCore gives for the already-placeholder HRESULT: not successful, second flag set,
        // no message.
        if (IsPlaceholder(filePath))
        {
            _logger.LogDebug(
                "PlaceholderConverter: already placeholder {PathHash}",
                TelemetryPii.SanitizePath(filePath));
            return new PlaceholderConversionResult(false, true, null);
        }

        // Generate a temporary NEW:: OID placeholder identity.
        var newId = $"NEW::{Guid.NewGuid():N}";
        // The id is "NEW::" followed by the Guid in "N" format, 32 hex digits without hyphens; the
        // identity is built once, so every retry stamps the same bytes.
        var identity = _mapper.BuildFileIdentity(newId);

        Exception? lastException = null;
        // Three attempts at most: a transient error on attempt 1 waits 150 ms, on attempt 2 waits
        // 300 ms, and on attempt 3 fails the exception filter, falls into the general catch and
        // ends the loop.
        const int maxRetries = 3;
        const int retryDelayMs = 150;

        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            // Cancellation is checked outside the try, so it reaches the caller as an exception
            // instead of becoming a failure result.
            ct.ThrowIfCancellationRequested();

            try
            {
                // ConvertCore returns a result for success, already-placeholder and permanent
                // failures, and throws for everything else, which is what drives the catch clauses
                // below.
                var result = ConvertCore(filePath, identity);

                if (result.IsSuccess)
                {
                    _logger.LogInformation(
                        "PlaceholderConverter: converted {PathHash} to placeholder (identity={NewId}, attempt={Attempt})",
                        TelemetryPii.SanitizePath(filePath),
                        newId,
                        attempt);

                    // Only a successful conversion resets the pin state; that step logs its own
                    // failures and never changes the returned result.
                    RestorePinStateUnspecified(filePath);
                }

                // Non-success results from ConvertCore are returned as they are, without retrying.
                return result;
            }
            catch (COMException comEx) when (attempt < maxRetries && IsTransientOpenError(comEx.HResult))
            {
                lastException = comEx;
                _logger.LogDebug(
                    "PlaceholderConverter: transient 0x{Hr:X8} for {PathHash}, retrying ({Attempt}/{Max})",
                    (uint)comEx.HResult, TelemetryPii.SanitizePath(filePath), attempt, maxRetries);
                // The delay grows linearly with the attempt number; a cancellation during it is
                // thrown from inside this catch block, so the sibling catch below does not swallow
                // it.
                await Task.Delay(retryDelayMs * attempt, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any other exception, or a transient one on the last attempt, stops retrying at
                // once and keeps its message for the result.
                lastException = ex;
                _logger.LogWarning(ex,
                    "PlaceholderConverter: conversion error for {PathHash} (attempt {Attempt})",
                    TelemetryPii.SanitizePath(filePath), attempt);
                break;
            }
        }

        _logger.LogWarning(
            "PlaceholderConverter: gave up on {PathHash} after {Max} attempt(s): {Error}",
            TelemetryPii.SanitizePath(filePath), maxRetries, lastException?.Message);

        // The recorded exception's message becomes the failure reason; the fallback text applies
        // only if no exception was recorded.
        return new PlaceholderConversionResult(
            false, false, lastException?.Message ?? "Conversion failed after retries");
    }

    // -------------------------------------------------------------------------
    // IsPlaceholder
    // -------------------------------------------------------------------------

    public bool IsPlaceholder(string filePath)
    {
        try
        {
            // A missing or unreadable path makes GetAttributes throw, which the catch turns into
            // false.
            var attrs = File.GetAttributes(filePath);
            // FILE_ATTRIBUTE_REPARSE_POINT | FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
            const FileAttributes placeholderAttributeMask =
                FileAttributes.ReparsePoint | (FileAttributes)0x00040000 | (FileAttributes)0x00400000;
            // Any one of the three bits is enough, so any reparse point counts as a placeholder
            // here.
            return (attrs & placeholderAttributeMask) != 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "PlaceholderConverter.IsPlaceholder: could not read attributes for {PathHash}",
                TelemetryPii.SanitizePath(filePath));
            return false;
        }
    }

    // -------------------------------------------------------------------------
    // SetInSync
    // -------------------------------------------------------------------------

    public unsafe void SetInSync(string filePath)
    {
        try
        {
            // Opened without the exclusive flag, unlike ConvertCore and UpdateIdentity; a failed
            // open is logged and the method returns without throwing.
            var hrOpen = PInvoke.CfOpenFileWithOplock(
                filePath,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE,
                out var handle);

            if (hrOpen.Value < 0)
            {
                _logger.LogDebug(
                    "PlaceholderConverter.SetInSync: CfOpenFileWithOplock 0x{Hr:X8} for {PathHash}",
                    (uint)hrOpen.Value, TelemetryPii.SanitizePath(filePath));
                return;
            }

            try
            {
                // Marks the placeholder in sync; the final null is the optional in-sync USN
                // argument.
                var hr = PInvoke.CfSetInSyncState(
                    handle,
                    CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC,
                    CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE,
                    null);

                if (hr.Value < 0)
                {
                    _logger.LogDebug(
                        "PlaceholderConverter.SetInSync: CfSetInSyncState 0x{Hr:X8} for {PathHash}",
                        (uint)hr.Value, TelemetryPii.SanitizePath(filePath));
                }
            }
            finally
            {
                // Closed in finally so a failing or throwing CfSetInSyncState does not leave the
                // Cloud Files handle open.
                PInvoke.CfCloseHandle(handle);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "PlaceholderConverter.SetInSync: exception for {PathHash}",
                TelemetryPii.SanitizePath(filePath));
        }
    }

    // -------------------------------------------------------------------------
    // UpdateIdentity
    // -------------------------------------------------------------------------

    public unsafe void UpdateIdentity(string filePath, string newItemId)
    {
        // A blank path or id is ignored silently rather than thrown, in line with the method's
        // log-only error handling.
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(newItemId))
            return;

        try
        {
            // Any exception from building the identity is caught below and only logged.
            var identity = _mapper.BuildFileIdentity(newItemId);

            // Exclusive open as in ConvertCore; if it fails the method returns before the
            // pin-state reset.
            var hrOpen = PInvoke.CfOpenFileWithOplock(
                filePath,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE,
                out var handle);

            if (hrOpen.Value < 0)
            {
                _logger.LogDebug(
                    "PlaceholderConverter.UpdateIdentity: CfOpenFileWithOplock 0x{Hr:X8} for {PathHash}",
                    (uint)hrOpen.Value, TelemetryPii.SanitizePath(filePath));
                return;
            }

            try
            {
                // CfUpdatePlaceholder takes a raw HANDLE, so the underlying value is read from the
                // safe handle, which stays open until the finally block.
                var handleValue = new Windows.Win32.Foundation.HANDLE(handle.DangerousGetHandle());

                // fixed pins the identity array so the pointer stays valid during the native call;
                // an empty array would be passed as a null pointer with length zero.
                fixed (byte* p = identity)
                {
                    // Only the identity blob is replaced: file metadata, dehydrate ranges, USN and
                    // overlapped arguments are null or zero, and the placeholder is marked in sync
                    // in the same call.
                    var hr = PInvoke.CfUpdatePlaceholder(
                        handleValue,
                        null,
                        p,
                        (uint)identity.Length,
                        null,
                        0,
                        CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC,
                        null,
                        null);

                    // A failed update is only logged; the pin-state reset below still runs.
                    if (hr.Value < 0)
                    {
                        _logger.LogDebug(
                            "PlaceholderConverter.UpdateIdentity: CfUpdatePlaceholder 0x{Hr:X8} for {PathHash}",
                            (uint)hr.Value, TelemetryPii.SanitizePath(filePath));
                    }
                    else
                    {
                        _logger.LogDebug(
                            "PlaceholderConverter.UpdateIdentity: identity updated to {ItemId} for {PathHash}",
                            newItemId, TelemetryPii.SanitizePath(filePath));
                    }
                }
            }
            finally
            {
                PInvoke.CfCloseHandle(handle);
            }

            // Runs after the oplock handle has been closed in finally, so this second open does
            // not overlap the exclusive one.
            RestorePinStateUnspecified(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "PlaceholderConverter.UpdateIdentity: exception for {PathHash}",
                TelemetryPii.SanitizePath(filePath));
        }
    }

    // -------------------------------------------------------------------------
    // RestorePinStateUnspecified
    // -------------------------------------------------------------------------

    private unsafe void RestorePinStateUnspecified(string filePath)
    {
        try
        {
            // A plain Win32 handle with only FILE_READ_ATTRIBUTES and full sharing is used for
            // CfSetPinState; using disposes it on every path out of the try.
            using var h = CreateFileW(
                filePath,
                dwDesiredAccess: (uint)FILE_ACCESS_RIGHTS.FILE_READ_ATTRIBUTES,
                dwShareMode: (uint)(FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE | FILE_SHARE_MODE.FILE_SHARE_DELETE),
                lpSecurityAttributes: IntPtr.Zero,
                dwCreationDisposition: (uint)FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                dwFlagsAndAttributes: (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
                hTemplateFile: IntPtr.Zero);

            // SetLastError = true on the import is what lets GetLastWin32Error report this open's
            // error code.
            if (h.IsInvalid)
            {
                _logger.LogDebug(
                    "PlaceholderConverter.RestorePinState: CreateFile failed Win32={Err} for {PathHash}",
                    Marshal.GetLastWin32Error(), TelemetryPii.SanitizePath(filePath));
                return;
            }

            // Resets the pin state to unspecified with no flags; a negative HRESULT is logged and
            // the method returns.
            var hr = PInvoke.CfSetPinState(
                h,
                CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED,
                CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE,
                null);

            if (hr.Value < 0)
            {
                _logger.LogDebug(
                    "PlaceholderConverter.RestorePinState: CfSetPinState(UNSPECIFIED) 0x{Hr:X8} for {PathHash}",
                    (uint)hr.Value, TelemetryPii.SanitizePath(filePath));
                return;
            }

            _logger.LogDebug(
                "PlaceholderConverter.RestorePinState: pin state restored to UNSPECIFIED for {PathHash}",
                TelemetryPii.SanitizePath(filePath));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "PlaceholderConverter.RestorePinState: exception for {PathHash}",
                TelemetryPii.SanitizePath(filePath));
        }
    }

    // -------------------------------------------------------------------------
    // ConvertCore
    // -------------------------------------------------------------------------

    private unsafe PlaceholderConversionResult ConvertCore(string filePath, byte[] identity)
    {
        // Unlike the other methods, a failed open throws, so ConvertAsync can look at the HRESULT
        // and retry transient ones.
        var hrOpen = PInvoke.CfOpenFileWithOplock(
            filePath,
            CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE,
            out var handle);

        // Logs 0 for an invalid handle instead of reading its raw value.
        _logger.LogDebug(
            "PlaceholderConverter.ConvertCore: CfOpenFileWithOplock=0x{Hr:X8} IsInvalid={Invalid} Handle=0x{H:X} for {PathHash}",
            (uint)hrOpen.Value, handle.IsInvalid,
            handle.IsInvalid ? 0L : handle.DangerousGetHandle().ToInt64(),
            TelemetryPii.SanitizePath(filePath));

        if (hrOpen.Value < 0)
        {
            Marshal.ThrowExceptionForHR(hrOpen.Value);
            return new PlaceholderConversionResult(false, false, "CfOpenFileWithOplock failed");
        }

        try
        {
            // The identity is pinned for the call; CF_CONVERT_FLAG_MARK_IN_SYNC converts and marks
            // in sync in one step, with no USN or overlapped output.
            fixed (byte* pIdentity = identity)
            {
                var hr = PInvoke.CfConvertToPlaceholder(
                    handle,
                    pIdentity,
                    (uint)identity.Length,
                    CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC,
                    null,
                    null);

                if (hr.Value < 0)
                {
                    // An already-placeholder HRESULT yields the same result as the attribute check
                    // in ConvertAsync rather than an error.
                    if (IsAlreadyPlaceholderHR(hr.Value))
                    {
                        _logger.LogDebug(
                            "PlaceholderConverter: CfConvertToPlaceholder=0x{Hr:X8} (already placeholder) {PathHash}",
                            (uint)hr.Value, TelemetryPii.SanitizePath(filePath));
                        return new PlaceholderConversionResult(false, true, null);
                    }

                    // Permanent failures return a result instead of throwing, so they are never
                    // retried; HrNotUnderSyncRoot picks the sync-root reason, HrNotSupported the
                    // volume reason.
                    if (IsPermanentNonConvertibleHR(hr.Value))
                    {
                        var reason = hr.Value == HrNotUnderSyncRoot
                            ? "File is not under a registered sync root"
                            : "Cloud Files not supported on this volume";

                        _logger.LogDebug(
                            "PlaceholderConverter: CfConvertToPlaceholder=0x{Hr:X8} ({Reason}) {PathHash}",
                            (uint)hr.Value, reason, TelemetryPii.SanitizePath(filePath));
                        return new PlaceholderConversionResult(false, false, reason);
                    }

                    // Every other failure throws; ConvertAsync retries it only if it surfaces as a
                    // COMException with a transient code.
                    Marshal.ThrowExceptionForHR(hr.Value);
                }
            }

            // Reached only when CfConvertToPlaceholder returned a non-negative HRESULT.
            return new PlaceholderConversionResult(true, false, null);
        }
        finally
        {
            // The handle is closed on every exit, including the early returns and the throw above.
            PInvoke.CfCloseHandle(handle);
        }
    }
}
