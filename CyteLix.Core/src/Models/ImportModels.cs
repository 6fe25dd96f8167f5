namespace CyteLix.Core.Models;

// ADIF取り込み（import-queue 画面）用のモデル群。

/// <summary>取り込み結果の件数。</summary>
public sealed record ImportCounts(int Inserted, int Updated, int Unchanged, int Skipped, int Rejected, int TotalRecords);

/// <summary>取り込みジョブのスナップショット。</summary>
public sealed record ImportJobStatus(
    string JobId,
    WorkerJobState State,
    ImportCounts? Result,
    string? ErrorMessage);
