/*
 * Tests for UploadPipeline that push one queued job at a time through ProcessNextAsync. The Api
 * fake records calls and lets each test script the upload-URL, confirm and delete responses, and
 * StorageEndpoint records the PUTs. FakePlaceholderConverter records placeholder identity changes.
 * Each test writes a real file under Root, enqueues it and runs the pipeline. It then checks the
 * API call order, storage requests, stored file state, queue state and UploadFailed events; the
 * last test runs the hosted service under a stored Wi-Fi-only policy.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Events;
using NorvoNo.Core.Models;
using NorvoNo.Core.Network;
using NorvoNo.Core.Services;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Testing;

namespace NorvoNo.Tests.Sync;

public sealed class UploadPipelineTests : SyncTestBase
{
    /// <summary>
    /// Wrapped by the HttpClient in Pipeline, so every storage request is recorded here and given
    /// the configured status instead of being sent.
    /// </summary>
    private readonly StorageEndpoint _storage = new();
    private readonly FakePlaceholderConverter _converter = new();
    private readonly SyncEventBus _bus = new();

    /// <summary>
    /// A network monitor is passed only when a notifier is given, so pipelines built without a
    /// notifier get neither.
    /// </summary>
    private UploadPipeline Pipeline(IConfigChangeNotifier? notifier = null) => new(Api, Queue, new StreamingFileHasher(), Store,
        new ConflictDetector(), new HttpClient(_storage), NullLogger<UploadPipeline>.Instance, _converter,
        notifier is null ? null : StubNetworkMonitor.Instance, notifier, _bus);

    private async Task<(string Path, string Sha)> Enqueue(string relative, string content, string? itemId = null, string? parentId = null)
    {
        // Relative paths use backslashes; splitting and recombining makes them native, so
        // "Docs\\new.txt" becomes Root/Docs/new.txt.
        var path = Path.Combine([Root, .. relative.Split('\\')]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        _converter.AddPlaceholder(path);
        // Size is content.Length, which equals the UTF-8 byte count only because every test uses
        // ASCII content.
        await Queue.EnqueueAsync(new UploadJob(0, itemId, "team", parentId, path, Path.GetFileName(path), "text/plain", null,
            content.Length, UploadJobState.Pending, 0, null, T0, T0, Root));
        // Lowercase hex SHA-256 of the UTF-8 bytes, the same form the assertions expect in
        // requests and stored state.
        return (path, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content))));
    }

    [Fact]
    public async Task A_new_file_is_put_confirmed_recorded_and_its_placeholder_takes_the_new_identity()
    {
        var (path, sha) = await Enqueue("Docs\\new.txt", "hello", parentId: "d1");
        Api.Confirm = _ => "new-1";

        Assert.True(await Pipeline().ProcessNextAsync());

        // With no itemId there is no delete: one upload-URL request, then one confirm; 5 is the
        // length of "hello".
        Assert.Equal([new UploadUrlRequest(sha, 5, "text/plain", "new.txt", "d1"),
            new ConfirmUploadRequest(sha, "new.txt", "text/plain", 5, "d1", "team", "windows-sync")], Api.Calls);
        Assert.Equal([("PUT https://upload.test/put", "hello", "text/plain")], _storage.Requests);
        var state = (await Store.GetFileStateAsync("new-1"))!;
        Assert.Equal(("d1", "new.txt", "Docs\\new.txt", sha, HydrationState.Hydrated),
            (state.ParentId, state.WindowsName, state.RelativePath, state.LastKnownServerSha256, state.LocalHydrationState));
        Assert.Equal([(path, "new-1")], _converter.UpdateIdentityCalls);
        Assert.Empty(await Queue.GetPendingAsync());
    }

    [Fact]
    public async Task An_edit_whose_content_the_server_holds_is_confirmed_without_a_put_and_replaces_the_old_item()
    {
        await Store.UpsertFileStateAsync(new LocalFileState("old-1", "team", null, "r.txt", "r.txt", "r.txt", false, 2, "v1", "v1",
            HydrationState.Hydrated, T0, T0, T0));
        var (path, sha) = await Enqueue("r.txt", "v2", itemId: "old-1");
        // The URL is null, and the test expects no PUT, so the pipeline confirms using the
        // returned blob id.
        Api.UploadUrl = _ => new(true, "blob-9", null, "direct");
        Api.Confirm = _ => "new-2";
        LocalFileState? oldStateWhenDeleted = null;
        // Captures the old item's stored state at the moment of the server delete.
        Api.OnDelete = async id => oldStateWhenDeleted = await Store.GetFileStateAsync(id);

        Assert.True(await Pipeline().ProcessNextAsync());

        Assert.Empty(_storage.Requests);
        Assert.Equal([typeof(UploadUrlRequest), typeof(ConfirmUploadRequest), typeof(string)], Api.Calls.Select(c => c.GetType()));
        Assert.Equal("delete old-1", Api.Calls[2]);
        // Null here shows the old local state was removed before the delete call was made.
        Assert.Null(oldStateWhenDeleted);
        Assert.Null(await Store.GetFileStateAsync("old-1"));
        Assert.Equal(("r.txt", sha), await Store.GetFileStateAsync("new-2") is { } s ? (s.RelativePath, s.LocalContentSha256) : default);
        Assert.Equal([(path, "new-2")], _converter.UpdateIdentityCalls);
    }

    [Fact]
    public async Task Transient_failures_retry_up_to_the_limit_and_a_permanent_failure_is_reported_as_such()
    {
        var failures = new List<UploadFailedEventArgs>();
        _bus.UploadFailed += (_, e) => failures.Add(e);
        var pipeline = Pipeline();
        // A 503 from storage is handled as a transient failure.
        _storage.Status = HttpStatusCode.ServiceUnavailable;
        await Enqueue("a.txt", "a");

        // Each attempt returns true. Once the job reaches MaxRetryAttempts it is Failed, so the
        // next call finds nothing pending and returns false. With a limit of 3, events would
        // report attempts 1, 2 and 3 alongside three PUTs.
        for (var i = 0; i < Queue.MaxRetryAttempts; i++)
            Assert.True(await pipeline.ProcessNextAsync());
        Assert.False(await pipeline.ProcessNextAsync());

        var failed = Assert.Single(await Queue.GetRecentFailedAsync());
        Assert.Equal((UploadJobState.Failed, Queue.MaxRetryAttempts), (failed.State, failed.Attempts));
        Assert.Equal(Enumerable.Range(1, Queue.MaxRetryAttempts), failures.Select(f => f.Attempts));
        Assert.All(failures, f => Assert.False(f.IsPermanent));
        Assert.Equal(Queue.MaxRetryAttempts, _storage.Requests.Count);

        _storage.Status = HttpStatusCode.OK;
        // A confirm exception is reported as permanent, yet the job still shows in GetPendingAsync
        // carrying the message as LastError.
        Api.Confirm = _ => throw new InvalidOperationException("name rejected");
        await Enqueue("b.txt", "b");
        failures.Clear();

        Assert.True(await pipeline.ProcessNextAsync());

        Assert.True(Assert.Single(failures).IsPermanent);
        Assert.Equal("name rejected", (await Queue.GetPendingAsync()).Single(j => j.OriginalName == "b.txt").LastError);
    }

    [Fact]
    public async Task A_stop_mid_upload_puts_the_job_back_as_pending_and_reports_no_failure()
    {
        var failures = new List<UploadFailedEventArgs>();
        _bus.UploadFailed += (_, e) => failures.Add(e);
        using var stop = new CancellationTokenSource();
        // Cancels from inside the upload-URL callback, after the attempt has been counted; the
        // test expects the job back as Pending with one attempt.
        Api.UploadUrl = _ => { stop.Cancel(); return new(false, null, "https://upload.test/put", "direct"); };
        await Enqueue("stopped.txt", "stopped");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Pipeline().ProcessNextAsync(stop.Token));

        Assert.Empty(failures);
        var job = Assert.Single(await Queue.GetPendingAsync());
        Assert.Equal((UploadJobState.Pending, 1), (job.State, job.Attempts));
    }

    [Fact]
    public async Task A_stop_during_the_backoff_after_an_error_ends_the_run_loop_normally()
    {
        var pipeline = Pipeline();
        pipeline.Dispose(); // every pass of the loop now fails: its semaphore is gone
        // Cancels after 300 ms; the test passes only if RunLoopAsync returns rather than throwing.
        using var stop = new CancellationTokenSource(300);

        await pipeline.RunLoopAsync(stop.Token);
    }

    [Fact]
    public async Task A_stored_wifi_only_policy_holds_uploads_from_start_on_a_network_that_is_not_wifi()
    {
        // The policy is saved before the service starts, so it must be read at start-up rather
        // than learned from a notification.
        var stored = await Config.GetConfigAsync() with { SyncOnWiFiOnly = true };
        await Config.SaveConfigAsync(stored);
        var notifier = new ConfigChangeNotifier();
        var service = new UploadPipelineHostedService(Pipeline(notifier), Config, notifier,
            NullLogger<UploadPipelineHostedService>.Instance);
        await Enqueue("held.txt", "held");

        await service.StartAsync(default);
        try
        {
            // One second with the stub monitor and no storage request shows the held state.
            await Task.Delay(1000);
            Assert.Empty(_storage.Requests);

            notifier.NotifyChanged(stored with { SyncOnWiFiOnly = false });
            // Polls up to 100 times at 100 ms, about ten seconds, for the PUT after the policy is
            // lifted.
            for (var waited = 0; _storage.Requests.Count == 0 && waited < 100; waited++) await Task.Delay(100);
            Assert.Single(_storage.Requests);
        }
        finally
        {
            // Stopping in finally keeps the background loop from outliving the test.
            await service.StopAsync(default);
        }
    }

    private sealed class StorageEndpoint : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public List<(string Request, string Body, string? ContentType)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Records method with URI, the full body and the media type, the tuple the tests
            // compare against.
            Requests.Add(($"{request.Method} {request.RequestUri}", await request.Content!.ReadAsStringAsync(ct),
                request.Content.Headers.ContentType?.MediaType));
            // Returns Status with no body, so tests switch between success and failure by setting
            // it.
            return new HttpResponseMessage(Status);
        }
    }
}
