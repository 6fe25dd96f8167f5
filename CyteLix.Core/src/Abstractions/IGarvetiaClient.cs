/*
 * Declares the garvetia API client operations, grouped into login, callsign, import and export
 * calls, all async and cancellable except SignOut. Import and export each start with a method that
 * returns a string, and the status and download methods take a string job id.
 */
using CyteLix.Core.Models;

namespace CyteLix.Core.Abstractions;

/// <summary>
/// garvetia API の抽象。
/// </summary>
public interface IGarvetiaClient
{
    // --- ログイン ---
    Task<PreLoginResult> PreLoginAsync(string email, string password, CancellationToken ct = default);
    /// <summary>
    /// Takes the verification code alongside the same email and password passed to PreLoginAsync.
    /// </summary>
    Task SignInAsync(string email, string password, string verificationCode, CancellationToken ct = default);
    Task TrustThisClientAsync(CancellationToken ct = default);
    Task<bool> HasValidSessionAsync(CancellationToken ct = default);
    void SignOut();

    // --- コールサイン ---
    Task<IReadOnlyList<Callsign>> GetCallsignsAsync(CancellationToken ct = default);
    Task<QslCharMappings> UpdateCallsignQslMappingsAsync(
        string callsignId, QslCharMappings mappings, CancellationToken ct = default);

    // --- インポート ---
    Task<string> StartImportAsync(
        string callsignId, byte[] csvShiftJis, string fileName, CancellationToken ct = default);
    Task<ImportJobStatus> GetImportStatusAsync(string jobId, CancellationToken ct = default);

    // --- エクスポート ---
    Task<string> StartExportAsync(
        string callsignId, bool diffOnly, CancellationToken ct = default);
    Task<ExportJobStatus> GetExportStatusAsync(string jobId, CancellationToken ct = default);
    /// <summary>
    /// Returns the export file as raw bytes rather than as a path or stream.
    /// </summary>
    Task<byte[]> DownloadExportAsync(string jobId, CancellationToken ct = default);
}

public enum PreLoginStatus
{
    Trusted,
    NeedsVerification,
}
