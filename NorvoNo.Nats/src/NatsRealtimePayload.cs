/*
 * Turns a realtime change message, deserialized from JSON through the property-name attributes,
 * into a domain Item. ToItem reads the row fields (id, parentId, teamId and the three timestamps)
 * directly from Record, and reads the file metadata from Record's nested "data" object. Small
 * helpers return null, false or zero instead of throwing when a key is absent or holds the wrong
 * JSON kind. A missing id or teamId becomes an empty string, and a missing or unparseable created
 * or updated time falls back to the current UTC time.
 */
using System.Text.Json.Serialization;
using NorvoNo.Core.Models;

namespace NorvoNo.Nats;

/// <summary>
/// NATS realtime payload format:
/// <code>
/// {
///   "originalEvent": "UPDATE",
///   "effectiveEvent": "INSERT",
///   "table": "items",
///   "schema": "public",
///   "record": { "id": "...", "teamId": "...", "data": { "title": "..." } },
///   "dispatchedAt": "2026-..."
/// }
/// </code>
/// </summary>
public sealed class NatsRealtimePayload
{
    /// <summary>The original event type (INSERT, UPDATE, DELETE).</summary>
    [JsonPropertyName("originalEvent")]
    public string OriginalEvent { get; set; } = string.Empty;

    /// <summary>The effective event type after proxy normalization.</summary>
    [JsonPropertyName("effectiveEvent")]
    public string EffectiveEvent { get; set; } = string.Empty;

    /// <summary>The table name the event originated from.</summary>
    [JsonPropertyName("table")]
    public string Table { get; set; } = string.Empty;

    /// <summary>The database schema the table belongs to.</summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "public";

    /// <summary>The item record (the new row state).</summary>
    [JsonPropertyName("record")]
    public System.Text.Json.JsonElement Record { get; set; }

    /// <summary>Server-side dispatch timestamp.</summary>
    [JsonPropertyName("dispatchedAt")]
    public DateTimeOffset DispatchedAt { get; set; }

    /// <summary>Converts a NATS payload to a domain <see cref="Item"/>.</summary>
    public Item ToItem()
    {
        // If the message had no "record" field, Record is a default JsonElement, so TryGetProperty
        // throws InvalidOperationException. ParseNatsMessage catches this and drops the message.
        var id = GetString("id") ?? string.Empty;
        var parentId = GetString("parentId");
        var teamId = GetString("teamId") ?? string.Empty;
        // Each fallback calls UtcNow separately, so when both are missing, created and updated can
        // differ by a few ticks.
        var created = GetDateTimeOffset("created") ?? DateTimeOffset.UtcNow;
        var updated = GetDateTimeOffset("updated") ?? DateTimeOffset.UtcNow;
        // This has no fallback and stays null when absent or unparseable.
        var deleted = GetDateTimeOffset("deleted");

        // A default JsonElement has kind Undefined, so when "data" is missing every data helper
        // fails its Object check and returns null, false or 0 without throwing.
        System.Text.Json.JsonElement data = default;
        if (Record.TryGetProperty("data", out var dataProp)) data = dataProp;

        // The first string found wins. For data {"originalName":"a.txt","name":"b"} with no title,
        // Name is "a.txt"; when none of the three is present, the id is used.
        var title = GetStringFromData(data, "title") ?? GetStringFromData(data, "originalName") ?? GetStringFromData(data, "name") ?? id;
        // Only the JSON literal true counts, so a string "true" yields false.
        var isDirectory = GetBoolFromData(data, "isDirectory");
        // The size must be an integral JSON number that fits in a long; a value such as 12.5
        // yields 0.
        var size = GetLongFromData(data, "size");
        var sha256 = GetStringFromData(data, "sha256");
        var contentType = GetStringFromData(data, "contentType");

        return new Item(
            Id: id,
            TeamId: teamId,
            ParentId: parentId,
            Name: title,
            IsDirectory: isDirectory,
            Size: size,
            Sha256: sha256,
            ContentType: contentType,
            Created: created,
            Updated: updated,
            Deleted: deleted);
    }

    private string? GetString(string key)
    {
        // A JSON null or any non-string value returns null, so "parentId": null gives a null
        // ParentId.
        if (Record.TryGetProperty(key, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.String)
            return prop.GetString();
        return null;
    }

    private DateTimeOffset? GetDateTimeOffset(string key)
    {
        if (Record.TryGetProperty(key, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var str = prop.GetString();
            // An ISO 8601 string parses; any other text returns null, so the caller's fallback
            // applies.
            if (str is not null && DateTimeOffset.TryParse(str, out var dto)) return dto;
        }
        return null;
    }

    private static string? GetStringFromData(System.Text.Json.JsonElement data, string key)
    {
        if (data.ValueKind == System.Text.Json.JsonValueKind.Object &&
            data.TryGetProperty(key, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return prop.GetString();
        }
        return null;
    }

    private static bool GetBoolFromData(System.Text.Json.JsonElement data, string key)
    {
        return data.ValueKind == System.Text.Json.JsonValueKind.Object
            && data.TryGetProperty(key, out var prop)
            && prop.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    private static long GetLongFromData(System.Text.Json.JsonElement data, string key)
    {
        if (data.ValueKind == System.Text.Json.JsonValueKind.Object &&
            data.TryGetProperty(key, out var prop) &&
            prop.TryGetInt64(out var val))
        {
            return val;
        }
        return 0L;
    }
}
