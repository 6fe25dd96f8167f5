using System.IO;
using System.Security.Cryptography;
using System.Text;
using CyteLix.Core.Abstractions;
using CyteLix.Infrastructure;

namespace cytelix.Services;

/// <summary>
/// DPAPI（現在のユーザー）で暗号化し、キーごとに 1 ファイルとしてチャネルのデータフォルダへ保存する。Windows 専用。
/// </summary>
public sealed class DpapiSecureStore : ISecureStore
{
    private readonly string _dir;

    public DpapiSecureStore(AppChannel channel)
    {
        _dir = Path.Combine(channel.GetDataDir(Environment.SpecialFolder.LocalApplicationData), "secure");
    }

    public void Save(string key, string plaintext)
    {
        Directory.CreateDirectory(_dir);
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(PathOf(key), data);
    }

    public string? Load(string key)
    {
        var path = PathOf(key);
        if (!File.Exists(path)) return null;
        var data = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
    }

    public void Delete(string key)
    {
        var path = PathOf(key);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathOf(string key) =>
        Path.Combine(_dir, new string(key.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".bin");
}
