/*
 * Turns HAMLOG CSV bytes or text into HamlogRecord objects. Shift_JIS bytes are first decoded to a
 * string, ParseRows splits the text into rows of raw cell strings, and Parse maps the first
 * sixteen cells of each row onto record properties by position. ParseTime splits the time cell
 * into its digits and a UTC flag. The Shift_JIS encoding is created once in the static constructor
 * and shared by every call.
 */
using System.Text;
using CyteLix.Core.Models;

namespace CyteLix.Infrastructure.Hamlog;

/// <summary>
/// HAMLOG 形式 CSV の解析（Shift_JIS を文字列化して扱う）。
/// 時刻列から数字部分と UTC/JST フラグを分離する。
/// </summary>
public sealed class HamlogCsvParser
{
    private static readonly Encoding ShiftJis;

    static HamlogCsvParser()
    {
        // Registering the code-pages provider is what makes the shift_jis name resolvable on .NET
        // Core, where it is not built in; without it GetEncoding throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ShiftJis = Encoding.GetEncoding("shift_jis");
    }

    /// <summary>Shift_JIS のバイト列を解析する。</summary>
    public IReadOnlyList<HamlogRecord> Parse(byte[] shiftJisCsv) => Parse(ShiftJis.GetString(shiftJisCsv));

    /// <summary>文字列化済みの HAMLOG CSV を解析する。</summary>
    public IReadOnlyList<HamlogRecord> Parse(string csv)
    {
        var list = new List<HamlogRecord>();
        foreach (var f in ParseRows(csv))
        {
            // Rows with fewer than 16 cells are dropped without error, including the single empty
            // cell that a blank line produces; cells past index 15 are ignored.
            if (f.Count < 16) continue;

            // A record number or flag cell that is not an integer becomes 0 rather than failing
            // the row.
            var recNo = long.TryParse(f[0].Trim(), out var n) ? n : 0L;
            var (time, isUtc) = ParseTime(f[3]);
            var flag = int.TryParse(f[15].Trim(), out var d) ? d : 0;

            list.Add(new HamlogRecord
            {
                RecordNo = recNo,
                Callsign = f[1].Trim(),
                Date = f[2].Trim(),
                Time = time,
                IsUtc = isUtc,
                His = f[4].Trim(),
                My = f[5].Trim(),
                Freq = f[6].Trim(),
                Mode = f[7].Trim(),
                Code = f[8].Trim(),
                Gl = f[9].Trim(),
                Qsl = f[10].TrimEnd(),
                Name = f[11].Trim(),
                Qth = f[12].Trim(),
                Remarks1 = f[13],
                Remarks2 = f[14],
                Dc12 = flag,
            });
        }
        return list;
    }

    // 数字だけを時刻として取り出し、U / u を含めば UTC とする。例: "08:48U" → ("0848", true)
    private static (string time, bool isUtc) ParseTime(string raw)
    {
        var t = raw.Trim();
        // A U or u anywhere in the cell marks UTC, and anything else counts as not UTC. Example:
        // "21:05J" gives ("2105", false).
        var isUtc = t.Contains('U') || t.Contains('u');
        var digits = new string(t.Where(char.IsDigit).ToArray());
        return (digits, isUtc);
    }

    // RFC 4180 風パーサ。値内の引用符付き改行・カンマ・""（doubled）に対応する。
    // CR は読み捨て、LF で行を区切る。
    private static IEnumerable<List<string>> ParseRows(string text)
    {
        var rows = new List<List<string>>();
        var cur = new StringBuilder();
        var row = new List<string>();
        var inQuotes = false;
        var any = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Set for every character read and cleared at each LF, so it stays true only when
            // characters follow the last LF.
            any = true;

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cur.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    cur.Append(c);
                }
                continue;
            }

            switch (c)
            {
                // A quote opens quoted mode wherever it appears in a cell, and the quote itself is
                // not kept.
                case '"':
                    inQuotes = true;
                    break;

                case ',':
                    row.Add(cur.ToString());
                    cur.Clear();
                    break;

                case '\n':
                    row.Add(cur.ToString());
                    cur.Clear();
                    rows.Add(row);
                    row = new List<string>();
                    any = false;
                    break;

                case '\r':
                    break;

                default:
                    cur.Append(c);
                    break;
            }
        }

        // Flushes a last row that has no closing LF. Example: "a,b" gives one row ["a","b"], and
        // "a,b\n" gives the same single row with no empty row after it.
        if (any || cur.Length > 0 || row.Count > 0)
        {
            row.Add(cur.ToString());
            rows.Add(row);
        }

        return rows;
    }
}
