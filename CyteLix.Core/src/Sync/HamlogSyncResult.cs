using CyteLix.Core.Models;

namespace CyteLix.Core.Sync;

/// <summary>HAM_LOG.DAT 変更時の同期の結果。</summary>
/// <param name="FullResync"><see langword="true"/> のとき全件差替えを行った（差分更新ではなく）</param>
public sealed record HamlogSyncResult(
    HamlogSyncKind Kind,
    int UpsertCount,
    bool FullResync,
    ImportCounts? Import,
    string Message);
