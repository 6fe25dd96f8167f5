/*
 * Compares two snapshots of HAM_LOG.DAT records, matched by record number, and reports only what
 * changed. If the current snapshot has fewer records than the previous one, it returns just the
 * full-resync flag. Otherwise each current record's joined-field signature is checked against its
 * earlier counterpart: new or changed live records become upserts, and records that have just
 * turned deleted are reported by number.
 */
using CyteLix.Core.Models;

namespace CyteLix.Core.Sync;

/// <summary>差分同期の結果。差分、または全件入れ替えの要否を表す。</summary>
public sealed class HamlogDiffResult
{
    /// <summary><see langword="true"/> のとき今回のレコード数が前回より少ないため、差分を適用せず全件同期に切り替える</summary>
    public required bool FullResyncRequired { get; init; }

    /// <summary>「前回」と内容が異なる（または新規の）移行対象レコード</summary>
    public required IReadOnlyList<HamlogRecord> Upserts { get; init; }

    /// <summary>今回新たに論理削除と判明したレコード番号</summary>
    public required IReadOnlyList<long> NewlyDeletedRecordNos { get; init; }
}

/// <summary>
/// HAM_LOG.DAT の「前回」と「今回」を比較し、移行対象のみを差分として抽出する。
/// </summary>
public static class HamlogDiffer
{
    /// <summary>
    /// The unit separator keeps field boundaries distinct, so "AB"+"C" and "A"+"BC" do not yield
    /// the same signature.
    /// </summary>
    private const string FieldSeparator = "\u001F";

    /// <summary>「前回」と「今回」を比較し、差分（または全件入れ替え）の要否を求める</summary>
    public static HamlogDiffResult Diff(IReadOnlyList<HamlogRecord> previous, IReadOnlyList<HamlogRecord> current)
    {
        if (current.Count < previous.Count)
        {
            return new HamlogDiffResult
            {
                FullResyncRequired = true,
                Upserts = [],
                NewlyDeletedRecordNos = [],
            };
        }

        // ToDictionary throws if the previous snapshot holds a duplicate record number.
        var previousByNo = previous.ToDictionary(r => r.RecordNo);
        var upserts = new List<HamlogRecord>();
        var newlyDeleted = new List<long>();
        foreach (var record in current)
        {
            if (!previousByNo.TryGetValue(record.RecordNo, out var before))
            {
                // A record that is new but already deleted is skipped entirely, and no deletion is
                // reported for it.
                if (!record.IsDeleted)
                {
                    upserts.Add(record); // 新規レコード
                }

                continue;
            }

            // The signature trims trailing whitespace and leaves out RawRecord, so padding-only
            // changes count as unchanged.
            if (Signature(record) == Signature(before))
            {
                continue;
            }

            // A record that was deleted before and changed while still deleted matches neither
            // branch and is ignored. A deleted record that becomes live again is an upsert.
            if (record.IsDeleted && !before.IsDeleted)
            {
                newlyDeleted.Add(record.RecordNo);
            }
            else if (!record.IsDeleted)
            {
                upserts.Add(record);
            }
        }

        return new HamlogDiffResult
        {
            FullResyncRequired = false,
            Upserts = upserts,
            NewlyDeletedRecordNos = newlyDeleted,
        };
    }

    /// <summary>移行先の値を結合した「比較用の文字列」。ユニット区切りで結合する</summary>
    private static string Signature(HamlogRecord r) => string.Join(FieldSeparator,
    [
        r.IsDeleted ? "1" : "0",
        r.Callsign.TrimEnd(),
        r.Date.TrimEnd(),
        r.Time.TrimEnd(),
        r.IsUtc ? "U" : "J",
        r.His.TrimEnd(),
        r.My.TrimEnd(),
        r.Freq.TrimEnd(),
        r.Mode.TrimEnd(),
        r.Code.TrimEnd(),
        r.Gl.TrimEnd(),
        r.Qsl.TrimEnd(),
        r.Name.TrimEnd(),
        r.Qth.TrimEnd(),
        r.Remarks1.TrimEnd(),
        r.Remarks2.TrimEnd(),
        r.Dc12.ToString(),
    ]);
}
