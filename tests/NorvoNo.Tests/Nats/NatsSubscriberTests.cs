using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Testing;
using NorvoNo.Nats;
using NorvoNo.Tests.Support;

namespace NorvoNo.Tests.Nats;

public class NatsSubscriberTests : IClassFixture<StandInServers>
{
    private readonly StandInServers _servers;

    public NatsSubscriberTests(StandInServers servers) => _servers = servers;

    [Fact]
    public async Task A_server_change_arrives_as_its_item_and_a_malformed_payload_does_not_end_the_subscription()
    {
        var events = Channel.CreateUnbounded<NatsItemEvent>();
        var logger = new WarningCounter();
        await using var subscriber = await StartAsync(events, logger);

        // The subscription goes live shortly after StartAsync returns: the first change is repeated until seen.
        var api = _servers.CreateApi();
        NatsItemEvent? evt = null;
        // Thirty tries of 500 ms each cap the wait at about 15 seconds. Every try sets the same
        // title, so whichever event arrives carries the values asserted below.
        for (var attempt = 0; evt is null && attempt < 30; attempt++)
        {
            await api.PatchItemTitleAsync(StandInServers.ReadmeId, "notes.txt");
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try { evt = await events.Reader.ReadAsync(wait.Token); } catch (OperationCanceledException) { }
        }

        Assert.NotNull(evt);
        Assert.Equal("UPDATE", evt.EventType);
        Assert.Equal(StandInServers.ReadmeId, evt.Record.Id);
        Assert.Equal("notes.txt", evt.Record.Name);
        Assert.Equal(StandInServers.DocumentsId, evt.Record.ParentId);

        // A malformed payload on the team's subject is logged and skipped; the next change still arrives.
        await using (var raw = new NatsConnection(new NatsOpts { Url = _servers.NatsUrl! }))
        {
            // The subject carries an INSERT type and the personal team id, so it reaches this
            // subscriber. The body is deliberately not valid JSON.
            await raw.PublishAsync($"evmeto.db.items.INSERT.team.{StandInServers.PersonalTeamId}.file", Encoding.UTF8.GetBytes("{not json"));
            await raw.PingAsync(); // the server has routed it before any later change
        }

        var newId = await _servers.UploadFileAsync(StandInServers.PersonalTeamId, StandInServers.ReportsId, "q1.csv", Encoding.UTF8.GetBytes("a,b\n"));
        // Repeats from the loop above may still be queued as UPDATE events. ReadAsync skips
        // anything whose id differs from the new item.
        evt = await ReadAsync(events, newId);
        Assert.Equal("INSERT", evt.EventType);
        Assert.Equal(newId, evt.Record.Id);
        // 4 is the byte length of "a,b\n".
        Assert.Equal(4, evt.Record.Size);
        // This only shows that some warning was logged. The malformed payload is the expected
        // source.
        Assert.True(logger.Warnings > 0);
    }

    private async Task<NatsSubscriber> StartAsync(Channel<NatsItemEvent> events, ILogger<NatsSubscriber> logger)
    {
        var credentials = new InMemoryCredentialStore();
        await credentials.SetApiKeyAsync(ICredentialStore.DefaultApiKeyId, StandInServers.ApiKey);
        var subscriber = new NatsSubscriber(Options.Create(new NatsOptions { Url = _servers.NatsUrl! }), credentials, logger);
        await subscriber.StartAsync(StandInServers.PersonalTeamId, (e, ct) => events.Writer.WriteAsync(e, ct).AsTask());
        return subscriber;
    }

    private static async Task<NatsItemEvent> ReadAsync(Channel<NatsItemEvent> events, string itemId)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        while (true)
        {
            // Ends with OperationCanceledException if the id does not arrive within 15 seconds.
            var evt = await events.Reader.ReadAsync(timeout.Token);
            if (evt.Record.Id == itemId) return evt;
        }
    }

    private sealed class WarningCounter : ILogger<NatsSubscriber>
    {
        public int Warnings;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Interlocked, because the subscriber may log from its own threads while the test
            // reads the count.
            if (logLevel == LogLevel.Warning) Interlocked.Increment(ref Warnings);
        }
    }
}
