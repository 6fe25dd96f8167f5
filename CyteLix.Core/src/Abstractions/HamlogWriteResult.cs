namespace CyteLix.Core.Abstractions;

/// <summary>書込み結果（規約9.3）。</summary>
public sealed record HamlogWriteResult(
    int Appended,
    int Updated,
    int Skipped,
    IReadOnlyList<string> Errors)
{
    /// <summary>更新に成功した既存レコードの番号（ack 待ちに積む対象）。</summary>
    public IReadOnlyList<long> UpdatedRecordNos { get; init; } = [];
}
