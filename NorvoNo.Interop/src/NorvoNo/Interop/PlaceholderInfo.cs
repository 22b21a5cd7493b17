/*
 * Immutable record describing one placeholder entry: relative name, kind, size, timestamps and
 * identity bytes.
 */
using System;

namespace NorvoNo.Interop;

public sealed record PlaceholderInfo(
    string RelativeName,
    bool IsDirectory,
    long FileSize,
    DateTimeOffset Created,
    DateTimeOffset LastModified,
    byte[] FileIdentity
);
