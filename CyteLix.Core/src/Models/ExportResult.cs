namespace CyteLix.Core.Models;

/// <summary>
/// CSV出力の結果。
/// </summary>
public sealed record ExportResult(int Exported, string FileName, string Message);
