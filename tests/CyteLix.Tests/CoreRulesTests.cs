/*
 * Checks the sync rules on plain values, with no files or server: HamlogDiffer comparing two
 * record snapshots by record number, and QslCharMapping validating, building and extracting
 * per-slot QSL letters. Each test builds its input inline and asserts only on what the call
 * returns.
 */
using CyteLix.Core.Models;
using CyteLix.Core.Sync;
using Xunit;

namespace CyteLix.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Every record shares one date and time, so only the record number, callsign, deleted flag and
    /// name change between snapshots.
    /// </summary>
    private static HamlogRecord Rec(long no, string call, bool deleted = false, string name = "") =>
        new() { RecordNo = no, Callsign = call, Date = "24/05/01", Time = "1200", IsDeleted = deleted, Name = name };

    [Fact]
    public void Differ_reports_new_changed_and_newly_deleted_records()
    {
        var previous = new[] { Rec(1, "JA1AAA"), Rec(2, "JA1BBB"), Rec(3, "JA1CCC"), Rec(4, "JA1DDD", deleted: true) };
        // Record 2 changes its name and 5 is new, so both are upserts. Record 3 turns deleted.
        // Record 4 was already deleted, so its name change is ignored. Record 6 arrives deleted,
        // so it is neither upserted nor newly deleted.
        var current = new[]
        {
            Rec(1, "JA1AAA"), Rec(2, "JA1BBB", name: "太郎"), Rec(3, "JA1CCC", deleted: true),
            Rec(4, "JA1DDD", deleted: true, name: "x"), Rec(5, "JA1EEE"), Rec(6, "JA1FFF", deleted: true),
        };

        var diff = HamlogDiffer.Diff(previous, current);

        Assert.False(diff.FullResyncRequired);
        Assert.Equal([2L, 5], diff.Upserts.Select(r => r.RecordNo));
        Assert.Equal([3L], diff.NewlyDeletedRecordNos);
    }

    [Fact]
    public void Differ_asks_for_a_full_resync_when_records_vanished()
    {
        // Record 2 is missing from the current snapshot, and the differ answers that with a full
        // resync and no upserts.
        var diff = HamlogDiffer.Diff([Rec(1, "JA1AAA"), Rec(2, "JA1BBB")], [Rec(1, "JA1AAA")]);

        Assert.True(diff.FullResyncRequired);
        Assert.Empty(diff.Upserts);
    }

    [Fact]
    public void Qsl_validation_flags_reserved_duplicate_and_invalid_letters()
    {
        // "N" is reserved. "x" and "X" clash regardless of case, and both slots report the clash
        // in uppercase. "1" is not a letter.
        var (ok, v) = QslCharMapping.ValidateCharsBySlot(new Dictionary<string, string>
        {
            ["direct"] = "N", ["hqsl"] = "x", ["eqsl"] = "X", ["lotw"] = "1",
        });

        Assert.False(ok);
        Assert.Equal("N は予約済み文字のため使用できません", v["direct"]);
        Assert.Equal("X は他の項目と重複しています", v["hqsl"]);
        Assert.Equal("X は他の項目と重複しています", v["eqsl"]);
        Assert.Equal("半角英字1文字を入力してください", v["lotw"]);
        // Extracting from null mappings must still give letters that pass validation.
        Assert.True(QslCharMapping.ValidateCharsBySlot(QslCharMapping.ExtractCharsBySlot(null)).IsValid);
    }

    [Fact]
    public void Qsl_letters_built_into_mappings_are_extracted_back_by_slot()
    {
        var chars = new Dictionary<string, string> { ["direct"] = "p", ["hqsl"] = "Q", ["eqsl"] = "S", ["lotw"] = "T" };

        // The lowercase "p" is stored in uppercase, as both the route key and the extracted letter
        // show.
        var mappings = QslCharMapping.BuildFromChars(chars);

        Assert.Equal("direct", mappings.Route["P"].Paper);
        Assert.Equal(new Dictionary<string, string> { ["direct"] = "P", ["hqsl"] = "Q", ["eqsl"] = "S", ["lotw"] = "T" },
            QslCharMapping.ExtractCharsBySlot(mappings));
        Assert.Equal("D", QslCharMapping.ExtractCharsBySlot(QslCharMapping.Default())["direct"]);
    }
}
