using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security.Credentials;
using NorvoNo.Core.Abstractions;

namespace NorvoNo.Interop;

/// <summary>
/// Windows Credential Manager backend for securing the Evmeto API Key using CredWrite/CredRead/CredDelete.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// Every stored credential target is "NorvoNo:" followed by the key ID, so IDs share one
    /// namespace within the vault.
    /// </summary>
    private const string TargetPrefix = "NorvoNo:";
    /// <summary>
    /// Win32 ERROR_NOT_FOUND, the code CredRead and CredDelete report for a missing target.
    /// </summary>
    private const int ErrorNotFound = 1168;
    private readonly ILogger<WindowsCredentialStore> _logger;
    private readonly Func<Task>? _onLocalMachineFallback;

    /// <summary>
    /// Initialises a new <see cref="WindowsCredentialStore"/>.
    /// </summary>
    /// <param name="logger">Logger for the credential store.</param>
    /// <param name="onLocalMachineFallback">Optional async callback invoked after a LocalMachine-scope fallback.</param>
    public WindowsCredentialStore(ILogger<WindowsCredentialStore> logger, Func<Task>? onLocalMachineFallback = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _onLocalMachineFallback = onLocalMachineFallback;
    }

    private static string GetTarget(string keyId) => TargetPrefix + keyId;

    /// <summary>
    /// Retrieves the API key associated with the specified identifier.
    /// </summary>
    /// <param name="keyId">Unique identifier for the credential entry.</param>
    /// <param name="ct">Token to observe for cancellation.</param>
    public unsafe Task<string?> GetApiKeyAsync(string keyId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        var target = GetTarget(keyId);

        CREDENTIALW* pcred = null;
        try
        {
            fixed (char* pTarget = target)
            {
                var success = PInvoke.CredRead(new PCWSTR(pTarget), CRED_TYPE.CRED_TYPE_GENERIC, 0, &pcred);
                // An entry that exists with an empty blob is read as null, the same as a missing
                // entry.
                if (success && pcred != null && pcred->CredentialBlobSize > 0)
                {
                    // The blob holds UTF-16 bytes, matching Encoding.Unicode in SetApiKeyAsync;
                    // the two must stay in step.
                    var span = new ReadOnlySpan<byte>(pcred->CredentialBlob, (int)pcred->CredentialBlobSize);
                    return Task.FromResult<string?>(Encoding.Unicode.GetString(span));
                }

                if (!success)
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error != ErrorNotFound)
                    {
                        throw new InvalidOperationException($"CredRead failed with error {error}");
                    }
                }

                return Task.FromResult<string?>(null);
            }
        }
        finally
        {
            // CredRead allocates the returned structure, so it is freed here on every path,
            // including the throw.
            if (pcred != null)
            {
                PInvoke.CredFree(pcred);
            }
        }
    }

    /// <summary>
    /// Stores the API key under the specified identifier.
    /// </summary>
    /// <param name="keyId">Unique identifier for the credential entry.</param>
    /// <param name="apiKey">Plaintext API key to encrypt and persist.</param>
    /// <param name="ct">Token to observe for cancellation.</param>
    public Task SetApiKeyAsync(string keyId, string apiKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);

        var target = GetTarget(keyId);
        var blob = Encoding.Unicode.GetBytes(apiKey);

        try
        {
            WriteCredential(target, blob, CRED_PERSIST.CRED_PERSIST_ENTERPRISE);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("error 87"))
        {
            _logger.LogWarning("CRED_PERSIST_ENTERPRISE not supported (likely Windows Home or non-domain-joined). Falling back to CRED_PERSIST_LOCAL_MACHINE. Credentials will be accessible to other users on this machine.");
            WriteCredential(target, blob, CRED_PERSIST.CRED_PERSIST_LOCAL_MACHINE);

            if (_onLocalMachineFallback is not null)
            {
                // The callback runs fire-and-forget so the write returns promptly; its exceptions
                // are logged and never reach the caller.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _onLocalMachineFallback().ConfigureAwait(false);
                    }
                    catch (Exception cbEx)
                    {
                        _logger.LogWarning(cbEx, "Credential fallback toast callback threw");
                    }
                });
            }
        }

        return Task.CompletedTask;
    }

    private static unsafe void WriteCredential(string target, byte[] blob, CRED_PERSIST persist)
    {
        // Both buffers stay pinned only inside this block, and CredWrite must complete within it.
        fixed (char* pTarget = target)
        fixed (byte* pBlob = blob)
        {
            var cred = new CREDENTIALW
            {
                Type = CRED_TYPE.CRED_TYPE_GENERIC,
                TargetName = new PWSTR(pTarget),
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = pBlob,
                Persist = persist,
            };

            if (!PInvoke.CredWrite(in cred, 0))
            {
                var error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"CredWrite failed with error {error}");
            }
        }
    }

    /// <summary>
    /// Removes the credential entry stored under the specified identifier.
    /// </summary>
    /// <param name="keyId">Unique identifier for the credential entry.</param>
    /// <param name="ct">Token to observe for cancellation.</param>
    public unsafe Task DeleteAsync(string keyId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        var target = GetTarget(keyId);

        fixed (char* pTarget = target)
        {
            // Deleting a missing entry is treated as success; any other error throws.
            if (!PInvoke.CredDelete(new PCWSTR(pTarget), CRED_TYPE.CRED_TYPE_GENERIC, 0))
            {
                var error = Marshal.GetLastWin32Error();
                if (error != ErrorNotFound)
                {
                    throw new InvalidOperationException($"CredDelete failed with error {error}");
                }
            }
        }

        return Task.CompletedTask;
    }
}
