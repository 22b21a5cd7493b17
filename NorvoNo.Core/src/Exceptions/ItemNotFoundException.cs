/*
 * Exception that keeps the missing item's ID in ItemId; the one-argument constructor builds its
 * message from that ID, while the others take a caller's message and, optionally, an inner
 * exception.
 */
namespace NorvoNo.Core.Exceptions;

/// <summary>Thrown when a requested item ID does not exist.</summary>
public sealed class ItemNotFoundException : Exception
{
    public string ItemId { get; }

    public ItemNotFoundException(string itemId)
        : base($"Item '{itemId}' not found")
    {
        ItemId = itemId;
    }

    public ItemNotFoundException(string itemId, string message)
        : base(message)
    {
        ItemId = itemId;
    }

    public ItemNotFoundException(string itemId, string message, Exception innerException)
        : base(message, innerException)
    {
        ItemId = itemId;
    }
}
