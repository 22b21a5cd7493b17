/*
 * Exposes a single flag telling whether the application runs packaged.
 */
namespace NorvoNo.Core.Abstractions;

public interface IPackageDetector
{
    bool IsPackaged { get; }
}
