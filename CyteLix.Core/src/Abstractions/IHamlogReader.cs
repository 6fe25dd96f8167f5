namespace CyteLix.Core.Abstractions;

/// <summary>
/// HAMLOG.HDB に読み取りアクセスする抽象。
/// </summary>
public interface IHamlogReader
{
    /// <summary>
    /// 指定された HDB の記録を読み取ってスナップショットを返す。
    /// </summary>
    Task<HamlogSnapshot> ReadAsync(string hdbPath, CancellationToken ct = default);

    /// <summary>
    /// 直接バイト列からスナップショットを取得する。
    /// </summary>
    HamlogSnapshot ReadBytes(byte[] bytes);
}
