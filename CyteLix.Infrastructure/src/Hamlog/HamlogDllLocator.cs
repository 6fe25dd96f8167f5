namespace CyteLix.Infrastructure.Hamlog;

/// <summary>
/// <c>Hamlog50.dll</c> の所在フォルダを解決する（任意保存した HAMLOG インストールフォルダ →
/// HDB の親の順）。<c>HamlogDllWriter</c> と <c>HamlogExportService</c> の双方から使う。
/// </summary>
public static class HamlogDllLocator
{
    /// <summary>HAMLOG のフロントエンド DLL 名。</summary>
    public const string DllName = "Hamlog50.dll";

    /// <summary>
    /// 解決結果。<c>dir</c> は見つかったフォルダ（見つからない場合は HDB の親フォルダ、無ければ指定フォルダ）、
    /// <c>found</c> は <c>Hamlog50.dll</c> の実在。
    /// </summary>
    public static (string dir, bool found) Resolve(string? programDir, string? hdbPath)
    {
        // Computed up front because it is both a search location and the fallback result.
        var dir = TryGetDirectory(hdbPath);
        var program = string.IsNullOrWhiteSpace(programDir) ? null : programDir.Trim();

        // 任意保存した HAMLOG インストールフォルダを優先して当たる。
        if (program is not null && DllExistsIn(program))
        {
            // The configured install folder wins even when the HDB folder also holds the DLL.
            return (program, true);
        }
        // 無ければ HDB と同じフォルダを当たる。
        if (dir is not null && DllExistsIn(dir))
        {
            return (dir, true);
        }
        // どちらにも無い。HDB の親フォルダを返しつつ「未検出」を示す。
        return (dir ?? program ?? string.Empty, false);
    }

    private static bool DllExistsIn(string dir) => File.Exists(Path.Combine(dir, DllName));

    private static string? TryGetDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            return Path.GetDirectoryName(Path.GetFullPath(path));
        }
        catch
        {
            return null;
        }
    }
}
