using System.Text;
using CyteLix.Core.Models;

namespace CyteLix.Infrastructure.Hamlog;

/// <summary>
/// <see cref="HamlogRecord"/> を HAMLOG 形式 CSV へ整形する書き出し器。
/// 分離済みの 時刻 4 桁 + UTC/JST を <c>HH:MMU</c> / <c>HH:MMJ</c> に結合し、出力文字コードは Shift_JIS。
/// </summary>
public sealed class HamlogCsvWriter
{
    private static readonly Encoding ShiftJis;

    static HamlogCsvWriter()
    {
        // Registration is repeated here because this type may be initialised before the parser.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ShiftJis = Encoding.GetEncoding("shift_jis");
    }

    /// <summary>行群を HAMLOG 形式 CSV 文字列へ整形する（CRLF 区切り、ヘッダ行なし）。</summary>
    public string ToCsv(IEnumerable<HamlogRecord> records)
    {
        var sb = new StringBuilder();
        foreach (var r in records)
        {
            // Every row, including the last, ends with CRLF.
            sb.Append(FormatRow(r)).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>整形した CSV を Shift_JIS のバイト列にして返す。</summary>
    public byte[] ToShiftJisBytes(IEnumerable<HamlogRecord> records) => ShiftJis.GetBytes(ToCsv(records));

    private static string FormatRow(HamlogRecord r)
    {
        var cells = new[]
        {
            r.RecordNo.ToString(),
            r.Callsign,
            r.Date,
            FormatTime(r),
            r.His,
            r.My,
            r.Freq,
            r.Mode,
            r.Code,
            r.Gl,
            r.Qsl,
            r.Name,
            r.Qth,
            r.Remarks1,
            r.Remarks2,
            r.Dc12.ToString(),
            string.Empty,
        };
        return string.Join(",", cells.Select(Escape));
    }

    // 時刻 4 桁 + UTC/JST を HAMLOG の時刻セル "HH:MMU" / "HH:MMJ" に結合する。
    private static string FormatTime(HamlogRecord r)
    {
        var tz = r.IsUtc ? "U" : "J";
        // Only exactly four digits get a colon: "0848" with UTC gives "08:48U"; other lengths pass
        // through as they are.
        if (r.Time.Length == 4)
        {
            return r.Time[..2] + ":" + r.Time[2..] + tz;
        }
        return r.Time + tz;
    }

    // 区切り(,)・引用符(")・改行・前後空白を含む値は "" で囲み、内部の " を "" に二重化する。
    private static string Escape(string value)
    {
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            || (value.Length > 0 && (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]))))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }
}
