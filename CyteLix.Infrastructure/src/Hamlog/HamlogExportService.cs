/*
 * Runs one write-back cycle. It checks locally that the HDB is free and that Hamlog50.dll can be
 * found, then starts a diff-only export job through the garvetia client and polls it until it
 * finishes. Next it downloads and parses the resulting CSV and hands the records to the writer.
 * Along the way it saves diagnostic copies of the received CSV and of the HDB before writing, and
 * it queues the numbers of successfully updated records in the snapshot store, where they await
 * acknowledgement.
 */
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;
using CyteLix.Core.Sync;
using CyteLix.Infrastructure.Diagnostics;

namespace CyteLix.Infrastructure.Hamlog;

/// <summary>
/// HAMLOG への書き戻し：garvetia から差分をエクスポートして受信し、HDB を直接操作して反映する。
/// エクスポートはジョブ式なので、完了まで待機する。
/// 書き戻しは <see cref="IHamlogWriter"/> を介して HDB を直接更新する。
/// </summary>
public sealed class HamlogExportService
{
    private readonly IGarvetiaClient _client;
    private readonly HamlogCsvParser _parser;
    private readonly IHamlogWriter _writer;
    private readonly DiagnosticBackupService _diag;
    private readonly HamlogSnapshotStore _store;

    /// <summary>
    /// コンストラクタ。
    /// </summary>
    /// <param name="client">差分のエクスポートとダウンロードを行う garvetia クライアント。</param>
    /// <param name="parser">HAMLOG 形式 CSV（Shift_JIS）のパーサー。</param>
    /// <param name="writer">ローカル HAMLOG データベース（HDB）へ差分を書き込むライター。IsHdbInUse で使用中を検知する。</param>
    /// <param name="diag">診断ローカルバックアップ。受信した CSV と書き込み前の HDB を保存する。</param>
    /// <param name="store">ack 待ちのレコード番号を保持するストア。</param>
    public HamlogExportService(
        IGarvetiaClient client,
        HamlogCsvParser parser,
        IHamlogWriter writer,
        DiagnosticBackupService diag,
        HamlogSnapshotStore store)
    {
        _client = client;
        _parser = parser;
        _writer = writer;
        _diag = diag;
        _store = store;
    }

    /// <summary>
    /// 差分を取得して HAMLOG へ取り込む。
    /// HDB が HAMLOG で使用中、または Hamlog50.dll が見つからない場合は、差分を取得せずに停止する。
    /// </summary>
    /// <param name="hdbPath">取り込み先ローカル HAMLOG データベース（HDB）のパス。</param>
    /// <param name="callsignId">エクスポート対象の識別子。</param>
    /// <param name="hamlogProgramDir">Hamlog50.dll が入った HAMLOG のフォルダ（null=HDB と同じフォルダを使う）。</param>
    /// <param name="diagCycleId">診断バックアップのサイクル識別子。</param>
    /// <param name="progress">進捗報告。各段階のメッセージを通知する。</param>
    /// <param name="ct">取り消しトークン。</param>
    public async Task<HamlogExportSyncResult> SyncAsync(
        string hdbPath,
        string callsignId,
        string? hamlogProgramDir = null,
        string? diagCycleId = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Both local checks come before StartExportAsync, so no export job is created when either
        // one fails.
        if (_writer.IsHdbInUse(hdbPath))
        {
            return new HamlogExportSyncResult(
                false, 0, null,
                "対象の HDB が HAMLOG で使用中です。書き戻しの前に、その HDB を開いている HAMLOG を終了してください。");
        }

        if (!HamlogDllLocator.Resolve(hamlogProgramDir, hdbPath).found)
        {
            return new HamlogExportSyncResult(
                false, 0, null,
                "Hamlog50.dll が見つかりません。設定で HAMLOG のインストールフォルダ（Hamlog50.dll の場所）を指定してください。");
        }

        progress?.Report("garvetia から差分をエクスポート中...");
        var jobId = await _client.StartExportAsync(callsignId, diffOnly: true, ct);
        var status = await PollUntilDoneAsync(jobId, ct);

        if (status.State == WorkerJobState.Failed)
        {
            return new HamlogExportSyncResult(false, 0, null, "エクスポートに失敗しました: " + status.ErrorMessage);
        }

        var exported = status.Result?.Exported ?? 0;
        // Zero exported records counts as success with no download or write, and the job's own
        // message is shown when it has one.
        if (exported == 0)
        {
            return new HamlogExportSyncResult(true, 0, null, status.Result?.Message ?? "HAMLOG へ書き戻す変更はありません");
        }

        progress?.Report($"{exported} 件をダウンロード中...");
        var bytes = await _client.DownloadExportAsync(jobId, ct);

        // garvetia から受け取った生 CSV を診断用に保存する。
        _diag.SaveReceivedCsv(diagCycleId, bytes);

        // Rows with fewer than 16 cells are dropped by the parser, so records.Count can be lower
        // than exported.
        var records = _parser.Parse(bytes);
        // Taken after parsing and just before the writer runs, so the saved copy is the state the
        // write starts from.
        _diag.SaveHdbBefore(diagCycleId, hdbPath);
        progress?.Report($"{records.Count} 件を HAMLOG へ書き込み中...");
        var write = await _writer.WriteAsync(hdbPath, hamlogProgramDir, records, ct);

        // 既存レコードの更新が 1 件以上あれば、更新に成功したレコード番号だけを ack 待ちに積む。
        if (write.Updated > 0)
        {
            // Appended records are not queued; only numbers in UpdatedRecordNos are, and they are
            // grouped under callsignId.
            await _store.AddPendingAckAsync(callsignId, write.UpdatedRecordNos, ct);
        }

        var summary = $"追加 {write.Appended} / 更新 {write.Updated} / スキップ {write.Skipped}";
        if (write.Errors.Count > 0)
        {
            // Only the first error message goes into the summary, next to the total error count.
            summary += $" / エラー {write.Errors.Count}（{write.Errors[0]}）";
        }
        // Success is true even when the writer reported errors or wrote nothing; the writer result
        // carries the details.
        return new HamlogExportSyncResult(true, records.Count, write, summary);
    }

    private async Task<ExportJobStatus> PollUntilDoneAsync(string jobId, CancellationToken ct)
    {
        // 600 polls with 500 ms between them add up to about five minutes of delay, plus the time
        // of each status call; the token cancels both the call and the delay.
        for (var i = 0; i < 600; i++) // 0.5 秒間隔で最大 600 回
        {
            var status = await _client.GetExportStatusAsync(jobId, ct);
            if (status.State is WorkerJobState.Completed or WorkerJobState.Failed)
            {
                return status;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
        // Reached only when neither Completed nor Failed was seen within the 600 polls.
        throw new TimeoutException("エクスポートジョブがタイムアウトしました");
    }
}
