/*
 * States a synced file can be in, including dirty and uploading.
 */
namespace NorvoNo.Core.Models;

public enum HydrationState
{
    Placeholder,
    Hydrated,
    Dirty,
    Uploading
}
