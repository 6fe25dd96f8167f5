/*
 * Runs the import-then-export sync both from a background loop and on demand, and keeps the status
 * the UI reads. Configure stores the target. Start launches a loop that checks every five seconds
 * and runs a cycle once the cooldown since the last cycle start has passed; Stop cancels that
 * loop. The manual trigger and the loop share one semaphore, so at most one cycle runs at a time.
 * Each cycle records its start time, brackets its work with a diagnostics cycle, and reports
 * through Changed and CycleCompleted.
 */
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;
using CyteLix.Infrastructure.Diagnostics;

namespace CyteLix.Infrastructure.Hamlog;

/// <summary>同期の状態（アプリのライフタイム中だけ保持。永続化しない）。</summary>
public enum SyncPhase
{
    /// <summary>
    /// Disabled at start and after Stop, Paused while the HDB is reported in use, Syncing during a
    /// cycle, Idle after success or while waiting, Error after a failed cycle or loop fault.
    /// </summary>
    Disabled,
    Idle,
    Paused,
    Syncing,
    Error,
}

/// <summary>
/// アプリ内自動同期の制御（spec §5.2）。前回の開始から一定時間以上経過していれば取込→書戻しを 1 回実行し、
/// 実行中はその開始時刻を基準に時間経過を監視する（本番 3 分、それ以外 1 分）。
/// 対象HDBがHAMLOGで使用中の間は同期を保留にする。進捗は UI に届ける。
/// </summary>
public sealed class SyncOrchestrator : IDisposable
{
    private static readonly TimeSpan ProductionCooldown = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan NonProductionCooldown = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    private readonly TimeSpan _cooldown;
    private readonly IHamlogWriter _writer;
    private readonly HamlogImportService _importService;
    private readonly HamlogExportService _exportService;
    private readonly DiagnosticBackupService _diag;
    /// <summary>
    /// Held for the whole of a cycle; its count is 0 while one runs, which CanSyncNow and the
    /// manual trigger read.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// These fields are written by Configure on the caller's thread and read by the loop thread.
    /// </summary>
    private volatile bool _autoSync = true;
    private volatile string _callsignId = "";
    private volatile string? _hamlogProgramDir;
    private SyncDirection _direction = SyncDirection.Bidirectional;
    private volatile string _hdbPath = string.Empty;
    /// <summary>
    /// MinValue means no cycle has started yet; it makes CooldownRemaining zero and
    /// NextEligibleAtLocal null.
    /// </summary>
    private DateTime _lastCycleStartUtc = DateTime.MinValue;

    public SyncOrchestrator(
        IHamlogWriter writer,
        HamlogImportService importService,
        HamlogExportService exportService,
        DiagnosticBackupService diag,
        AppChannel channel)
    {
        _writer = writer;
        _importService = importService;
        _exportService = exportService;
        _diag = diag;
        _cooldown = channel.IsProduction ? ProductionCooldown : NonProductionCooldown;
    }

    public event EventHandler? Changed;

    /// <summary>同期が終わったとき。引数は結果メッセージ。自動・手動どちらも発火する。</summary>
    public event EventHandler<string>? CycleCompleted;

    public SyncPhase Phase { get; private set; } = SyncPhase.Disabled;
    public string StatusText { get; private set; } = "未開始";
    public string? LastResult { get; private set; }
    public DateTime? LastSyncAt { get; private set; }

    /// <summary>次の実行までの残り時間（0 なら条件を満たしており次のチェック周期で即実行）。</summary>
    public TimeSpan CooldownRemaining
    {
        get
        {
            // With a 3-minute cooldown and a start 70 seconds ago this gives 110 seconds; from
            // MinValue the elapsed time is huge, so the result is clamped to zero.
            var remaining = _cooldown - (DateTime.UtcNow - _lastCycleStartUtc);
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    /// <summary>次に実行可能になる時刻（ローカル時刻）。一度も実行していなければ null。</summary>
    public DateTime? NextEligibleAtLocal =>
        _lastCycleStartUtc == DateTime.MinValue ? null : (_lastCycleStartUtc + _cooldown).ToLocalTime();

    /// <summary>
    /// Runs the same checks as TriggerManualSyncAsync, in the same order, without the messages.
    /// </summary>
    public bool CanSyncNow =>
        IsConfigComplete && !_writer.IsHdbInUse(_hdbPath) && CooldownRemaining == TimeSpan.Zero && _gate.CurrentCount > 0;

    private bool IsConfigComplete =>
        !string.IsNullOrWhiteSpace(_hdbPath) && File.Exists(_hdbPath) && !string.IsNullOrEmpty(_callsignId);

    /// <summary>ViewModel が設定から同期対象を教える。停止中でも次の設定値が使われる。</summary>
    public void Configure(bool autoSync, SyncDirection direction, string hdbPath, string callsignId,
        string? hamlogProgramDir = null)
    {
        _autoSync = autoSync;
        _direction = direction;
        _hdbPath = hdbPath ?? string.Empty;
        _callsignId = callsignId;
        _hamlogProgramDir = hamlogProgramDir;
    }

    /// <summary>チェック周期の監視ループを開始する。</summary>
    public void Start()
    {
        // A second Start while the loop is running does nothing.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => LoopAsync(token));
    }

    /// <summary>監視ループを止める。実行中の同期はキャンセルされる。</summary>
    public void Stop()
    {
        if (_cts is null) return;
        // The loop task is not awaited, so Stop returns before the loop ends.
        _cts.Cancel();
        _cts.Dispose();
        _cts = null;
        SetState(SyncPhase.Disabled, "停止中");
    }

    /// <summary>
    /// 手動同期ボタン（spec §5.2）。鮮度条件を満たしていれば即時に取込→書戻しを回す。
    /// 条件を満たさない場合は理由を文字列で返す。
    /// </summary>
    public async Task<string> TriggerManualSyncAsync()
    {
        // Each check returns a message instead of throwing, in the order configuration, HDB in
        // use, cooldown, running cycle.
        if (!IsConfigComplete)
            return "同期の前に、設定でコールサインと HDB ファイルを指定してください。";
        if (_writer.IsHdbInUse(_hdbPath))
            return "対象の HDB が HAMLOG で使用中のため同期できません。その HDB を開いている HAMLOG を終了してください。";
        var wait = CooldownRemaining;
        if (wait > TimeSpan.Zero)
            return $"前回の同期から {_cooldown.TotalMinutes:0} 分経過していません（あと約 {Math.Ceiling(wait.TotalSeconds)} 秒）。時間をおいて再度お試しください。";
        if (_gate.CurrentCount == 0)
            return "同期処理が実行中です。";

        // If Start was never called, the manual cycle runs with CancellationToken.None, and Stop
        // cannot cancel it.
        var ct = _cts?.Token ?? CancellationToken.None;
        // False when another cycle took the gate between the check and the call.
        if (!await RunCycleAsync(ct))
            return "同期処理が実行中です。";
        return LastResult ?? "同期が完了しました";
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                SetState(SyncPhase.Error, "監視エラー: " + ex.Message);
            }

            try { await Task.Delay(CheckInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // The in-use check comes first, so Paused shows even when auto sync is off or the settings
        // are incomplete.
        if (_writer.IsHdbInUse(_hdbPath))
        {
            SetState(SyncPhase.Paused, "対象HDBがHAMLOGで使用中のため同期保留中");
            return;
        }

        if (!_autoSync || !IsConfigComplete)
        {
            SetWaitingState();
            return;
        }

        if (CooldownRemaining == TimeSpan.Zero)
            await RunCycleAsync(ct);
        else
            SetWaitingState();
    }

    private async Task<bool> RunCycleAsync(CancellationToken ct)
    {
        // Zero timeout: a cycle already running makes this call return false at once instead of
        // queueing a second cycle.
        if (!await _gate.WaitAsync(0, ct)) return false;
        // One diagnostics cycle ID is passed to both services, so their files land in one folder.
        var diagCycleId = _diag.BeginCycle(_callsignId);
        try
        {
            _lastCycleStartUtc = DateTime.UtcNow; // 実行中も経過時間で次の開始を判定する
            SetState(SyncPhase.Syncing, "同期中…");

            // Reported in line on the reporting thread, so no report lands after the final state;
            // Changed may fire off the UI thread.
            var progress = new InlineProgress(m => SetState(SyncPhase.Syncing, m));
            var parts = new List<string>();

            // Bidirectional runs both steps, import before export.
            if (_direction is SyncDirection.ImportOnly or SyncDirection.Bidirectional)
            {
                var imp = await _importService.SyncAsync(_hdbPath, _callsignId, diagCycleId, progress, ct);
                parts.Add("取込: " + imp.Message);
            }

            if (_direction is SyncDirection.ExportOnly or SyncDirection.Bidirectional)
            {
                var exp = await _exportService.SyncAsync(_hdbPath, _callsignId, _hamlogProgramDir, diagCycleId, progress, ct);
                parts.Add("書戻し: " + exp.Message);
            }

            LastSyncAt = DateTime.Now;
            LastResult = string.Join(Environment.NewLine, parts);
            SetState(SyncPhase.Idle, LastResult);
            CycleCompleted?.Invoke(this, LastResult);
        }
        catch (OperationCanceledException)
        {
            // Cancellation skips LastResult, the Error state and CycleCompleted, and propagates to
            // LoopAsync or the manual caller.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures become a result message rather than an exception, so the loop
            // continues and CycleCompleted still fires.
            LastResult = "同期エラー: " + ex.Message;
            SetState(SyncPhase.Error, LastResult);
            CycleCompleted?.Invoke(this, LastResult);
        }
        finally
        {
            // Runs on success, failure and cancellation, so pruning always happens and the gate is
            // always released.
            _diag.EndCycle(diagCycleId);
            _gate.Release();
        }
        // True means a cycle ran, even if it ended in error.
        return true;
    }

    private void SetWaitingState()
    {
        var text = _autoSync ? "同期待機中" : "自動同期はオフです（手動のみ）";
        SetState(SyncPhase.Idle, text);
    }

    private void SetState(SyncPhase phase, string text)
    {
        Phase = phase;
        StatusText = text;
        // Changed is raised synchronously on the calling thread, which is a thread-pool thread for
        // cycles started by the loop.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        Stop();
        // Stop comes first, so the gate is disposed only after the loop's token has been
        // cancelled.
        _gate.Dispose();
    }

    private sealed class InlineProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
