using CyteLix.Core.Models;

namespace CyteLix.Core.Abstractions;

/// <summary>
/// HAMLOG.HDB への書き込みを抽象化する。
/// </summary>
public interface IHamlogWriter
{
    /// <summary>
    /// HAMLOG.EXE が起動中で HDB が占有されているか判定する。
    /// </summary>
    bool IsHdbInUse(string hdbPath);

    /// <summary>
    /// レコードを HAMLOG.HDB に書き込む。
    /// </summary>
    Task<HamlogWriteResult> WriteAsync(
        string hdbPath,
        string dllDirectory,
        IReadOnlyList<HamlogRecord> records,
        CancellationToken ct = default);
}
