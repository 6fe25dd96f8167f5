/*
 * Sync settings for one callsign, keyed by the callsign slot ID rather than the callsign text,
 * with the HDB path and hamlog folder for that slot.
 */
namespace CyteLix.Core.Models;

/// <summary>
/// 同期対象プロファイル（規約13.4）。コールサイン単位でプロファイルを持ち、
/// プロファイルごとに同期方向と自動同期の有無を設定する。
///
/// 実体はコールサインスロット自体（<see cref="CallsignId"/>）がキー。
/// </summary>
public sealed class Profile
{
    /// <summary>コールサインスロットのID（例: "callsign-01"）。Profile の実体キー。</summary>
    public required string CallsignId { get; set; }
    /// <summary>表示名（コールサイン）。</summary>
    public string CallsignText { get; set; } = string.Empty;
    /// <summary>HDB のパス。</summary>
    public string HdbPath { get; set; } = string.Empty;
    /// <summary>hamlog プログラムフォルダ。</summary>
    public string HamlogProgramDir { get; set; } = string.Empty;
    /// <summary>
    /// A new profile syncs in both directions unless this is changed.
    /// </summary>
    public SyncDirection Direction { get; set; } = SyncDirection.Bidirectional;
    /// <summary>
    /// Automatic sync starts on for every new profile.
    /// </summary>
    public bool AutoSync { get; set; } = true;
}
