/*
 * Stores per-sync diagnostic copies in one folder per cycle and trims old folders afterwards.
 * BeginCycle returns an ID made of the local time to the millisecond and the callsign, and the
 * Save methods use it as the folder name. They create that folder on first write. EndCycle then
 * prunes, first by age and then by total size. Saving and pruning run inside Try, which swallows
 * exceptions so diagnostics cannot fail a sync.
 */
using System.IO;
using System.IO.Compression;

namespace CyteLix.Infrastructure.Diagnostics;

/// <summary>
/// 障害調査用の <b>診断ログ</b>。同期サイクルごとに <b>アプリ専用フォルダ</b> の diagnostics\ 配下へ保存し、
/// 保存期間（既定 30 日）と合計サイズ（既定 1GB）の枠を超えた古いサイクルから整理する（rolling）。
/// 保存先はチャネルごとのデータフォルダで分離される。
/// </summary>
public sealed class DiagnosticBackupService
{
    private readonly string _root;
    private readonly TimeSpan _maxAge;
    private readonly long _maxTotalBytes;

    /// <param name="channel">null は既定チャネル（既存呼び出し互換）。テストは rootOverride で隔離する。</param>
    public DiagnosticBackupService(
        AppChannel? channel = null,
        string? rootOverride = null,
        TimeSpan? maxAge = null,
        long maxTotalBytes = 1 * 1024 * 1024 * 1024)
    {
        // A rootOverride replaces the whole path, including the diagnostics folder name.
        _root = rootOverride
            ?? Path.Combine((channel ?? AppChannel.Default).GetDataDir(Environment.SpecialFolder.LocalApplicationData), "diagnostics");
        _maxAge = maxAge ?? TimeSpan.FromDays(30);
        // The default 1 * 1024 * 1024 * 1024 is 1,073,741,824 bytes; it still fits in an int
        // before widening to long.
        _maxTotalBytes = maxTotalBytes;
    }

    /// <summary>同期サイクルを開始する。サイクル ID（フォルダ名にも使う）を返す。</summary>
    public string BeginCycle(string callsignId) =>
        DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + SafeKey(callsignId);

    /// <summary>
    /// 書戻し直前の HDB を gzip で保存する（原本は改変せず複製から圧縮する）。
    /// 都度圧縮して保存期間・合計サイズの枠に収める（LastWriteTimeの更新が寿命の起点）。
    /// 書戻し開始（=実行前）に呼ぶ＝「直前ファイル」。cycleId が null は何もしない。失敗は同期に影響させない。
    /// </summary>
    public void SaveHdbBefore(string? cycleId, string hdbPath)
    {
        if (cycleId is null) return;
        Try(() =>
        {
            if (!File.Exists(hdbPath)) return;
            var file = Path.Combine(EnsureCycleDir(cycleId), "hdb-before.hdb.gz");
            // FileShare.ReadWrite lets the copy open the HDB even while another handle has it open
            // for writing.
            using var src = new FileStream(hdbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var dst = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
            // Using declarations dispose in reverse order, so gz closes first and writes the gzip
            // trailer into dst before dst itself closes.
            using var gz = new GZipStream(dst, CompressionLevel.Optimal);
            src.CopyTo(gz);
        });
    }

    /// <summary>HDBへ送ったCSV（取込側の送信用バイト列）を保存する。</summary>
    public void SaveSentCsv(string? cycleId, byte[] csv) => SaveBytes(cycleId, "import-sent.csv", csv);

    /// <summary>HDBから受け取ったCSV（書戻し側の受信データ）を保存する。</summary>
    public void SaveReceivedCsv(string? cycleId, byte[] csv) => SaveBytes(cycleId, "export-received.csv", csv);

    /// <summary>サイクルを終了する。古いサイクルを枠まで整理する。</summary>
    public void EndCycle(string? cycleId) => Try(Prune);

    private void SaveBytes(string? cycleId, string fileName, byte[] data)
    {
        if (cycleId is null) return;
        // WriteAllBytes overwrites a file of the same name already in the cycle folder.
        Try(() => File.WriteAllBytes(Path.Combine(EnsureCycleDir(cycleId), fileName), data));
    }

    private string EnsureCycleDir(string cycleId)
    {
        var dir = Path.Combine(_root, cycleId);
        // CreateDirectory does nothing when the folder exists, so each save can call this.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>保存期間を過ぎた、または合計サイズが上限を超えた古いサイクルを消す。</summary>
    private void Prune()
    {
        if (!Directory.Exists(_root)) return;
        // Each folder's size is measured once, and folders are ordered by their own last write
        // time, oldest first.
        var dirs = new DirectoryInfo(_root).GetDirectories()
            .Select(d => new { Dir = d, d.LastWriteTimeUtc, Size = DirSize(d) })
            .OrderBy(x => x.LastWriteTimeUtc) // 古い順
            .ToList();

        var now = DateTime.UtcNow;
        var kept = new List<(DirectoryInfo Dir, long Size)>();
        foreach (var d in dirs)
        {
            // The age pass runs first, so the size pass below only counts folders still within the
            // age limit.
            if (now - d.LastWriteTimeUtc > _maxAge) { TryDelete(d.Dir); continue; }
            kept.Add((d.Dir, d.Size));
        }

        var total = kept.Sum(x => x.Size);
        foreach (var (dir, size) in kept)
        {
            // Deletes oldest first until the total fits, keeping the newest cycles: with a 1 GB
            // limit and kept folders of 600, 500 and 300 MB, the loop deletes only the 600 MB
            // folder, leaving 800 MB.
            if (total <= _maxTotalBytes) break;
            TryDelete(dir);
            // Size is subtracted even when TryDelete failed, so a locked folder does not cause
            // extra deletions.
            total -= size;
        }
    }

    private static long DirSize(DirectoryInfo dir)
    {
        // A folder that cannot be listed adds nothing to the total.
        try { return dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    private static void TryDelete(DirectoryInfo dir)
    {
        try { dir.Delete(recursive: true); } catch { /* 掃除失敗は同期に影響させない */ }
    }

    private static void Try(Action action)
    {
        try { action(); }
        catch (Exception) { /* 診断ログの書き込みは同期処理に影響させない */ }
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', so "X-1/P" yields "X_1_P" and the
    /// ID stays a valid folder name.
    /// </summary>
    private static string SafeKey(string key) =>
        new string(key.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
}
