/*
 * Runs one HDB-to-garvetia sync per call. It reads a consistent snapshot and stops early when the
 * CRC matches the saved baseline and no resends are queued. Otherwise it parses the current file
 * and the baseline, takes the changed records or all live ones, adds queued resends, and uploads
 * them as a Shift_JIS CSV import job. The job is polled until it ends. Only on success, or when
 * nothing needs sending, is the snapshot stored as the new baseline and the queue cleared. A
 * failed or thrown run leaves both as they were.
 */
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;
using CyteLix.Core.Sync;
using CyteLix.Infrastructure.Diagnostics;

namespace CyteLix.Infrastructure.Hamlog
{
    /// <summary>
    /// HDB 差分と garvetia インポートを統合する同期サービス。
    ///
    /// HDB にはレコードの安定 ID が無いため、突合は garvetia 側の自然キー照合に委ねる。
    /// インポート成功後にローカルベースラインを更新することで、差分が消費されたことを
    /// 保証し、次回のポーリングでは送信を行わない。
    /// </summary>
    public sealed class HamlogImportService
    {
        private readonly IHamlogReader _reader;
        private readonly HamlogSnapshotStore _store;
        private readonly HamlogCsvWriter _csv;
        private readonly IGarvetiaClient _client;
        private readonly DiagnosticBackupService _diag;

        public HamlogImportService(IHamlogReader reader, HamlogSnapshotStore store,
            HamlogCsvWriter csv, IGarvetiaClient client, DiagnosticBackupService diag)
        {
            _reader = reader;
            _store = store;
            _csv = csv;
            _client = client;
            _diag = diag;
        }

        /// <param name="diagCycleId">診断バックアップ書き出し先のサブフォルダ名(サイクル ID)。</param>
        public async Task<HamlogSyncResult> SyncAsync(string hdbPath, string callsignId,
            string? diagCycleId = null, IProgress<string>? progress = null, CancellationToken ct = default)
        {
            progress?.Report("HDB を読み取り中...");
            HdbSnapshotBytes snapshot = await _store.ReadConsistentAsync(hdbPath, ct);
            IReadOnlySet<long> pending = _store.LoadPendingAck(callsignId);

            // While resends are queued, an unchanged file must still be processed so that the
            // queued records get sent.
            if (pending.Count == 0) // 再送キューが空のときだけ「変更なし」を既処理とみなす
            {
                uint? baselineCrc = _store.GetBaselineCrc(callsignId);
                // A missing baseline gives null, which never equals the CRC, so a first run always
                // continues.
                if (baselineCrc == snapshot.Crc32)
                {
                    return new HamlogSyncResult(HamlogSyncKind.NoChange, 0, false,
                        null, "HDB に変更はありません");
                }
            }

            HamlogSnapshot current = _reader.ReadBytes(snapshot.Bytes);
            byte[]? baseline = _store.LoadBaseline(callsignId);

            bool fullResync;
            List<HamlogRecord> upserts;
            if (baseline is null)
            {
                fullResync = true;
                // Without a baseline, every non-deleted record is sent.
                upserts = new List<HamlogRecord>(current.Records.Where(r => !r.IsDeleted));
            }
            else
            {
                HamlogSnapshot baselineParsed = _reader.ReadBytes(baseline);
                HamlogDiffResult diff = HamlogDiffer.Diff(baselineParsed.Records, current.Records);
                fullResync = diff.FullResyncRequired;
                upserts = fullResync
                    ? new List<HamlogRecord>(current.Records.Where(r => !r.IsDeleted))
                    : new List<HamlogRecord>(diff.Upserts);
            }

            // 再送キューのレコードを差分に加え、取りこぼさないようにする。
            if (pending.Count > 0)
            {
                HashSet<long> seen = new(upserts.Select(r => r.RecordNo));
                Dictionary<long, HamlogRecord> currentByNo = current.Records.ToDictionary(r => r.RecordNo);
                foreach (long no in pending)
                {
                    // seen.Add also filters out pending numbers already in the diff. Numbers no
                    // longer in the file, or now deleted, are skipped and vanish when the queue is
                    // cleared after success.
                    if (seen.Add(no) && currentByNo.TryGetValue(no, out HamlogRecord? retryRecord)
                        && !retryRecord.IsDeleted)
                    {
                        upserts.Add(retryRecord);
                    }
                }
            }

            if (upserts.Count == 0)
            {
                // Having nothing to send still advances the baseline and clears the queue,
                // including queued numbers whose records were gone.
                await _store.SaveBaselineAsync(callsignId, snapshot.Bytes, ct);
                _store.ClearPendingAck(callsignId);
                return new HamlogSyncResult(HamlogSyncKind.NothingToUpsert, 0, fullResync,
                    null, "送信対象のレコードはありません（ベースラインを更新しました）");
            }

            progress?.Report($"{upserts.Count} 件を garvetia へ送信中...");
            byte[] csv = _csv.ToShiftJisBytes(upserts);
            _diag.SaveSentCsv(diagCycleId, csv);
            string fileName = $"hamlog_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            string jobId = await _client.StartImportAsync(callsignId, csv, fileName, ct);

            progress?.Report("インポート処理を待機中...");
            ImportJobStatus status = await PollUntilDoneAsync(jobId, ct);

            // On failure the baseline and queue are kept, so the next run diffs against the old
            // baseline and sends the same records again.
            if (status.State == WorkerJobState.Failed)
            {
                return new HamlogSyncResult(HamlogSyncKind.Failed, upserts.Count, fullResync,
                    status.Result, "インポートに失敗しました: " + status.ErrorMessage);
            }

            // The baseline stored is the snapshot read at the start, so edits made during the
            // upload show up in the next diff.
            await _store.SaveBaselineAsync(callsignId, snapshot.Bytes, ct);
            _store.ClearPendingAck(callsignId);
            ImportCounts? counts = status.Result;
            // Result can be null, in which case only the sent count is reported.
            string message = counts is null
                ? $"{upserts.Count} 件を送信しました"
                : $"新規 {counts.Inserted} / 更新 {counts.Updated} / 同一 {counts.Unchanged} / スキップ {counts.Skipped} / リジェクト {counts.Rejected}";
            return new HamlogSyncResult(HamlogSyncKind.Imported, upserts.Count, fullResync, counts, message);
        }

        private async Task<ImportJobStatus> PollUntilDoneAsync(string jobId, CancellationToken ct)
        {
            // 600 polls with a 500 ms wait come to about five minutes plus request time. On
            // timeout a TimeoutException propagates and nothing is saved.
            const int maxIterations = 600; // 約5分(500 ms 間隔)
            for (int i = 0; i < maxIterations; i++)
            {
                ImportJobStatus status = await _client.GetImportStatusAsync(jobId, ct);
                if (status.State is WorkerJobState.Completed or WorkerJobState.Failed) return status;
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            }
            throw new TimeoutException("インポートジョブがタイムアウトしました");
        }
    }
}
