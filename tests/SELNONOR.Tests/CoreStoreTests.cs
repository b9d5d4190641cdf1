/*
 * Exercises the local database and the outbox queue, each test in its own temporary folder that
 * Dispose deletes with everything in it.
 */
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Tests;

/// <summary>The local store under every job: migrations and the outbox's order.</summary>
public sealed class CoreStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "selnonor-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void LocalDb_runs_each_product_step_once_and_quarantines_a_broken_file()
    {
        var runs = 0;
        SchemaStep step = (cn, tx) => { runs++; LocalDb.Exec(cn, "CREATE TABLE extra (id TEXT);", tx); };
        for (var i = 0; i < 2; i++)
        {
            using var db = new LocalDb(_dir, [step]);
            // The version reads 2 on both openings although the step ran once, so reopening finds
            // the stored version and skips the step.
            Assert.Equal(2L, db.Run(cn => (long)LocalDb.Scalar(cn, "PRAGMA user_version;")!));
            Assert.Null(db.RecoveredFromCorruption);
        }
        Assert.Equal(1, runs);

        // The database is closed by now. Replacing its file with text makes the next opening
        // unable to read it, so the file is set aside at the path RecoveredFromCorruption gives
        // and a new database is built, which runs the step a second time.
        File.WriteAllText(Path.Combine(_dir, ProductInfo.DatabaseFile), "not a database");
        using var fresh = new LocalDb(_dir, [step]);
        Assert.NotNull(fresh.RecoveredFromCorruption);
        Assert.True(File.Exists(fresh.RecoveredFromCorruption));
        Assert.Equal(2, runs);
    }

    [Fact]
    public void OutboxQueue_keeps_order_sets_rejected_aside_and_retries_at_the_end()
    {
        using var db = new LocalDb(_dir, []);
        var queue = new OutboxQueue(db);
        var ops = new[] { "A", "B", "C" }
            .Select(l => new OutboxOperation { Label = l, Detail = "1 000 F", Path = "api/x", JsonBody = "{}", Amount = 1000m })
            .ToArray();
        foreach (var op in ops) queue.Enqueue(op);
        Assert.Equal(["A", "B", "C"], queue.Snapshot().Select(o => o.Label));
        Assert.Equal("1 000 F", queue.Snapshot()[0].Detail);

        // Rejecting the head takes it out of Count and records one attempt with its error. A
        // failed attempt on the next operation keeps it queued with its attempt counted.
        queue.MoveToRejected(ops[0].Id, "HTTP 400 : stock insuffisant");
        queue.MarkAttempt(ops[1].Id, "HTTP 503");
        Assert.Equal(2, queue.Count);
        var rejected = Assert.Single(queue.RejectedSnapshot());
        Assert.Equal(("HTTP 400 : stock insuffisant", 1), (rejected.LastError, rejected.Attempts));
        Assert.Equal(1, queue.Snapshot()[0].Attempts);

        // A retried operation goes to the end, behind those that waited meanwhile, and leaves the
        // rejected list.
        queue.RetryRejected(ops[0].Id);
        Assert.Equal(["B", "C", "A"], queue.Snapshot().Select(o => o.Label));
        Assert.Equal(0, queue.RejectedCount);

        queue.Remove(ops[1].Id);
        Assert.Equal(["C", "A"], queue.Snapshot().Select(o => o.Label));
    }
}
