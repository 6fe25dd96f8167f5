using CyteLix.Core.Abstractions;

namespace CyteLix.Core.Sync;

/// <summary>エクスポートの結果。
/// <see cref="HamlogSyncResult"/> と違って全件入れ替え（<see cref="HamlogSyncResult.FullResync"/>）は持たない。</summary>
public sealed record HamlogExportSyncResult(bool Ok, int Records, HamlogWriteResult? Write, string Message);
