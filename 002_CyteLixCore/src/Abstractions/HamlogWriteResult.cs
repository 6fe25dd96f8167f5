namespace CyteLix.Core.Abstractions;

/// <summary>書込み結果（規約9.3）。</summary>
public sealed record HamlogWriteResult(
    int Appended,
    int Updated,
    int Skipped,
    IReadOnlyList<string> Errors);
