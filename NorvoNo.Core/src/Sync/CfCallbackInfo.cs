namespace NorvoNo.Core.Sync;

/// <summary>
/// Pure C# representation of one CF_CALLBACK_INFO, safe to pass across threads and to unit tests
/// without the Cloud Files API native library being loaded.
/// </summary>
/// <param name="FilePath">Absolute path of the file the callback refers to.</param>
/// <param name="FileIdentity">Opaque identity bytes of the placeholder.</param>
/// <param name="NormalisedPath">Normalised form of the file path.</param>
/// <param name="RequestKey">Cloud Files' RequestKey for the callback.</param>
/// <param name="FileSize">Placeholder byte length.</param>
public sealed record CfCallbackInfo(
    ulong ConnectionKey,
    CfCallbackType CallbackType,
    long TransferKey,
    string FilePath,
    byte[] FileIdentity,
    string NormalisedPath,
    long RequestKey = 0,
    long FileSize = 0);
