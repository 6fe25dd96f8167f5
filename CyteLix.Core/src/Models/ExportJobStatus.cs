namespace CyteLix.Core.Models;

/// <summary>
/// CSV出力ジョブの状態と結果。
/// </summary>
public sealed record ExportJobStatus(string JobId, WorkerJobState State, ExportResult? Result, string? ErrorMessage);
