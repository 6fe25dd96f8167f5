/*
 * Writes a list of HamlogRecord changes into an existing HDB through the native Hamlog50.dll
 * functions. Write refuses to start when the HDB (or its .mst file) is held open elsewhere or the
 * DLL cannot be located. Otherwise it points the DLL search path at the located folder and derives
 * the record byte layout from the HDB header. WriteViaDll then opens the database into an
 * unmanaged 64 KB work area and appends each new record, or reads, patches and updates each
 * existing record by number. In every case it closes the database and frees both buffers, and it
 * collects failures of single records as messages.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;

namespace CyteLix.Infrastructure.Hamlog;

/// <summary>
/// 追加・更新した差分を HAMLOG の ODBC や CSV を介さず、<c>Hamlog50.dll</c> 経由で HDB を直接操作して反映する。
/// 新規は <c>THW_append</c>、既存改訂は <c>THW_read</c> → <c>THW_update</c> で
/// 論理レコード番号（hdb_No）を指定して反映する。
/// </summary>
public sealed class HamlogDllWriter : IHamlogWriter
{
    private const int IsQSOdata = 16;
    private const int KakuninNo = 16;
    private const int BufSize = 65536;

    private static readonly Encoding ShiftJis;

    static HamlogDllWriter()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ShiftJis = Encoding.GetEncoding("shift_jis");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string? lpPathName);

    [DllImport("Hamlog50.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    private static extern int HamlogOpen(IntPtr func, IntPtr th, string fname, int isComp);

    [DllImport("Hamlog50.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void HamlogClose(IntPtr th, int isComp);

    [DllImport("Hamlog50.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int THW_read(IntPtr th, int rno, int sepa);

    [DllImport("Hamlog50.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int THW_append(IntPtr th, int flg, ref int mes);

    [DllImport("Hamlog50.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int THW_update(IntPtr th, IntPtr th2, int rno, int flg, ref int mes);

    /// <summary>
    /// 対象 HDB を HAMLOG が使用中なら true。同名の <c>.mst</c>（無ければ HDB 本体）を
    /// 排他オープンできるかで判定する。
    /// </summary>
    public bool IsHdbInUse(string hdbPath)
    {
        if (string.IsNullOrWhiteSpace(hdbPath))
        {
            return false;
        }
        var mstPath = Path.ChangeExtension(hdbPath, ".mst");
        var probe = File.Exists(mstPath) ? mstPath : hdbPath;
        if (!File.Exists(probe))
        {
            return false;
        }
        // Opening with FileShare.None fails with IOException while another handle to the file is
        // open, which is taken as in use; other exceptions such as UnauthorizedAccessException are
        // not caught and reach the caller.
        try
        {
            using var _ = new FileStream(probe, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>差分を既存 HDB へ反映する。処理は別スレッドで行う。</summary>
    public Task<HamlogWriteResult> WriteAsync(
        string hdbPath,
        string? dllDirectory,
        IReadOnlyList<HamlogRecord> records,
        CancellationToken ct = default)
        => Task.Run(() => Write(hdbPath, dllDirectory, records, ct), ct);

    private HamlogWriteResult Write(
        string hdbPath,
        string? dllDirectory,
        IReadOnlyList<HamlogRecord> records,
        CancellationToken ct)
    {
        // HAMLOG 使用中の HDB へ書けば DB 破壊のおそれがあるため、書き込む前に断る。
        if (IsHdbInUse(hdbPath))
        {
            return new HamlogWriteResult(
                0, 0, 0,
                new[] { "対象の HDB が HAMLOG で使用中です。書き戻しの前に、その HDB を開いている HAMLOG を終了してください。" });
        }

        var (dir, dllFound) = HamlogDllLocator.Resolve(dllDirectory, hdbPath);
        if (!dllFound)
        {
            return new HamlogWriteResult(
                0, 0, 0,
                new[] { "Hamlog50.dll が見つかりません。設定で HAMLOG のインストールフォルダ（Hamlog50.dll の場所）を指定してください。" });
        }

        // 拡張子を除いた HDB パスを HamlogOpen に渡す
        var baseName = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(hdbPath))!,
            Path.GetFileNameWithoutExtension(hdbPath));

        // SetDllDirectory changes the search path for the whole process, and it has to run before
        // the first call into Hamlog50.dll because the DllImport is resolved on that first call.
        SetDllDirectory(dir); // DLL と同じフォルダの依存 DLL を解決する
        // The layout is read from the HDB file with its extension, while HamlogOpen gets the same
        // folder and file name without it, so log.hdb is opened as log.
        var layout = ComputeLayout(hdbPath);
        return WriteViaDll(baseName, layout, records, ct);
    }

    // 新規は THW_append、既存改訂は THW_read → THW_update で
    // 論理レコード番号（hdb_No）を指定して反映する。
    private HamlogWriteResult WriteViaDll(
        string baseName,
        QsoLayout layout,
        IReadOnlyList<HamlogRecord> records,
        CancellationToken ct)
    {
        var th = Marshal.AllocHGlobal(BufSize);   // ワークエリア（64KB）
        var th2 = Marshal.AllocHGlobal(BufSize);  // THW_update の第2引数（直前に読んだレコードを保持）
        try
        {
            // The work area is cleared before HamlogOpen; th2 is not cleared here because
            // UpdateRecord overwrites all of it before each use.
            Zero(th, BufSize);
            var ret = HamlogOpen(IntPtr.Zero, th, baseName, 0);
            if (ret != 0)
            {
                return new HamlogWriteResult(
                    0, 0, 0, new[] { $"HAMLOG データを開けませんでした（HamlogOpen={ret}）。ファイルパスや共有設定をご確認ください。" });
            }

            var appended = 0;
            var updated = 0;
            var updatedNos = new List<long>();
            var errors = new List<string>();

            try
            {
                foreach (var r in records)
                {
                    // Cancellation is checked outside the per-record try, so
                    // OperationCanceledException never becomes a record error: it leaves the loop,
                    // HamlogClose runs, both buffers are freed and the exception reaches the
                    // caller.
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        if (r.IsNew)
                        {
                            AppendRecord(th, layout, r);
                            appended++;
                        }
                        else
                        {
                            UpdateRecord(th, th2, layout, r);
                            updated++;
                            updatedNos.Add(r.RecordNo);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing record is logged as callsign plus message and the loop moves
                        // on, so appends and updates already made stay in the HDB.
                        errors.Add($"{r.Callsign}: {ex.Message}");
                    }
                }
            }
            finally
            {
                HamlogClose(th, 1);
            }

            // Skipped is always 0 here, and UpdatedRecordNos holds only records whose read and
            // update both succeeded.
            return new HamlogWriteResult(appended, updated, 0, errors) { UpdatedRecordNos = updatedNos };
        }
        finally
        {
            Marshal.FreeHGlobal(th);
            Marshal.FreeHGlobal(th2);
        }
    }

    private void AppendRecord(IntPtr th, QsoLayout layout, HamlogRecord r)
    {
        // Clears the record area of the work area, so nothing left from a previous read or append
        // remains before the new values are written.
        ZeroRange(th, 0, layout.QsoSize);
        SetFields(th, layout, r);
        var mes = 0;
        var rc = THW_append(th, IsQSOdata, ref mes);
        if (rc != 0 && rc != 1) // 0 と 1 を成功として受け入れる
        {
            throw new InvalidOperationException($"THW_append 失敗 (rc={rc})");
        }
    }

    private void UpdateRecord(IntPtr th, IntPtr th2, QsoLayout layout, HamlogRecord r)
    {
        var rno = (int)r.RecordNo; // 論理レコード番号（HDB上の hdb_No）
        // THW_read loads record rno into th; only 0 is accepted here, while append and update also
        // accept 1.
        var rc = THW_read(th, rno, 0);
        if (rc != 0)
        {
            throw new InvalidOperationException($"THW_read(rno={rno}) 失敗 (rc={rc})");
        }
        CopyBuffer(th, th2, BufSize); // 読み込んだ更新前のレコードを保持
        // Only bytes covered by the layout are overwritten, so any other bytes loaded by THW_read
        // go back unchanged with the update.
        SetFields(th, layout, r);
        var mes = KakuninNo + 1;
        rc = THW_update(th, th2, rno, IsQSOdata, ref mes);
        if (rc != 0 && rc != 1)
        {
            throw new InvalidOperationException($"THW_update(rno={rno}) 失敗 (rc={rc})");
        }
    }

    /// <summary>ワークエリアのレコードへ差分の値を代入する（位置と幅はヘッダから求めたもの）。</summary>
    private void SetFields(IntPtr th, QsoLayout layout, HamlogRecord r)
    {
        SetField(th, layout, "Calls", r.Callsign);
        SetField(th, layout, "Date", r.Date);
        SetField(th, layout, "Time", FormatTime(r)); // 時刻 4 桁 + UTC/JST を HH:MMU / HH:MMJ に結合
        SetField(th, layout, "Code", r.Code);
        SetField(th, layout, "Glid", r.Gl);
        SetField(th, layout, "Qsl", r.Qsl);
        // Flag1 is the one binary field: Dc12 is cast to short and stored in the two bytes the
        // layout reserves for it, in the machine's byte order.
        Marshal.WriteInt16(th, layout.Offset("Flag1"), (short)r.Dc12);
        SetField(th, layout, "His", r.His);
        SetField(th, layout, "My", r.My);
        SetField(th, layout, "Freq", r.Freq);
        SetField(th, layout, "Mode", r.Mode);
        SetField(th, layout, "Name", r.Name);
        SetField(th, layout, "Qth", r.Qth);
        SetField(th, layout, "Rmk1", r.Remarks1);
        SetField(th, layout, "Rmk2", r.Remarks2);
    }

    // 時刻 4 桁 + UTC/JST を HAMLOG の時刻セル "HH:MMU" / "HH:MMJ" に結合する。
    private static string FormatTime(HamlogRecord r)
    {
        var tz = r.IsUtc ? "U" : "J";
        // Example: Time "0848" with IsUtc false gives "08:48J", six characters that fit the 7-byte
        // Time field with its NUL; a time of any other length, such as "848", is kept as is and
        // becomes "848J".
        if (r.Time.Length != 4)
        {
            return r.Time + tz;
        }
        return r.Time[..2] + ":" + r.Time[2..] + tz;
    }

    /// <summary>
    /// 値をフィールド幅（終端 NUL の 1 バイトを除く）に収まるよう、文字境界で末尾を切り詰めて書き込む。
    /// </summary>
    private static void SetField(IntPtr th, QsoLayout layout, string field, string value)
    {
        var (offset, size) = layout.Get(field);
        // The whole field is zeroed first so a shorter value leaves no bytes of the old one, and
        // at most size - 1 bytes are written so the last byte stays NUL; a field of size 1 stays
        // empty.
        ZeroRange(th, offset, size);
        var bytes = EncodeFit(value, size - 1);
        for (var i = 0; i < bytes.Length; i++)
        {
            Marshal.WriteByte(th, offset + i, bytes[i]);
        }
    }

    // 末尾から 1 文字ずつ捨て、maxBytes に収まる最長の Shift_JIS バイト列を返す。
    private static byte[] EncodeFit(string value, int maxBytes)
    {
        var bytes = ShiftJis.GetBytes(value);
        if (bytes.Length <= maxBytes)
        {
            return bytes;
        }
        // Drops whole characters from the end, so a two-byte Shift_JIS character is never split.
        // Example: "JA1ABC" with maxBytes 4 is 6 bytes, "JA1AB" is 5, and "JA1A" is 4 and is
        // returned.
        for (var cut = value.Length - 1; cut >= 0; cut--)
        {
            var b = ShiftJis.GetBytes(value[..cut]);
            if (b.Length <= maxBytes)
            {
                return b;
            }
        }
        return Array.Empty<byte>();
    }

    private static QsoLayout ComputeLayout(string hdbPath)
    {
        // ヘッダは可変長（オフセット 8 の 2 バイトがヘッダサイズ）。32 バイトごとのフィールド定義から幅を読む。
        var header = ReadHeader(hdbPath);
        var hdrSize = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8, 2));

        var width = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Each 32-byte descriptor from offset 32 holds a NUL-terminated ASCII name of up to 11
        // bytes and a width byte at its offset 16. The scan stops at a descriptor starting with
        // byte 13 or at the header end. Names compare case-insensitively, and a repeated name
        // keeps the later width.
        for (var pos = 32; pos + 32 <= hdrSize && header[pos] != 13; pos += 32)
        {
            var len = 0;
            while (len < 11 && header[pos + len] != 0)
            {
                len++;
            }
            var name = Encoding.ASCII.GetString(header, pos, len);
            width[name] = header[pos + 16];
        }

        int W(string key) => width.TryGetValue(key, out var w) ? w : 0;
        // The Calls field spans the CALLS and IGN widths together; a name missing from the header
        // counts as width 0, so its field gets size 1 and stays empty.
        var callsW = W("CALLS") + W("IGN");
        var fields = new[]
        {
            ("Calls", callsW + 1), ("Date", 9), ("Time", 7), ("Code", W("CODE") + 1), ("Glid", W("GL") + 1),
            ("Qsl", W("QSL") + 1), ("Flag1", 2), ("His", W("HIS") + 1), ("My", W("MY") + 1),
            ("Freq", W("FREQ") + 1), ("Mode", W("MODE") + 1), ("Name", W("NAME") + 1),
            ("Qth", W("QTH") + 1), ("Rmk1", W("RMK1") + 1), ("Rmk2", W("RMK2") + 1),
        };

        var map = new Dictionary<string, (int off, int size)>();
        var offset = 0;
        // Fields are packed back to back in this order from offset 0, so QsoSize is the sum of all
        // sizes. Example: CALLS 6 and IGN 4 put Calls at 0 with size 11, Date at 11, Time at 20
        // and Code at 27.
        foreach (var (name, size) in fields)
        {
            map[name] = (offset, size);
            offset += size;
        }

        return new QsoLayout(map, offset);
    }

    private static byte[] ReadHeader(string hdbPath)
    {
        using var fs = new FileStream(hdbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var first = new byte[32];
        fs.ReadExactly(first, 0, 32);
        var hdrSize = BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(8, 2));
        var all = new byte[hdrSize];
        fs.Position = 0;
        fs.ReadExactly(all, 0, hdrSize);
        return all;
    }

    private static void Zero(IntPtr p, int len) => ZeroRange(p, 0, len);

    private static void ZeroRange(IntPtr p, int off, int len)
    {
        for (var i = 0; i < len; i++) Marshal.WriteByte(p, off + i, 0);
    }

    private static void CopyBuffer(IntPtr src, IntPtr dst, int len)
    {
        for (var i = 0; i < len; i++) Marshal.WriteByte(dst, i, Marshal.ReadByte(src, i));
    }

    private sealed class QsoLayout
    {
        private readonly Dictionary<string, (int off, int size)> _fields;

        public QsoLayout(Dictionary<string, (int off, int size)> map, int qsoSize)
        {
            _fields = map;
            QsoSize = qsoSize;
        }

        public int QsoSize { get; }

        public (int off, int size) Get(string field) => _fields[field];

        public int Offset(string field) => _fields[field].off;
    }
}
