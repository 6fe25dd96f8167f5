namespace CyteLix.Core.Sync;

/// <summary>
/// HAMLOG.HDB と garvetia の同期結果の種別。
/// </summary>
public enum HamlogSyncKind
{
    /// <summary>
    /// NoChange and NothingToUpsert are separate outcomes, and neither one is a failure.
    /// </summary>
    NoChange,
    NothingToUpsert,
    Imported,
    Failed,
}
