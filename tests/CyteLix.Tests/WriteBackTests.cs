/*
 * Checks writing web QSOs back into an HDB. HamlogExportService takes the stub's export CSV and
 * applies it with HamlogDllWriter. It queues the updated record numbers as pending acks, which the
 * next import clears. SyncOrchestrator chains import, write-back and a cooldown. Services builds
 * all of these over one temp folder, and StubServer seeds the web side.
 */
using CyteLix.Core.Models;
using CyteLix.Infrastructure;
using CyteLix.Infrastructure.Diagnostics;
using CyteLix.Infrastructure.Garvetia;
using CyteLix.Infrastructure.Hamlog;
using Xunit;

namespace CyteLix.Tests;

public class WriteBackTests
{
    /// <summary>Hamlog50.dll's stand-in is built beside the tests.</summary>
    private static readonly string DllDir = AppContext.BaseDirectory;

    /// <summary>
    /// These become records 1 to 3. Record 2 (JA1BBB at 0700) shares its key with the web-edited
    /// seed QSO.
    /// </summary>
    private static readonly HdbRow[] Hdb = [new("JA1AAA"), new("JA1BBB", Time: "0700"), new("JA1CCC")];

    /// <summary>Two QSOs only the web has, and HDB record 2 edited on the web.</summary>
    private static readonly HamlogRecord[] Seed =
    [
        new() { RecordNo = 0, Callsign = "JA2NEW", Date = "24/06/01", Time = "1015", Name = "山田", Mode = "CW" },
        new() { RecordNo = 0, Callsign = "JH3NEW/3", Date = "24/06/02", Time = "2140", IsUtc = true, Dc12 = 2 },
        new() { RecordNo = 2, Callsign = "JA1BBB", Date = "24/05/01", Time = "0700", His = "599", My = "599", Freq = "7.012", Mode = "CW", Remarks1 = "web edit" },
    ];

    private static (HamlogExportService Export, HamlogImportService Import, HamlogSnapshotStore Store, string Dir, DiagnosticBackupService Diag)
        Services(GarvetiaApiClient client)
    {
        // This second DiagnosticBackupService points at the same diagnostics folder and gives the
        // test its own BeginCycle. Export and import share one snapshot store.
        var (import, store, dir) = StubServer.ImportService(client);
        var diag = new DiagnosticBackupService(rootOverride: Path.Combine(dir, "diagnostics"));
        return (new HamlogExportService(client, new HamlogCsvParser(), new HamlogDllWriter(), diag, store), import, store, dir, diag);
    }

    [Fact]
    public async Task Write_back_appends_new_qsos_updates_the_edited_one_and_the_next_import_sends_it()
    {
        await using var stub = await StubServer.StartAsync(Seed);
        var (export, import, store, dir, diag) = Services(await stub.SignedInClientAsync());
        var hdb = HdbBuilder.Write(dir, Hdb);
        // This import reaches the stub while the web edit of JA1BBB is still unsent. The stub
        // keeps the edit and counts that row as skipped.
        var before = await import.SyncAsync(hdb, StubServer.CallsignId);
        var cycle = diag.BeginCycle(StubServer.CallsignId);

        // The diff export holds the three unsent QSOs: the two with record number 0 are appended,
        // and record 2 is updated in place.
        var result = await export.SyncAsync(hdb, StubServer.CallsignId, DllDir, cycle);

        Assert.True(result.Ok, result.Message);
        Assert.Equal((2, 1, 0), (result.Write!.Appended, result.Write.Updated, result.Write.Errors.Count));
        // Appended records follow the existing three, so they sit at indexes 3 and 4.
        var records = (await new HamlogHdbReader().ReadAsync(hdb)).Records;
        Assert.Equal(5, records.Count);
        Assert.Equal(("JA1BBB", "0700", "web edit"), (records[1].Callsign, records[1].Time, records[1].Remarks1));
        Assert.Equal(("JA2NEW", "24/06/01", "1015", false, "山田", "CW"),
            (records[3].Callsign, records[3].Date, records[3].Time, records[3].IsUtc, records[3].Name, records[3].Mode));
        Assert.Equal(("JH3NEW/3", "2140", true, 2), (records[4].Callsign, records[4].Time, records[4].IsUtc, records[4].Dc12));
        Assert.Equal([2L], store.LoadPendingAck(StubServer.CallsignId));
        Assert.Equal(1, before.Import!.Skipped);
        // The cycle folder keeps the CSV received from the stub and a gzip copy of the HDB taken
        // before writing.
        Assert.Equal(["export-received.csv", "hdb-before.hdb.gz"],
            Directory.GetFiles(Path.Combine(dir, "diagnostics", cycle)).Select(Path.GetFileName).Order());

        // Records 2, 4 and 5 changed, so all three are sent. The stub already holds the same
        // content under each key, so all three count as unchanged, and the ack for record 2 is
        // cleared.
        var after = await import.SyncAsync(hdb, StubServer.CallsignId);

        Assert.Equal((3, 3, 0), (after.UpsertCount, after.Import!.Unchanged, after.Import.Updated));
        Assert.Empty(store.LoadPendingAck(StubServer.CallsignId));
    }

    [Fact]
    public async Task Write_back_queues_only_the_updates_that_succeeded_for_the_ack()
    {
        // Record 9 is not in the HDB, so its update fails and must stay unacknowledged.
        await using var stub = await StubServer.StartAsync(
            [.. Seed, new() { RecordNo = 9, Callsign = "JA1DDD", Date = "24/05/02", Time = "0900", Remarks1 = "web edit" }]);
        var (export, _, store, dir, _) = Services(await stub.SignedInClientAsync());
        var hdb = HdbBuilder.Write(dir, Hdb);

        var result = await export.SyncAsync(hdb, StubServer.CallsignId, DllDir);

        // Record 2 updates, but record 9 fails. That leaves one error and only 2 in the ack queue.
        Assert.Equal((1, 1), (result.Write!.Updated, result.Write.Errors.Count));
        Assert.Equal([2L], store.LoadPendingAck(StubServer.CallsignId));
    }

    [Fact]
    public async Task Write_back_refuses_before_any_export_job_when_the_hdb_is_in_use_or_the_dll_is_missing()
    {
        await using var stub = await StubServer.StartAsync(Seed);
        // Not signed in: an export job would raise GarvetiaAuthException instead of a refusal.
        var (export, _, _, dir, _) = Services(stub.NewClient());
        var hdb = HdbBuilder.Write(dir, Hdb);

        CyteLix.Core.Sync.HamlogExportSyncResult inUse;
        // FileShare.None holds the HDB exclusively, so the export finds it in use. The handle
        // closes before the next call.
        using (new FileStream(hdb, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            inUse = await export.SyncAsync(hdb, StubServer.CallsignId, DllDir);
        }
        // A folder without the DLL must also be refused before any export job starts.
        var noDll = await export.SyncAsync(hdb, StubServer.CallsignId, Path.Combine(dir, "no-hamlog"));

        Assert.False(inUse.Ok);
        Assert.Contains("使用中", inUse.Message);
        Assert.False(noDll.Ok);
        Assert.Contains("Hamlog50.dll が見つかりません", noDll.Message);
    }

    [Fact]
    public async Task Orchestrator_runs_import_then_write_back_then_holds_the_cooldown()
    {
        await using var stub = await StubServer.StartAsync(Seed);
        var (export, import, _, dir, diag) = Services(await stub.SignedInClientAsync());
        var hdb = HdbBuilder.Write(dir, Hdb);
        using var orchestrator = new SyncOrchestrator(new HamlogDllWriter(), import, export, diag, new AppChannel("test"));
        string? completed = null;
        // The handler keeps the summary of the last finished cycle, which must equal what
        // TriggerManualSyncAsync returns.
        orchestrator.CycleCompleted += (_, text) => completed = text;

        // A nonexistent HDB path gets a message asking to set the callsign and HDB in settings.
        orchestrator.Configure(true, SyncDirection.Bidirectional, Path.Combine(dir, "missing.hdb"), StubServer.CallsignId, DllDir);
        var missing = await orchestrator.TriggerManualSyncAsync();
        orchestrator.Configure(true, SyncDirection.Bidirectional, hdb, StubServer.CallsignId, DllDir);
        // The import adds JA1AAA and JA1CCC and skips JA1BBB. The write-back then appends the two
        // web QSOs and applies the edit.
        var first = await orchestrator.TriggerManualSyncAsync();
        // Triggered again right away, the run is refused by the one-minute cooldown, so the HDB
        // stays at five records.
        var second = await orchestrator.TriggerManualSyncAsync();

        Assert.Contains("設定でコールサインと HDB ファイルを指定", missing);
        Assert.Contains("取込: 新規 2 / 更新 0 / 同一 0 / スキップ 1", first);
        Assert.Contains("書戻し: 追加 2 / 更新 1 / スキップ 0", first);
        Assert.Equal(first, completed);
        Assert.Contains("1 分経過していません", second);
        Assert.Equal(5, (await new HamlogHdbReader().ReadAsync(hdb)).Records.Count);
    }
}
