// Stand-in for the Evmeto server's realtime feed: publishes every item change to NATS on
// evmeto.db.items.{action}.team.{teamId}.file, as a database-change payload of the items table.
using System.Text.Json;
using System.Threading.Channels;
using NATS.Client.Core;

namespace EvmetoServer;

public sealed class RealtimePublisher : BackgroundService
{
    private readonly Channel<ItemChange> _queue = Channel.CreateUnbounded<ItemChange>(new() { SingleReader = true });
    private readonly string? _natsUrl;
    private readonly ILogger<RealtimePublisher> _logger;

    public RealtimePublisher(Store store, IConfiguration config, ILogger<RealtimePublisher> logger)
    {
        _natsUrl = config["Nats:Url"];
        _logger = logger;
        if (!string.IsNullOrEmpty(_natsUrl))
            store.Changed += change => _queue.Writer.TryWrite(change);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (string.IsNullOrEmpty(_natsUrl))
            return;
        await using var nats = new NatsConnection(new NatsOpts { Url = _natsUrl, Name = "evmeto-stand-in" });
        await foreach (var change in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            var (subject, payload) = Build(change);
            try
            {
                await nats.PublishAsync(subject, payload, cancellationToken: stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not publish {Subject}", subject);
            }
        }
    }

    public static (string Subject, byte[] Payload) Build(ItemChange change)
    {
        var i = change.Snapshot;
        // A soft delete is a row update that the feed reports as a delete.
        var original = change.Action switch { "insert" => "INSERT", _ => "UPDATE" };
        var effective = change.Action.ToUpperInvariant();
        var payload = new
        {
            originalEvent = original,
            effectiveEvent = effective,
            table = "items",
            schema = "public",
            record = new
            {
                id = i.Id,
                teamId = i.TeamId,
                parentId = i.ParentId,
                created = i.Created,
                updated = i.Updated,
                deleted = i.Deleted,
                data = new { title = i.Name, isDirectory = i.IsDirectory, size = i.Size, sha256 = i.Sha256, contentType = i.ContentType },
            },
            dispatchedAt = DateTimeOffset.UtcNow,
        };
        return ($"evmeto.db.items.{change.Action}.team.{i.TeamId}.file", JsonSerializer.SerializeToUtf8Bytes(payload));
    }
}
