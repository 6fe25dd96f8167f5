/*
 * Holds the table from one half-width letter to a paper/electronic send state, plus the fixed slot
 * list that seeds, reads back, rebuilds and checks that table. Slots is the shared source: Default
 * keys each slot's state pair by its default letter, ExtractCharsBySlot turns a table back into
 * slot-to-letter form for editing, and BuildFromChars turns the edited letters into a table again.
 * ValidateCharsBySlot checks edited letters separately, because BuildFromChars applies no checks
 * of its own.
 */
namespace CyteLix.Core.Models;

/// <summary>規約 1.3 / 2.4 ─ 送信手段別のマッピング。</summary>
public sealed class QslCharMappings
{
    public int Version { get; set; } = 1;
    /// <summary>半角英字 → {Paper, Electronic} のエントリ辞書。</summary>
    public Dictionary<string, QslCharEntry> Route { get; set; } = new();
}

public sealed class QslCharEntry
{
    /// <summary>
    /// The literal "unspecified" is the same value the slots use for the side they do not cover, so
    /// slot pairs can match entries by value.
    /// </summary>
    public string Paper { get; set; } = "unspecified";
    public string Electronic { get; set; } = "unspecified";
}

/// <summary>各送信欄と表す送信状態（Paper/Electronic）の対応を表す、編集UI・初期化の単一の参照元。</summary>
public sealed record QslCharSlot(
    string SlotId, string Label, string Description,
    string DefaultChar, string Paper, string Electronic);

public static class QslCharMapping
{
    /// <summary>予約済み文字。</summary>
    public static readonly IReadOnlyList<string> ReservedChars = ["N", "J", "R", "V", "W"];

    /// <summary>規約 1.3 ※2 の4つの送信欄。</summary>
    public static readonly IReadOnlyList<QslCharSlot> Slots =
    [
        new QslCharSlot(
            SlotId: "direct",
            Label: "Direct（紙QSL直接送付）",
            Description: "紙QSLをダイレクトで送る交信に付ける文字",
            DefaultChar: "D",
            Paper: "direct",
            Electronic: "unspecified"),
        new QslCharSlot(
            SlotId: "hqsl",
            Label: "hQSL",
            Description: "hQSLで送る交信に付ける文字",
            DefaultChar: "H",
            Paper: "unspecified",
            Electronic: "hqsl"),
        new QslCharSlot(
            SlotId: "eqsl",
            Label: "eQSL",
            Description: "eQSL.ccで送る交信に付ける文字",
            DefaultChar: "E",
            Paper: "unspecified",
            Electronic: "eqsl"),
        new QslCharSlot(
            SlotId: "lotw",
            Label: "LoTW",
            Description: "LoTWで送る交信に付ける文字",
            DefaultChar: "L",
            Paper: "unspecified",
            Electronic: "lotw"),
    ];

    /// <summary>規約 1.3 の4項目の初期マッピング。</summary>
    public static QslCharMappings Default()
    {
        // The four DefaultChar values differ, so no key is overwritten and the table maps D, H, E
        // and L.
        var route = new Dictionary<string, QslCharEntry>();
        foreach (var slot in Slots)
        {
            route[slot.DefaultChar] = new QslCharEntry
            {
                Paper = slot.Paper,
                Electronic = slot.Electronic,
            };
        }

        return new QslCharMappings
        {
            Version = 1,
            Route = route,
        };
    }

    /// <summary>対象スロットIDから、現在設定されている文字を取り出す。
    /// マッピングが存在しないスロットは DefaultChar を返す。</summary>
    public static Dictionary<string, string> ExtractCharsBySlot(QslCharMappings? mapping)
    {
        // A null mapping is read as the default table, so each slot then reports its own default
        // letter.
        var m = mapping ?? Default();
        var result = new Dictionary<string, string>();
        foreach (var slot in Slots)
        {
            // The letter is found by value: it is the first entry whose Paper and Electronic both
            // equal the slot's pair. If nothing matches, FirstOrDefault yields an empty pair whose
            // null Key selects DefaultChar.
            var match = m.Route.FirstOrDefault(kv =>
                kv.Value.Paper == slot.Paper
                && kv.Value.Electronic == slot.Electronic);
            result[slot.SlotId] = match.Key ?? slot.DefaultChar;
        }
        return result;
    }

    /// <summary>スロットIDと対応する1文字から QslCharMappings を組み立て直す
    /// （QSLマッピング編集画面の保存系）。</summary>
    public static QslCharMappings BuildFromChars(IReadOnlyDictionary<string, string> charsBySlot)
    {
        var route = new Dictionary<string, QslCharEntry>();
        foreach (var slot in Slots)
        {
            // Slots that are missing or empty are dropped, so the rebuilt table can hold fewer
            // than four entries.
            if (!charsBySlot.TryGetValue(slot.SlotId, out var ch) || string.IsNullOrEmpty(ch))
            {
                continue;
            }
            // Upper-casing makes "d" and "D" the same key. If two slots give the same letter, the
            // slot that comes later in Slots overwrites the earlier entry.
            route[ch.ToUpperInvariant()] = new QslCharEntry
            {
                Paper = slot.Paper,
                Electronic = slot.Electronic,
            };
        }
        return new QslCharMappings { Version = 1, Route = route };
    }

    /// <summary>スロットを累積しつつ予約済み文字・重複を検出し、スロットIDをキーにエラーメッセージ（問題なければ null）を返す。</summary>
    public static (bool IsValid, Dictionary<string, string?> Validation) ValidateCharsBySlot(IReadOnlyDictionary<string, string> charsBySlot)
    {
        var validation = new Dictionary<string, string?>();
        var reserved = new HashSet<string>(ReservedChars);
        var seen = new Dictionary<string, string>();

        foreach (var slot in Slots)
        {
            charsBySlot.TryGetValue(slot.SlotId, out var raw);
            // A missing slot becomes an empty string and fails the length check. Upper-casing
            // first lets lower-case input through, so "e" is checked as "E".
            var ch = (raw ?? string.Empty).ToUpperInvariant();

            // After upper-casing, only one ASCII letter from A to Z passes; digits, symbols and
            // non-ASCII letters are rejected here.
            if (ch.Length != 1 || ch[0] is < 'A' or > 'Z')
            {
                validation[slot.SlotId] = "半角英字1文字を入力してください";
                continue;
            }

            if (reserved.Contains(ch))
            {
                validation[slot.SlotId] = $"{ch} は予約済み文字のため使用できません";
                continue;
            }

            // Both the current slot and the first slot with that letter get the message. For
            // example, direct "x" and hqsl "X" are both flagged. Seen keeps the first owner, so a
            // third repeat also points back to it.
            if (seen.TryGetValue(ch, out var prevId))
            {
                validation[slot.SlotId] = $"{ch} は他の項目と重複しています";
                validation[prevId] = $"{ch} は他の項目と重複しています";
                continue;
            }

            validation[slot.SlotId] = null;
            seen[ch] = slot.SlotId;
        }

        // Every slot gets an entry, so the result is valid only when all four entries are null.
        return (validation.Values.All(v => v == null), validation);
    }
}
