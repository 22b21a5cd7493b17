/*
 * Immutable record of one item event: its type string, item and dispatch time.
 */
using NorvoNo.Core.Models;

namespace NorvoNo.Core.Abstractions;

public sealed record NatsItemEvent(
    string EventType,
    Item Record,
    DateTimeOffset DispatchedAt);
