/*
 * Exercises the HAMLOG file layer on bytes built by HdbBuilder: HamlogHdbReader's field mapping,
 * the Shift-JIS CSV writer and parser round trip, and HamlogSnapshotStore. For the store it covers
 * the tail check, the retrying read, and the per-callsign baseline CRC and pending-ack lists. Each
 * test works in a fresh temp folder.
 */
using CyteLix.Core.Models;
using CyteLix.Infrastructure.Hamlog;
using Xunit;

namespace CyteLix.Tests;

public class HamlogFileTests
{
    [Fact]
    public void Reader_maps_deleted_rows_utc_times_and_the_ign_callsign_split()
    {
        // Rows 2 and 3 split the callsign across CALLS and IGN. Row 3 also sets FLAG to 2. Row 4
        // puts a bare suffix in IGN.
        var bytes = HdbBuilder.Build(
        [
            new HdbRow("JA1ABC", Time: "0905", Utc: true, Name: "山田"),
            new HdbRow("JA1", " ABC 2", Deleted: true),
            new HdbRow("JA1", " ABC 7/P", Flag: 0x0002),
            new HdbRow("JA1ABC", "D"),
        ]);

        var snapshot = new HamlogHdbReader().ReadBytes(bytes);

        var r = snapshot.Records;
        // Record numbers count from 1 in file order, and deleted rows are counted too.
        Assert.Equal([1L, 2, 3, 4], r.Select(x => x.RecordNo));
        Assert.Equal(("JA1ABC", "24/05/01", "0905", true, "山田"), (r[0].Callsign, r[0].Date, r[0].Time, r[0].IsUtc, r[0].Name));
        Assert.False(r[0].IsDeleted);
        // The expected callsigns show how CALLS and IGN are joined: " ABC 2" gives "JA1ABC/2", "
        // ABC 7/P" gives "7/JA1ABC/P", and "D" is appended directly.
        Assert.Equal(("JA1ABC/2", true, false), (r[1].Callsign, r[1].IsDeleted, r[1].IsUtc));
        Assert.Equal("7/JA1ABC/P", r[2].Callsign);
        Assert.Equal(2, r[2].Dc12);
        Assert.Equal("JA1ABCD", r[3].Callsign);
        // The date comes from the header's last-update bytes, which HdbBuilder sets to 24, 5, 1.
        Assert.Equal(new DateOnly(2024, 5, 1), snapshot.LastUpdated);
    }

    [Fact]
    public void Csv_round_trip_keeps_quoted_commas_utc_flags_and_japanese_text()
    {
        // The first record holds a comma, quotes and Japanese text. The writer must quote, escape
        // and encode them in Shift-JIS so the parser can recover them.
        HamlogRecord[] records =
        [
            new() { RecordNo = 0, Callsign = "JA1ABC", Date = "24/05/01", Time = "0848", IsUtc = true, Name = "山田", Qth = "東京都", Remarks1 = "a,b \"c\"", Dc12 = 2 },
            new() { RecordNo = 12, Callsign = "JH1XYZ/1", Date = "24/05/02", Time = "2359", Mode = "SSB", Freq = "430" },
        ];

        var bytes = new HamlogCsvWriter().ToShiftJisBytes(records);
        var parsed = new HamlogCsvParser().Parse(bytes);

        Assert.Equal(2, parsed.Count);
        Assert.Equal((0L, "JA1ABC", "0848", true, "山田", "東京都", "a,b \"c\"", 2),
            (parsed[0].RecordNo, parsed[0].Callsign, parsed[0].Time, parsed[0].IsUtc, parsed[0].Name, parsed[0].Qth, parsed[0].Remarks1, parsed[0].Dc12));
        Assert.Equal((12L, "JH1XYZ/1", "2359", false, "SSB", "430"),
            (parsed[1].RecordNo, parsed[1].Callsign, parsed[1].Time, parsed[1].IsUtc, parsed[1].Mode, parsed[1].Freq));
    }

    [Fact]
    public void IsConsistent_accepts_the_end_marker_or_none_and_refuses_anything_else()
    {
        // Both files pass the check: one ends with the end marker byte, the other ends right after
        // its last record.
        var withMarker = HdbBuilder.Build([new HdbRow("JA1ABC")]);
        var without = HdbBuilder.Build([new HdbRow("JA1ABC")], endMarker: false);
        var wrongTail = (byte[])withMarker.Clone();
        // Changing the marker to a space, or cutting five bytes off the end, leaves a tail that
        // doesn't fit the header, so both are refused.
        wrongTail[^1] = 0x20;

        Assert.True(HamlogSnapshotStore.IsConsistent(withMarker));
        Assert.True(HamlogSnapshotStore.IsConsistent(without));
        Assert.False(HamlogSnapshotStore.IsConsistent(wrongTail));
        Assert.False(HamlogSnapshotStore.IsConsistent(withMarker[..^5]));
    }

    [Fact]
    public async Task A_torn_hdb_is_refused_after_its_retries()
    {
        var dir = HdbBuilder.TempDir();
        var path = Path.Combine(dir, "torn.hdb");
        // Cutting 40 bytes ends the file inside the second record, so every read attempt finds it
        // inconsistent.
        File.WriteAllBytes(path, HdbBuilder.Build([new HdbRow("JA1ABC"), new HdbRow("JA2ABC")])[..^40]);
        var store = new HamlogSnapshotStore(baselineDir: dir, maxRetries: 2, retryDelay: TimeSpan.FromMilliseconds(1));

        // After two retries 1 ms apart, the store gives up with HamlogLockedException wrapping an
        // InvalidDataException.
        var ex = await Assert.ThrowsAsync<HamlogLockedException>(() => store.ReadConsistentAsync(path));
        Assert.IsType<InvalidDataException>(ex.InnerException);
    }

    [Fact]
    public async Task Baseline_crc_and_pending_acks_are_kept_per_callsign()
    {
        var dir = HdbBuilder.TempDir();
        var store = new HamlogSnapshotStore(baselineDir: dir);
        var hdb = HdbBuilder.Write(dir, [new HdbRow("JA1ABC")]);
        var snapshot = await store.ReadConsistentAsync(hdb);

        Assert.Null(store.GetBaselineCrc("cs-1"));
        await store.SaveBaselineAsync("cs-1", snapshot.Bytes);
        Assert.Equal(snapshot.Crc32, store.GetBaselineCrc("cs-1"));
        Assert.Null(store.GetBaselineCrc("cs-2"));

        // Pending acks merge into one set per callsign: 0 is dropped, the repeated 5 is kept once,
        // and cs-2 stays empty.
        await store.AddPendingAckAsync("cs-1", [3, 0, 5]);
        await store.AddPendingAckAsync("cs-1", [5, 7]);
        Assert.Equal([3L, 5, 7], store.LoadPendingAck("cs-1").Order());
        Assert.Empty(store.LoadPendingAck("cs-2"));
        store.ClearPendingAck("cs-1");
        Assert.Empty(store.LoadPendingAck("cs-1"));
    }
}
