namespace CyteLix.Core.Models;

/// <summary>
/// アプリケーション設定の永続化モデル。
/// </summary>
public sealed partial class AppSettings
{
    /// <summary>登録局プロファイル一覧</summary>
    public List<Profile> Profiles { get; set; } = [];
}
