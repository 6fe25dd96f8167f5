/*
 * One HDB change-log entry: an action, the target entity ID and optional Qso data.
 */
namespace CyteLix.Core.Models;

/// <summary>HDB変更ログの変換モデル(→規約 6.1.2)。</summary>
public sealed class QsoChange
{
    public required ChangeAction Action { get; init; }
    public required string EntityId { get; init; }
    public Qso? Data { get; init; }
}
