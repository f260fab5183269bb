/*
 * Tests the sync protection guard on hand-built dry-run plans, and the rclone log parser on a
 * written JSON log. Plan fills an RcloneLogPlan with the given transfers and a count of generated
 * deletes. FromFileIni loads protection settings from a throwaway File.ini. Each guard test checks
 * the decision's action, counts or reason, then the rclone arguments BuildSyncCommandArgs makes
 * from it.
 */
using LanveDex.Core.Config;
using LanveDex.Core.Rclone;
using LanveDex.Core.Sync;

namespace LanveDex.Tests;

/// <summary>The protection decision on a dry-run plan, and the rclone arguments it builds.</summary>
public class SyncProtectionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty local folder
    /// and adds files where the guard must see a non-empty source.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("lanvedex-protect-").FullName;

    public void Dispose() => Directory.Delete(_local, recursive: true);

    private static RcloneLogPlan Plan(string[] transfer, int deletes)
    {
        var plan = new RcloneLogPlan();
        plan.ToTransfer.AddRange(transfer);
        // A count of 3 gives old/0.bak, old/1.bak and old/2.bak.
        plan.ToDelete.AddRange(Enumerable.Range(0, deletes).Select(i => $"old/{i}.bak"));
        return plan;
    }

    private static SyncProtectionSettings FromFileIni(params string[] lines)
    {
        var dir = Directory.CreateTempSubdirectory("lanvedex-ini-").FullName;
        File.WriteAllLines(Path.Combine(dir, "File.ini"), lines);
        // With no lines, the first test expects the default max-delete of 500; the folder is
        // removed once the settings are loaded.
        var settings = IniConfigLoader.Load(dir).Protection;
        Directory.Delete(dir, recursive: true);
        return settings;
    }

    [Fact]
    public void Suspicious_transfers_are_counted_and_excluded_by_exact_path()
    {
        // Makes the local folder non-empty, so the empty-folder block does not apply.
        File.WriteAllText(Path.Combine(_local, "keep.docx"), "x");
        var settings = FromFileIni();
        var decision = SyncProtectionGuard.EvaluateWithPaths(settings, _local,
            Plan(["docs/report.docx", "docs/report.docx.locked", "HOW_TO_DECRYPT[1].txt"], 0), false);

        Assert.Equal(SyncProtectionAction.ProceedWithDeletes, decision.Action);
        // Of the three transfers, report.docx.locked and the HOW_TO_DECRYPT note count as
        // suspicious; the plain report.docx does not.
        Assert.Equal(2, decision.SuspiciousTransfers);
        // Each suspicious path gets an --exclude anchored with a leading slash, with square
        // brackets escaped for rclone's filter syntax, followed by the 500 delete cap.
        Assert.Equal(
            ["sync", "L", "R", "--exclude", "/docs/report.docx.locked", "--exclude", @"/HOW_TO_DECRYPT\[1\].txt", "--max-delete", "500"],
            SyncProtectionGuard.BuildSyncCommandArgs("L", "R", decision, settings));
    }

    [Fact]
    public void Deletes_switched_off_in_File_ini_copy_instead_of_sync()
    {
        var settings = FromFileIni("SyncDeletes=0");
        // With SyncDeletes=0 the three planned deletes do not block; the run becomes a copy and no
        // --max-delete is added.
        var decision = SyncProtectionGuard.EvaluateWithPaths(settings, _local, Plan([], 3), false);

        Assert.Equal(SyncProtectionAction.ProceedWithoutDeletes, decision.Action);
        Assert.Equal(["copy", "L", "R"], SyncProtectionGuard.BuildSyncCommandArgs("L", "R", decision, settings));
    }

    [Fact]
    public void Empty_local_folder_or_too_many_deletes_block_until_forced()
    {
        var settings = FromFileIni("SyncMaxDeletes=2");
        Assert.Equal(2, settings.MaxDeletes);

        // An empty local folder with one planned delete blocks even though 1 is under the limit of
        // 2.
        var empty = SyncProtectionGuard.EvaluateWithPaths(settings, _local, Plan([], 1), false);
        Assert.Equal(SyncProtectionAction.BlockRequireForce, empty.Action);
        Assert.Contains("sem ficheiros", empty.Reason);

        Directory.CreateDirectory(Path.Combine(_local, "sub"));
        File.WriteAllText(Path.Combine(_local, "sub", "kept.bak"), "x");
        // Three deletes over SyncMaxDeletes=2 block, while the following check shows 2 still
        // passes, so the limit is inclusive.
        var tooMany = SyncProtectionGuard.EvaluateWithPaths(settings, _local, Plan([], 3), false);
        Assert.Equal(SyncProtectionAction.BlockRequireForce, tooMany.Action);
        Assert.Contains("SyncMaxDeletes=2", tooMany.Reason);
        Assert.Equal(SyncProtectionAction.ProceedWithDeletes, SyncProtectionGuard.EvaluateWithPaths(settings, _local, Plan([], 2), false).Action);

        // Forcing lets the same three-delete plan through, and its arguments carry no
        // --max-delete, so rclone is not capped either.
        var forced = SyncProtectionGuard.EvaluateWithPaths(settings, _local, Plan([], 3), true);
        Assert.Equal(SyncProtectionAction.ProceedWithDeletes, forced.Action);
        Assert.Equal(["sync", "L", "R"], SyncProtectionGuard.BuildSyncCommandArgs("L", "R", forced, settings));
    }

    [Fact]
    public void Rclone_1_60_dry_run_and_real_run_messages_are_counted()
    {
        var log = Path.Combine(_local, "rclone.log");
        // Dry-run skip lines feed the plan, real copy and delete lines feed the results, and the
        // error line is what FirstError returns.
        File.WriteAllLines(log,
        [
            """{"level":"warning","msg":"Skipped copy as --dry-run is set (size 4Ki)","object":"new.bak","size":4096}""",
            """{"level":"warning","msg":"Skipped delete as --dry-run is set (size 4Ki)","object":"gone.bak","size":4096}""",
            """{"level":"info","msg":"Copied (new)","object":"a.bak"}""",
            """{"level":"info","msg":"Copied (replaced existing)","object":"b.bak"}""",
            """{"level":"info","msg":"Deleted","object":"c.bak"}""",
            """{"level":"error","msg":"Failed to copy: 550 denied","object":"d.bak"}""",
        ]);

        var plan = RcloneLogParser.Parse(log);

        Assert.Equal(["new.bak"], plan.ToTransfer);
        Assert.Equal(["gone.bak"], plan.ToDelete);
        Assert.Equal(["a.bak", "b.bak"], plan.Copied);
        Assert.Equal(["c.bak"], plan.Deleted);
        // FirstError joins the object and the message with a space, a colon and a space.
        Assert.Equal("d.bak : Failed to copy: 550 denied", RcloneLogParser.FirstError(log));
    }
}
