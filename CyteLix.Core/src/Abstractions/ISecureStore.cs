namespace CyteLix.Core.Abstractions;

/// <summary>
/// 機密情報ストア。
/// </summary>
public interface ISecureStore
{
    /// <summary>
    /// Saving under an existing key replaces the stored value.
    /// </summary>
    void Save(string key, string plaintext);

    /// <summary>
    /// キー未登録なら null を返す。
    /// </summary>
    string? Load(string key);

    void Delete(string key);
}
