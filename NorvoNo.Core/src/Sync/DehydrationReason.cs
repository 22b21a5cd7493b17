/*
 * Reasons a file may be dehydrated, split into user and system causes, plus Unknown.
 */
namespace NorvoNo.Core.Sync;

public enum DehydrationReason
{
    Unknown,
    UserManual,
    SystemLowSpace,
    UserSilent,
    SystemPolicy
}
