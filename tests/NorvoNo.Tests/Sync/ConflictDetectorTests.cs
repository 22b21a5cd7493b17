/*
 * Drives ConflictDetector through a table of upload jobs against stored file states, checking when
 * it chooses NewFile, SafeUpdate or KeepBoth and which parent it uses, then checks the conflict
 * name it builds, including the trimming of long names.
 */
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;

namespace NorvoNo.Tests.Sync;

public sealed class ConflictDetectorTests : SyncTestBase
{
    [Fact]
    public async Task Decisions_follow_the_job_hash_the_server_baseline_and_the_recorded_local_content()
    {
        // The server argument is the last known server hash and local is the recorded local hash;
        // every state has parent "p-state".
        LocalFileState State(string id, string? server, string? local) =>
            new(id, "team", "p-state", "Report.docx", "Report.docx", "Report.docx", false, 1, server, local, HydrationState.Hydrated, T0, T0, T0);
        // The job's id is the item id it targets, sha is the hash of the content to upload, and
        // the parent defaults to "p-job".
        UploadJob Job(string? id, string? sha, string? parent = "p-job") =>
            new(1, id, "team", parent, "/r", "Report.docx", "text/plain", sha, 1, UploadJobState.Pending, 0, null, T0, T0);
        await Store.UpsertFileStateAsync(State("nobase", null, "L"));
        await Store.UpsertFileStateAsync(State("localonly", "S", "S"));
        await Store.UpsertFileStateAsync(State("norecord", "S", null));
        await Store.UpsertFileStateAsync(State("both", "S2", "S1"));
        var detector = new ConflictDetector();
        Task<UploadDecision> Decide(UploadJob job) => detector.DecideAsync(job, Store);

        // A job with no item id, or with an id that has no stored state, becomes a new file under
        // the job's parent.
        Assert.Equal(new NewFile("p-job"), await Decide(Job(null, "J")));
        Assert.Equal(new NewFile("p-job"), await Decide(Job("unknown", "J")));
        // SafeUpdate cases: no server baseline; no job hash; a job hash equal to the baseline (S2
        // against S2); no recorded local hash; and local equal to the server hash.
        Assert.Equal(new SafeUpdate("nobase"), await Decide(Job("nobase", "J")));
        Assert.Equal(new SafeUpdate("both"), await Decide(Job("both", null)));
        Assert.Equal(new SafeUpdate("both"), await Decide(Job("both", "S2")));
        Assert.Equal(new SafeUpdate("norecord"), await Decide(Job("norecord", "J")));
        Assert.Equal(new SafeUpdate("localonly"), await Decide(Job("localonly", "J")));

        // KeepBoth is the only outcome once baseline S2 and recorded local S1 are both present and
        // differ and the job hash J matches neither of them.
        var keepBoth = Assert.IsType<KeepBoth>(await Decide(Job("both", "J")));
        Assert.Matches(@"^Report \(conflict \d{8}T\d{9}\)\.docx$", keepBoth.ConflictName);
        Assert.Equal("p-job", keepBoth.ParentId);
        // When the job has no parent of its own, the conflict copy falls back to the parent
        // recorded in the stored state.
        Assert.Equal("p-state", Assert.IsType<KeepBoth>(await Decide(Job("both", "J", parent: null))).ParentId);

        // The suffix is the timestamp formatted as date, T and time down to milliseconds, inserted
        // before the extension: Report.docx becomes Report (conflict 20250506T070809000).docx for
        // T0.
        Assert.Equal("Report (conflict 20250506T070809000).docx", ConflictDetector.BuildConflictName("Report.docx", T0));
        // 300 a's plus ".txt" would exceed 255 characters, so the base name is cut while the
        // suffix and the extension are kept, giving exactly 255.
        var longName = ConflictDetector.BuildConflictName(new string('a', 300) + ".txt", T0);
        Assert.Equal(255, longName.Length);
        Assert.EndsWith("a (conflict 20250506T070809000).txt", longName);
    }
}
