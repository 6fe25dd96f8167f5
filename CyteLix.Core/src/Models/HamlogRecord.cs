namespace CyteLix.Core.Models;

/// <summary>
/// HAM_LOG.DAT の1レコードを移行先モデルへ移した値。
/// </summary>
public sealed class HamlogRecord
{
    /// <summary>
    /// レコード番号（0 以下は新規レコード）。
    /// </summary>
    public required long RecordNo { get; init; }

    /// <summary>論理削除済み</summary>
    public bool IsDeleted { get; init; }

    /// <summary>呼出符号</summary>
    public required string Callsign { get; init; }

    /// <summary>日付</summary>
    public required string Date { get; init; }

    /// <summary>時刻</summary>
    public required string Time { get; init; }

    /// <summary>時刻が UTC か</summary>
    public bool IsUtc { get; init; }

    /// <summary>新規レコードか</summary>
    public bool IsNew => RecordNo <= 0;

    /// <summary>SENT RST</summary>
    public string His { get; init; } = "";

    /// <summary>RECEIVED RST</summary>
    public string My { get; init; } = "";

    /// <summary>周波数</summary>
    public string Freq { get; init; } = "";

    /// <summary>モード</summary>
    public string Mode { get; init; } = "";

    /// <summary>コード</summary>
    public string Code { get; init; } = "";

    /// <summary>グリッドロケーター</summary>
    public string Gl { get; init; } = "";

    /// <summary>QSL</summary>
    public string Qsl { get; init; } = "";

    /// <summary>相手局名</summary>
    public string Name { get; init; } = "";

    /// <summary>相手局住所（QTH）</summary>
    public string Qth { get; init; } = "";

    /// <summary>備考1</summary>
    public string Remarks1 { get; init; } = "";

    /// <summary>備考2</summary>
    public string Remarks2 { get; init; } = "";

    /// <summary>Dc12 の値</summary>
    public int Dc12 { get; init; }

    /// <summary>
    /// 元レコードのバイト列。
    /// </summary>
    public ReadOnlyMemory<byte> RawRecord { get; init; }
}
