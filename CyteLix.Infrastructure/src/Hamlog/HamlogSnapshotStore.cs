/*
 * Reads HDB files into a checked byte snapshot with its CRC32, and keeps two files per key in one
 * directory: the baseline, which is a raw copy of the last HDB a sync accepted, and a
 * comma-separated list of record numbers queued for resend. ReadConsistentAsync retries until the
 * length derived from the header matches the file. The CRC it returns is compared with
 * GetBaselineCrc to detect an unchanged file. Keys become file names through SafeKey, so a key's
 * baseline and queue share a stem and differ only in extension.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using CyteLix.Core.Models;

namespace CyteLix.Infrastructure.Hamlog
{
    /// <summary>一貫した状態で読み取った HDB のバイト列とその CRC32。</summary>
    public sealed record HdbSnapshotBytes(byte[] Bytes, uint Crc32);

    /// <summary>
    /// HDB ファイルの読み取りと、差分判定用ベースライン(前回取込みスナップショット)の永続化。
    ///
    /// HDB は共有読込みで 1 度にバッファ全体を読み、ファイル長が
    /// 「ヘッダ長 + レコード長 × レコード数」(終端マーカー付きなら +1)と一致するかを
    /// 検査して一貫性を判定する。一致しない場合や読み取れない場合はリトライする。
    /// </summary>
    public sealed class HamlogSnapshotStore
    {
        private readonly string _baselineDir;
        private readonly int _maxRetries;
        private readonly TimeSpan _retryDelay;

        public HamlogSnapshotStore(AppChannel? channel = null, string? baselineDir = null,
            int maxRetries = 5, TimeSpan? retryDelay = null)
        {
            // By default the directory is "hdb-baseline" under the channel's data folder in local
            // application data.
            _baselineDir = baselineDir
                ?? Path.Combine((channel ?? AppChannel.Default)
                    .GetDataDir(Environment.SpecialFolder.LocalApplicationData), "hdb-baseline");
            // A maxRetries of zero or less skips the loop, so HamlogLockedException is thrown at
            // once with no inner exception.
            _maxRetries = maxRetries;
            _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(500);
        }

        /// <summary>HDB を共有読込みし、一貫した状態のバイト列と CRC32 を返す。</summary>
        public async Task<HdbSnapshotBytes> ReadConsistentAsync(string hdbPath, CancellationToken ct = default)
        {
            Exception? last = null;
            for (int attempt = 0; attempt < _maxRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await using var fs = new FileStream(
                        hdbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var bytes = new byte[fs.Length];
                    // If the file shrinks after Length was read, ReadExactlyAsync throws
                    // EndOfStreamException, which is an IOException, so the attempt is retried.
                    await fs.ReadExactlyAsync(bytes, ct);
                    if (IsConsistent(bytes))
                    {
                        uint crc = Crc32.HashToUInt32(bytes);
                        return new HdbSnapshotBytes(bytes, crc);
                    }
                    last = new InvalidDataException("HDB が一貫した状態ではありません（書込み中の可能性）");
                }
                catch (IOException ex)
                {
                    last = ex; // AutoSave 中の共有違反など
                }

                // The delay also follows the last failed attempt, so five attempts at 500 ms wait
                // about 2.5 s before throwing. Exceptions other than IOException are not caught
                // and propagate at once.
                await Task.Delay(_retryDelay, ct);
            }
            throw new HamlogLockedException(
                "HDB を読み取れませんでした。HAMLOG の「QSOデータの共有オープン」を ON にしてください。", last);
        }

        /// <summary>HDB のバイト列が一貫した状態ならば true(ヘッダ内の整合チェック)。</summary>
        public static bool IsConsistent(byte[] bytes)
        {
            if (bytes.Length < 32) return false;
            // The dBASE III header holds the record count at offset 4, the header length at 8 and
            // the record length at 10, all little-endian; a count above int.MaxValue turns
            // negative in the cast and is rejected.
            int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4));
            int headerLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(8, 2));
            int recordLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(10, 2));
            if (headerLength < 32 || recordLength < 1 || count < 0) return false;

            // With a header of 449, a record length of 200 and 10 records, expected is 2449, so a
            // 2449-byte file passes, as does a 2450-byte file ending in 0x1A.
            long expected = headerLength + (long)recordLength * count;
            if (bytes.Length != expected && bytes.Length != expected + 1) return false;

            // 終端マーカー付きと無しの両形式を受け入れる。
            if (bytes.Length == expected + 1)
            {
                // 末尾バイトは 0x1A(§3.4 終端マーカー)でなければ不整合とする。
                if (bytes[^1] != 0x1A) return false;
            }

            return true;
        }

        private string BaselinePath(string key) => Path.Combine(_baselineDir, SafeKey(key) + ".hdb");

        /// <summary>保存済みベースラインの CRC32 を返す(ベースラインがなければ null)。</summary>
        public uint? GetBaselineCrc(string key)
        {
            string path = BaselinePath(key);
            if (!File.Exists(path)) return null;
            // The whole baseline file is read and hashed on every call.
            return Crc32.HashToUInt32(File.ReadAllBytes(path));
        }

        /// <summary>保存済みベースラインのバイト列(なければ null)。</summary>
        public byte[]? LoadBaseline(string key)
        {
            string path = BaselinePath(key);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public async Task SaveBaselineAsync(string key, byte[] bytes, CancellationToken ct = default)
        {
            Directory.CreateDirectory(_baselineDir);
            await File.WriteAllBytesAsync(BaselinePath(key), bytes, ct);
        }

        // ----- 再送キュー -----
        // 確認できていないレコード番号をベースラインとは別に保持し、
        // 次回以降の同期で差分に加えて再送する。

        private string PendingAckPath(string key) => Path.Combine(_baselineDir, SafeKey(key) + ".ack");

        public IReadOnlySet<long> LoadPendingAck(string key)
        {
            string path = PendingAckPath(key);
            var set = new HashSet<long>();
            if (!File.Exists(path)) return set;
            foreach (string part in File.ReadAllText(path).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries that do not parse as a long are skipped silently.
                if (long.TryParse(part, out long no)) set.Add(no);
            }
            return set;
        }

        public async Task AddPendingAckAsync(string key, IEnumerable<long> recordNos, CancellationToken ct = default)
        {
            var set = new HashSet<long>(LoadPendingAck(key));
            foreach (long no in recordNos)
            {
                // Only positive numbers are merged into the existing queue, and duplicates
                // collapse in the set.
                if (no > 0) set.Add(no);
            }
            // Nothing is written when the merged set is empty, so no empty file is created.
            if (set.Count == 0) return;
            Directory.CreateDirectory(_baselineDir);
            await File.WriteAllTextAsync(PendingAckPath(key), string.Join(',', set), ct);
        }

        public void ClearPendingAck(string key)
        {
            string path = PendingAckPath(key);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Every character that is not a letter or digit becomes '_', so "A/B" maps to "A_B".
        /// </summary>
        private static string SafeKey(string key) => new(key.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }

    /// <summary>HDB を一貫読み取りできなかったことを示す例外(ロック競合)。</summary>
    public sealed class HamlogLockedException : Exception
    {
        /// <summary>
        /// The inner exception is the last IOException or InvalidDataException from the retry loop,
        /// or null.
        /// </summary>
        public HamlogLockedException(string message, Exception? inner) : base(message, inner) { }
    }
}
