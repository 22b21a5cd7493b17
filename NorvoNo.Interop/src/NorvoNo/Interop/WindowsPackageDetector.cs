using System;
using System.Runtime.Versioning;
using Windows.ApplicationModel;
using NorvoNo.Core.Abstractions;

namespace NorvoNo.Interop;

/// <summary>
/// Detects whether the app runs inside an MSIX Packaged container (vs. an
/// Unpackaged .exe).
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class WindowsPackageDetector : IPackageDetector
{
    /// <summary>
    /// The result is computed once per process and shared by all instances.
    /// </summary>
    private static readonly Lazy<bool> _isPackaged = new(() =>
    {
        try
        {
            // Package.Current throws InvalidOperationException when not packaged.
            return Package.Current is not null;
        }
        catch
        {
            return false;
        }
    });

    public bool IsPackaged => _isPackaged.Value;
}
