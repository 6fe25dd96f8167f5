/*
 * Keeps at most two named system mutexes in the Local\ (per-session) namespace: one keyed by the
 * callsign ID and one by the normalized HDB path. A second process on the same channel that asks
 * for either one gets false and a message. TryAcquire can be called again with new values, and it
 * replaces only the mutex whose key changed. It takes the new mutex before releasing the old one.
 * Dispose releases both.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyteLix.Infrastructure.Concurrency;

/// <summary>
/// プロファイル（コールサインID）と HDB ファイルのプロセス重複禁止（spec §5.5 / §7）。
/// 名前付き Mutex を <b>Local\</b> スコープで取得し、既に別プロセスに取得されていれば
/// 獲得失敗として理由を返し、呼び出し側が UI に明示する。
/// Mutex 名にはコールサインや HDB パスをそのまま含めず、ハッシュを使う。
/// </summary>
public sealed class ProfileLock : IDisposable
{
    private readonly string _lockPrefix;
    private Mutex? _profileMutex;
    /// <summary>
    /// Key of the profile mutex held now; null when none is held, so the first TryAcquire always
    /// counts as a change.
    /// </summary>
    private string? _callsignKey;
    private Mutex? _hdbMutex;
    /// <summary>
    /// Null both before any HDB lock and after an empty path, so an empty path always counts as
    /// changed and drops any held HDB mutex.
    /// </summary>
    private string? _hdbKey;

    public ProfileLock(AppChannel? channel = null)
    {
        _lockPrefix = (channel ?? AppChannel.Default).LockPrefix;
    }

    /// <summary>主=プロファイル単位（コールサインID）、従=HDBファイル単位。名前の接頭辞はチャネルごとに
    /// 分かれるため、チャネルの異なるプロセスとは衝突しない。</summary>
    public bool TryAcquire(string callsignId, string hdbPath, out string reason)
    {
        reason = string.Empty;
        var callsignKey = callsignId ?? string.Empty;
        var hdbKey = NormalizeHdb(hdbPath);
        var callsignChanged = !string.Equals(callsignKey, _callsignKey, StringComparison.Ordinal);
        var hdbChanged = !string.Equals(hdbKey, _hdbKey, StringComparison.Ordinal);

        // 新しいMutexを先に取得し、両方成功した場合だけ旧Mutexを解放する（失敗時は旧状態を維持）。
        Mutex? newProfile = null;
        // An unchanged callsign keeps the mutex it already owns instead of taking it again.
        if (callsignChanged && !TryCreateAndAcquire(_lockPrefix + "-profile-" + Hash(callsignKey), out newProfile))
        {
            reason = "このプロファイル（コールサイン）は別のリンカーで起動中です。";
            return false;
        }

        Mutex? newHdb = null;
        // An empty normalized path takes no mutex; newHdb stays null, and the commit below then
        // releases any held HDB mutex.
        if (hdbChanged && hdbKey.Length > 0
            && !TryCreateAndAcquire(_lockPrefix + "-hdb-" + Hash(hdbKey), out newHdb))
        {
            // Undoes the profile mutex just taken so that a failure leaves exactly the previous
            // locks; it is null when the callsign did not change.
            ReleaseMutex(newProfile);
            reason = "この HDB は別のリンカーで使用中です。別のプロファイルで同じ HDB は指定できません。";
            return false;
        }

        // Commit happens only after both new mutexes were obtained, and each old mutex is released
        // only when its key changed.
        if (callsignChanged)
        {
            ReleaseMutex(_profileMutex);
            _profileMutex = newProfile;
            _callsignKey = callsignKey;
        }

        if (hdbChanged)
        {
            ReleaseMutex(_hdbMutex);
            _hdbMutex = newHdb;
            _hdbKey = hdbKey.Length > 0 ? hdbKey : null;
        }

        return true;
    }

    private static bool TryCreateAndAcquire(string name, out Mutex? mutex)
    {
        // Opens or creates the named mutex without owning it, then WaitOne(0) tests ownership
        // without blocking, so a mutex held by another process fails at once.
        var candidate = new Mutex(initiallyOwned: false, "Local\\" + name);
        try
        {
            if (candidate.WaitOne(0))
            {
                mutex = candidate;
                return true;
            }

            // The handle is closed on failure so this process does not keep a handle to a mutex it
            // does not own.
            candidate.Dispose();
            mutex = null;
            return false;
        }
        catch (AbandonedMutexException)
        {
            // 前回プロセスが取得したまま異常終了した場合、こちらの所有になる。
            mutex = candidate;
            return true;
        }
    }

    private static string NormalizeHdb(string hdbPath)
    {
        if (string.IsNullOrWhiteSpace(hdbPath)) return string.Empty;
        // The full path is lowercased, so different spellings of one file map to one key; a path
        // GetFullPath rejects falls back to the lowercased raw text.
        try { return Path.GetFullPath(hdbPath).ToLowerInvariant(); }
        catch { return hdbPath.ToLowerInvariant(); }
    }

    private static string Hash(string value)
    {
        // Keeps 12 of the 32 SHA-256 bytes, giving 24 hex characters, so the mutex name carries
        // neither callsign nor path text.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes, 0, 12);
    }

    private static void ReleaseMutex(Mutex? mutex)
    {
        if (mutex is null) return;
        try { mutex.ReleaseMutex(); }
        catch (ApplicationException) { /* 非所有Mutexの解放は無視 */ }
        // Dispose runs even when the release was ignored, closing the handle.
        mutex.Dispose();
    }

    public void Dispose()
    {
        // The keys are cleared too, so a later TryAcquire treats both values as new.
        ReleaseMutex(_hdbMutex);
        _hdbMutex = null;
        _hdbKey = null;
        ReleaseMutex(_profileMutex);
        _profileMutex = null;
        _callsignKey = null;
    }
}
