namespace CyteLix.Infrastructure;

/// <summary>
/// 配布チャネル（appsettings.json の "Channel"）。"production" が既定で唯一の本番チャネル。
/// チャネルごとにデータフォルダと Mutex 名の接頭辞を分け、別チャネルのプロセスと衝突させない。
/// </summary>
public sealed class AppChannel
{
    private const string Production = "production";
    private const string AppName = "cytelix";

    private readonly string _name;

    /// <summary>本番チャネル。</summary>
    public static AppChannel Default { get; } = new(Production);

    /// <param name="name">チャネル名。空なら本番。</param>
    public AppChannel(string? name)
    {
        // Names are trimmed and lower-cased, so " Staging " and "staging" share one data folder
        // and Mutex prefix; a blank name means production.
        _name = string.IsNullOrWhiteSpace(name) ? Production : name.Trim().ToLowerInvariant();
    }

    public bool IsProduction => _name == Production;

    /// <summary>Mutex 名の接頭辞（本番は "cytelix"、それ以外は "cytelix-チャネル名"）。</summary>
    public string LockPrefix => IsProduction ? AppName : $"{AppName}-{_name}";

    /// <summary>指定の特殊フォルダ配下にある、このチャネルのデータフォルダ。</summary>
    public string GetDataDir(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder), LockPrefix);
}
