/*
 * Decodes a whole HDB file into HamlogRecord objects. ReadAsync loads the bytes and hands them to
 * ReadBytes, which lets Dbase3Table split the header and records, builds a case-insensitive lookup
 * of fields by name, and passes each record with its 1-based number to MapRecord. MapRecord cuts
 * each field out of the raw record by offset and length. It decodes text as Shift_JIS or ASCII,
 * dates and times from packed bytes, and the callsign from CALLS, IGN and the DC1/DC2 flag word.
 * Deleted records are kept and only marked, and every record keeps its raw bytes.
 */
using System.Text;
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;
using CyteLix.Infrastructure.Hamlog.Dbase;

namespace CyteLix.Infrastructure.Hamlog;

/// <summary>
/// HAMLOG の HDB(dBASE III)を List Tag Ver.16 のレイアウトで読み取り、
/// <see cref="HamlogRecord"/> へ変換する。
///
/// 根拠: rel_ja/ja/hamlog/02_Files/HDB/01_HDBファイルの構造/01_「List Tag」Ver.16.md
/// </summary>
public sealed class HamlogHdbReader : IHamlogReader
{
    private static readonly Encoding ShiftJis;

    static HamlogHdbReader()
    {
        // The code-pages provider must be registered first on .NET Core and later, where
        // GetEncoding("shift_jis") otherwise throws because only a few encodings are built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ShiftJis = Encoding.GetEncoding("shift_jis");
    }

    public async Task<HamlogSnapshot> ReadAsync(string hdbPath, CancellationToken ct = default)
    {
        await using var fs = new FileStream(
            hdbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bytes = new byte[fs.Length];
        await fs.ReadExactlyAsync(bytes, ct);
        return ReadBytes(bytes);
    }

    public HamlogSnapshot ReadBytes(byte[] bytes)
    {
        var table = Dbase3Table.Parse(bytes);
        // ToDictionary throws if two field names differ only in case, and any field MapRecord asks
        // for that is missing raises KeyNotFoundException there.
        var byName = table.Fields.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        var records = new List<HamlogRecord>(table.RecordCount);

        for (int no = 1; no <= table.RecordCount; no++)
        {
            ReadOnlyMemory<byte> raw = table.GetRecord(no);
            records.Add(MapRecord(no, raw, byName));
        }

        return new HamlogSnapshot { Records = records, LastUpdated = table.LastUpdated };
    }

    private static HamlogRecord MapRecord(int no, ReadOnlyMemory<byte> rawMem, IReadOnlyDictionary<string, Dbase3Field> f)
    {
        ReadOnlySpan<byte> raw = rawMem.Span;
        // The first byte is the dBASE deletion flag, so field offsets are applied to a span that
        // still starts with it; deleted records are mapped all the same.
        bool deleted = raw[0] == (byte)'*';

        // FLAG の先頭 2 バイトを DC1/DC2 のビットとして扱う
        var flag = Slice(raw, f["FLAG"]);
        // This is a little-endian 16-bit value, so bytes 0x02 0x00 give 2, the DC2 bit that
        // BuildCallsign tests; a FLAG shorter than two bytes yields 0.
        int dc12 = flag.Length >= 2 ? flag[0] | (flag[1] << 8) : 0;

        // §3.7: CALLS と IGN で 1 つのコールサインを構成する
        string calls = Ascii(raw, f["CALLS"]);
        string ign = Ascii(raw, f["IGN"]);
        string callsign = BuildCallsign(calls, ign, dc12);

        string date = FormatDate(Slice(raw, f["DATE"]));
        var (time, isUtc) = FormatTime(Slice(raw, f["TIME"]));

        return new HamlogRecord
        {
            RecordNo = no,
            IsDeleted = deleted,
            Callsign = callsign,
            Date = date,
            Time = time,
            IsUtc = isUtc,
            His = Text(raw, f["HIS"]),
            My = Text(raw, f["MY"]),
            Freq = Text(raw, f["FREQ"]),
            Mode = Text(raw, f["MODE"]),
            Code = Text(raw, f["CODE"]),
            Gl = Text(raw, f["GL"]),
            Qsl = TextKeepLeading(raw, f["QSL"]),
            Name = Text(raw, f["NAME"]),
            Qth = Text(raw, f["QTH"]),
            Remarks1 = Text(raw, f["RMK1"]),
            Remarks2 = Text(raw, f["RMK2"]),
            Dc12 = dc12,
            RawRecord = rawMem
        };
    }

    /// <summary>
    /// With CALLS "XY1" and IGN "ABC 3", suffix is "ABC", portable is "3" and body is "XY1ABC",
    /// giving "XY1ABC/3", or "3/XY1ABC" when DC2 (0x0002) is set. Under DC2 a portable of "P1/M"
    /// gives "P1/XY1ABC/M". Tokens between the first and last are dropped, and only the space
    /// character separates tokens.
    /// </summary>
    private static string BuildCallsign(string callsField, string ignField, int dc12)
    {
        string prefix = callsField.Trim();

        // §3.7: IGN の先頭トークンは CALLS に連結し、末尾トークンは「/」で区切って付ける
        int start = 0;
        while (start < ignField.Length && ignField[start] == ' ') start++;
        if (start == ignField.Length) return prefix; // IGN が空 → CALLS のみがコールサイン

        int end = ignField.Length - 1;
        while (ignField[end] == ' ') end--;

        int firstSpace = ignField.IndexOf(' ', start, end - start + 1);
        string suffix;
        string portable;

        if (firstSpace < 0)
        {
            // トークンが 1 つだけ
            portable = ignField[start..(end + 1)];
            // IGN "ABC" with CALLS "XY1" gives "XY1ABC" without consulting DC2; with a leading
            // space the lone token becomes the portable part instead, so " 3" gives "XY1/3".
            if (start == 0) return prefix + portable; // IGN が空白で始まらない → そのまま連結
            suffix = string.Empty;
        }
        else
        {
            suffix = ignField[start..firstSpace];
            int last = end;
            while (ignField[last] != ' ') last--;
            portable = ignField[(last + 1)..(end + 1)];
        }

        string body = prefix + suffix;
        if ((dc12 & 0x0002) == 0) return body + "/" + portable; // DC2 OFF: 末尾に付ける

        int slash = portable.IndexOf('/');
        if (slash >= 0) return $"{portable[..slash]}/{body}/{portable[(slash + 1)..]}";
        return portable + "/" + body;
    }

    // ---- フィールド単位の変換補助 ----

    private static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> rec, Dbase3Field field)
        => rec.Slice(field.Offset, field.Length);

    private static string Ascii(ReadOnlySpan<byte> rec, Dbase3Field field)
        => Encoding.ASCII.GetString(Slice(rec, field));

    private static string Text(ReadOnlySpan<byte> rec, Dbase3Field field)
        => ShiftJis.GetString(Slice(rec, field)).Trim(' ', '\0');

    /// <summary>
    /// Only trailing padding is removed, so leading spaces in the QSL field survive.
    /// </summary>
    private static string TextKeepLeading(ReadOnlySpan<byte> rec, Dbase3Field field)
        => ShiftJis.GetString(Slice(rec, field)).TrimEnd(' ', '\0');

    private static string FormatDate(ReadOnlySpan<byte> d)
    {
        // Byte 0 is ignored and bytes 1 to 3 print as two digits each, so [0, 24, 5, 3] gives
        // "24/05/03"; a zero in byte 2 or 3 yields an empty date.
        if (d.Length < 4 || d[2] == 0 || d[3] == 0) return string.Empty;
        return $"{d[1]:D2}/{d[2]:D2}/{d[3]:D2}";
    }

    private static (string Time, bool IsUtc) FormatTime(ReadOnlySpan<byte> t)
    {
        if (t.Length < 2) return (string.Empty, false);
        int hour = t[0];
        // The pair [9, 0x9E] gives hour 9, minute 0x1E = 30 and the UTC bit set, so the result is
        // ("0930", true).
        bool utc = (t[1] & 0x80) != 0; // Bit7: ON=UTC
        int minute = t[1] & 0x7F;      // Bit6~0: 分
        return ($"{hour:D2}{minute:D2}", utc);
    }
}
