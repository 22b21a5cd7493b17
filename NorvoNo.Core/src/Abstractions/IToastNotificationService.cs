/*
 * Toast contract for upload results, network pause and resume, and security warnings; only the
 * pause receives a NetworkStatus.
 */
using NorvoNo.Core.Network;

namespace NorvoNo.Core.Abstractions;

public interface IToastNotificationService
{
    void ShowUploadSuccess(string fileName, string teamName);
    void ShowUploadFailed(string fileName, string reason);
    void ShowNetworkPaused(NetworkStatus status);
    void ShowNetworkResumed();
    void ShowSecurityWarning(string title, string message);
}
