using System.Text.Json;
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;

namespace CyteLix.Infrastructure.Settings;

/// <summary>
/// 設定を JSON ファイル（チャネルのデータフォルダの settings.json）に保存する。
/// 未保存なら新しい <see cref="AppSettings"/> を返す。
/// </summary>
public sealed class JsonAppSettingsStore : IAppSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;

    /// <param name="path">テストは保存先ファイルを指定できる。</param>
    public JsonAppSettingsStore(AppChannel? channel = null, string? path = null)
    {
        _path = path ?? Path.Combine(
            (channel ?? AppChannel.Default).GetDataDir(Environment.SpecialFolder.LocalApplicationData), "settings.json");
    }

    public AppSettings Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings()
            : new AppSettings();

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Json));
    }
}
