namespace NorvoNo.Core.Sync;

/// <summary>Outcome of a <see cref="ConflictDetector.DecideAsync"/> evaluation for one upload job.</summary>
public abstract record UploadDecision;

/// <summary>Normal path: the existing item can be updated, no concurrent server edit was detected.</summary>
public sealed record SafeUpdate(string ExistingItemId) : UploadDecision;

/// <summary>No tracked server item; create the job as a new item under <see cref="ParentId"/>.</summary>
public sealed record NewFile(string ParentId) : UploadDecision;

/// <summary>
/// The server moved to a different version while the local file also changed.
/// The local bytes become a new item named <see cref="ConflictName"/> in the same folder
/// so neither copy is silently lost.
/// </summary>
public sealed record KeepBoth(string ConflictName, string ParentId) : UploadDecision;
