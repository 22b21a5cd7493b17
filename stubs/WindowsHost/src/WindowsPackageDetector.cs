// Stands in for Windows: package identity (MSIX, Package.Current) does not exist here, so the
// program always runs unpackaged.
using NorvoNo.Core.Abstractions;

namespace NorvoNo.Interop;

public sealed class WindowsPackageDetector : IPackageDetector
{
    public bool IsPackaged => false;
}
