using CyteLix.Core.Models;

namespace CyteLix.Core.Abstractions;

/// <summary>
/// 設定ストア。Core.Models.AppSettings への依存を持つため Core.Abstractions に定義する。
/// </summary>
public interface IAppSettingsStore
{
    /// <summary>
    /// Implementations decide what is returned when nothing has been saved yet.
    /// </summary>
    AppSettings Load();
    void Save(AppSettings settings);
}
