/*
 * Converts native Cloud Files callback data, reached through raw pointers, into managed NorvoNo
 * records that hold no pointers into native memory. MapCallbackInfo builds the shared per-callback
 * record, including a volume-joined full path and a copied file identity. Each parameter mapper
 * reads one member of the parameters union and fills one of the seven slots of
 * CfCallbackParameters, leaving the other six null. Every mapper returns an all-null or zeroed
 * result instead of throwing when it receives a null pointer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using NorvoNo.Core.Sync;
using Windows.Win32;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Foundation;

namespace NorvoNo.Interop.CldApi;

/// <summary>
/// Bridges raw CsWin32 CldApi structures into NorvoNo strongly typed structures.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
internal static class CldApiMarshal
{
    /// <summary>
    /// Maps the primary payload carrier directly.
    /// </summary>
    public static unsafe CfCallbackInfo MapCallbackInfo(CF_CALLBACK_INFO* info, CfCallbackType callbackType = default)
    {
        // A null info pointer still yields a record, with zero keys, empty strings and an empty
        // identity, but the caller's callbackType is kept.
        if (info == null)
        {
            return new CfCallbackInfo(0, callbackType, 0, string.Empty, [], string.Empty, 0, 0);
        }

        // Only the key value is kept and is widened to ulong below, so the record holds a plain
        // number rather than the handle wrapper.
        var connectionKey = info->ConnectionKey.Value;
        var transferKey = info->TransferKey;
        
        // The null fallbacks keep both strings non-null, so the path join below never operates on
        // null.
        var volumeDosName = info->VolumeDosName.ToString() ?? string.Empty;
        var normalizedPath = info->NormalizedPath.ToString() ?? string.Empty;
        // Trimming both sides leaves exactly one separator. For example, "C:" and "\Sync\a.txt"
        // give "C:\Sync\a.txt", and "C:\" with "Sync\a.txt" gives the same. When the normalized
        // path is empty, the result is the volume name alone.
        var fullPath = string.IsNullOrEmpty(normalizedPath) ? volumeDosName : volumeDosName.TrimEnd('\\') + "\\" + normalizedPath.TrimStart('\\');

        byte[] fileIdentity = [];
        // The identity is copied only when both the pointer and the length are set; otherwise it
        // stays an empty array, never null.
        if (info->FileIdentity != null && info->FileIdentityLength > 0)
        {
            fileIdentity = new byte[info->FileIdentityLength];
            // The bytes are copied into a managed array, so the returned record does not point
            // into the native callback buffer.
            new ReadOnlySpan<byte>(info->FileIdentity, (int)info->FileIdentityLength).CopyTo(fileIdentity);
        }

        return new CfCallbackInfo(
            (ulong)connectionKey,
            callbackType,
            transferKey,
            fullPath,
            fileIdentity,
            normalizedPath,
            info->RequestKey,
            info->FileSize
        );
    }

    /// <summary>
    /// Extracts the FETCH_DATA context for CF_CALLBACK_TYPE.FETCH_DATA.
    /// </summary>
    public static unsafe CfCallbackParameters MapFetchDataParameters(CF_CALLBACK_PARAMETERS* parms)
    {
        if (parms == null)
        {
            // A null parameters pointer yields an empty container, so the caller finds every slot
            // null.
            return new CfCallbackParameters(null, null, null, null, null, null, null);
        }

        // The union is read as its FetchData member, so callers must pass parameters from a
        // FETCH_DATA callback. Taking it by ref avoids copying the struct.
        ref var fetch = ref parms->Anonymous.FetchData;
        var typed = new FetchDataParameters(
            fetch.RequiredFileOffset,
            fetch.RequiredLength,
            fetch.OptionalFileOffset,
            fetch.OptionalLength,
            fetch.LastDehydrationTime
        );
        return new CfCallbackParameters(typed, null, null, null, null, null, null);
    }

    /// <summary>
    /// Extracts the FETCH_PLACEHOLDERS context for CF_CALLBACK_TYPE.FETCH_PLACEHOLDERS.
    /// </summary>
    public static unsafe CfCallbackParameters MapFetchPlaceholdersParameters(CF_CALLBACK_PARAMETERS* parms)
    {
        if (parms == null)
        {
            return new CfCallbackParameters(null, null, null, null, null, null, null);
        }

        // A missing search pattern becomes "*", which the record then holds in place of null.
        var typed = new FetchPlaceholdersParameters(parms->Anonymous.FetchPlaceholders.Pattern.ToString() ?? "*");
        return new CfCallbackParameters(null, typed, null, null, null, null, null);
    }

    /// <summary>
    /// Extracts CloseCompletion metadata for CF_CALLBACK_TYPE.NOTIFY_FILE_CLOSE_COMPLETION.
    /// </summary>
    public static unsafe CfCallbackParameters MapNotifyCloseParameters(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        // Both pointers are required because the path comes from info while the flags come from
        // the parameters.
        if (parms == null || info == null)
        {
            return new CfCallbackParameters(null, null, null, null, null, null, null);
        }

        // This path is the volume-relative normalized path, not the volume-joined full path that
        // MapCallbackInfo builds.
        var path = info->NormalizedPath.ToString() ?? string.Empty;
        var flags = parms->Anonymous.CloseCompletion.Flags;
        // Only the deleted bit is kept; any other close-completion flags are dropped.
        bool deleted = flags.HasFlag(CF_CALLBACK_CLOSE_COMPLETION_FLAGS.CF_CALLBACK_CLOSE_COMPLETION_FLAG_DELETED);

        var typed = new NotifyFileCloseParameters(path, deleted);
        return new CfCallbackParameters(null, null, typed, null, null, null, null);
    }

    /// <summary>
    /// Extracts the NOTIFY_DELETE context for CF_CALLBACK_TYPE.NOTIFY_DELETE.
    /// </summary>
    public static unsafe CfCallbackParameters MapNotifyDeleteParameters(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        if (parms == null || info == null)
        {
            return new CfCallbackParameters(null, null, null, null, null, null, null);
        }

        var path = info->NormalizedPath.ToString() ?? string.Empty;
        var flags = parms->Anonymous.Delete.Flags;
        // The directory and undelete bits are tested separately, so both can be true at once.
        bool isDirectory = flags.HasFlag(CF_CALLBACK_DELETE_FLAGS.CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY);
        bool isUndelete = flags.HasFlag(CF_CALLBACK_DELETE_FLAGS.CF_CALLBACK_DELETE_FLAG_IS_UNDELETE);

        var typed = new NotifyDeleteParameters(isDirectory, isUndelete, path);
        return new CfCallbackParameters(null, null, null, typed, null, null, null);
    }

    /// <summary>
    /// Extracts the NOTIFY_RENAME context for CF_CALLBACK_TYPE.NOTIFY_RENAME.
    /// </summary>
    public static unsafe CfCallbackParameters MapNotifyRenameParameters(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        if (parms == null || info == null)
        {
            return new CfCallbackParameters(null, null, null, null, null, null, null);
        }

        // The source path comes from the callback info, while the target path comes from the
        // rename parameters.
        var src = info->NormalizedPath.ToString() ?? string.Empty;
        var target = parms->Anonymous.Rename.TargetPath.ToString() ?? string.Empty;
        var flags = parms->Anonymous.Rename.Flags;
        bool isDirectory = flags.HasFlag(CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY);

        var typed = new NotifyRenameParameters(src, target, isDirectory);
        return new CfCallbackParameters(null, null, null, null, typed, null, null);
    }

    /// <summary>
    /// Extracts the NOTIFY_DEHYDRATE context for CF_CALLBACK_TYPE.NOTIFY_DEHYDRATE.
    /// </summary>
    public static unsafe CfCallbackParameters MapNotifyDehydrateParameters(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        if (parms == null || info == null)
        {
            return new CfCallbackParameters(null, null, null, null, null, null, null);
        }

        var path = info->NormalizedPath.ToString() ?? string.Empty;
        var flags = parms->Anonymous.Dehydrate.Flags;
        bool isBackground = flags.HasFlag(CF_CALLBACK_DEHYDRATE_FLAGS.CF_CALLBACK_DEHYDRATE_FLAG_BACKGROUND);
        // The native reason number is cast straight to DehydrationReason, with no range check, so
        // its numeric value carries over as is.
        var reason = (DehydrationReason)parms->Anonymous.Dehydrate.Reason;

        var typed = new NotifyDehydrateParameters(path, reason, isBackground);
        return new CfCallbackParameters(null, null, null, null, null, typed, null);
    }

    /// <summary>
    /// Extracts the NOTIFY_DEHYDRATE_COMPLETION context for CF_CALLBACK_TYPE.NOTIFY_DEHYDRATE_COMPLETION.
    /// </summary>
    public static unsafe CfCallbackParameters MapNotifyDehydrateCompletionParameters(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parms)
    {
        if (parms == null || info == null)
        {
            return new CfCallbackParameters(null, null, null, null, null, null, null);
        }

        var path = info->NormalizedPath.ToString() ?? string.Empty;
        var flags = parms->Anonymous.DehydrateCompletion.Flags;
        bool isBackground = flags.HasFlag(CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS.CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_BACKGROUND);
        // The dehydrated and background bits are tested independently, so a background request
        // that did not dehydrate has isBackground true and dehydrated false.
        bool dehydrated = flags.HasFlag(CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS.CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_DEHYDRATED);
        var reason = (DehydrationReason)parms->Anonymous.DehydrateCompletion.Reason;

        var typed = new NotifyDehydrateCompletionParameters(path, reason, dehydrated, isBackground);
        // This record goes into the seventh slot, the last position, matching the order the other
        // mappers use for their own slots.
        return new CfCallbackParameters(null, null, null, null, null, null, typed);
    }
}
