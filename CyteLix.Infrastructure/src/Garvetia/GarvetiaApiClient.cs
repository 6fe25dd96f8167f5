/*
 * Drives a NextAuth-style backend over one injected HttpClient. It covers a pre-login check,
 * credential sign-in with a CSRF token, trusted-browser registration and a session check, then
 * authenticated callsign sync and import/export jobs. Session state sits in the shared CookieJar,
 * which sign-in and trust registration persist on success and SignOut clears. Import and export
 * are server-side jobs: a start call returns a job id, the status endpoint is polled, and a
 * finished export is then downloaded. A 401 on sync or job endpoints becomes
 * GarvetiaAuthException, and other failures raise InvalidOperationException or
 * HttpRequestException. Response bodies go through SafeReadAsync so unreadable JSON yields null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;

namespace CyteLix.Infrastructure.Garvetia;

/// <summary>
/// Garvetia Backend API クライアント。
///
/// 認証は NextAuth の cookie セッション方式。
/// <c>SignInAsync</c> で CSRF トークンを取得し、メール+パスワード(+認証コード) を
/// <c>/api/auth/callback/credentials</c> へ POST してセッション cookie を得る。
/// </summary>
public sealed class GarvetiaApiClient : IGarvetiaClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching for both request bodies and
    /// response DTOs; CallsignDto overrides its snake_case fields with explicit JsonPropertyName
    /// attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Only Persist and Clear are called here: Persist runs after a successful sign-in or trust
    /// registration, and Clear runs on SignOut.
    /// </summary>
    private readonly CookieJar _cookies;

    public GarvetiaApiClient(HttpClient http, CookieJar cookies)
    {
        _http = http;
        _cookies = cookies;
    }

    // ---- 認証 ---- //

    /// <summary>事前確認: POST /api/auth/pre-login。</summary>
    public async Task<PreLoginResult> PreLoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Credentials go as a JSON object {email, password}, unlike SignInAsync, which posts a
        // form.
        using var res = await _http.PostAsJsonAsync("api/auth/pre-login", new { email, password }, Json, ct);
        // The body is read before the status check so that a server-supplied error field can
        // become the exception message.
        var body = await SafeReadAsync<PreLoginResponse>(res, ct);
        if (!res.IsSuccessStatusCode)
            throw new GarvetiaAuthException(body?.Error ?? $"pre-login に失敗しました ({(int)res.StatusCode})");

        // Anything other than exactly "trusted", including a null body on a 2xx response, is
        // treated as NeedsVerification; BypassCode is passed through and may be null.
        return new PreLoginResult(
            body?.Status == "trusted" ? PreLoginStatus.Trusted : PreLoginStatus.NeedsVerification,
            body?.BypassCode);
    }

    /// <summary>サインイン: CSRF → /api/auth/callback/credentials。認証コードが要るときは <paramref name="verificationCode"/>。</summary>
    public async Task SignInAsync(
        string email, string password, string? verificationCode, CancellationToken ct = default)
    {
        // GetFromJsonAsync throws HttpRequestException itself on a non-2xx status, so the check
        // below only catches a missing or empty token.
        var csrf = await _http.GetFromJsonAsync<CsrfResponse>("api/auth/csrf", Json, ct);
        if (string.IsNullOrEmpty(csrf?.CsrfToken))
            throw new GarvetiaAuthException("CSRF トークンの取得に失敗しました");

        // A null verificationCode is sent as an empty string. callbackUrl needs BaseAddress to be
        // set, which every relative path here already requires. json=true and redirect=false make
        // the result come back as a JSON body with a url, which is inspected below.
        var form = new Dictionary<string, string>
        {
            ["csrfToken"] = csrf.CsrfToken,
            ["email"] = email,
            ["password"] = password,
            ["verificationCode"] = verificationCode ?? string.Empty,
            ["callbackUrl"] = _http.BaseAddress!.ToString(),
            ["json"] = "true",
            ["redirect"] = "false",
        };

        using var content = new FormUrlEncodedContent(form);
        using var res = await _http.PostAsync("api/auth/callback/credentials", content, ct);
        var body = await SafeReadAsync<CallbackResponse>(res, ct);

        // 失敗時は url に error=... が付いて返る。
        if (!res.IsSuccessStatusCode || (body?.Url is { } url && HasErrorQuery(url)))
            throw new GarvetiaAuthException("メールアドレス・パスワード・認証コードのいずれかが正しくありません");

        // Cookies are persisted only after both the status check and the url check pass.
        _cookies.Persist();
    }

    /// <summary>このブラウザ (Client) を信頼済み端末に登録する。以降の pre-login が bypassCode を返す。</summary>
    public async Task TrustThisClientAsync(CancellationToken ct = default)
    {
        // The request has no body, so the server identifies the browser only by the session
        // cookies sent with it.
        using var res = await _http.PostAsync("api/auth/trust-browser", content: null, ct);
        if (!res.IsSuccessStatusCode)
            throw new GarvetiaAuthException($"信頼済みブラウザの登録に失敗しました ({(int)res.StatusCode})");
        _cookies.Persist();
    }

    /// <summary>GET /api/auth/session の有効性確認 (保存済 cookie でアプリを起動するため)。</summary>
    public async Task<bool> HasValidSessionAsync(CancellationToken ct = default)
    {
        // Network failures map to false instead of throwing. Cancellation still propagates,
        // because it is not an HttpRequestException.
        try
        {
            using var res = await _http.GetAsync("api/auth/session", ct);
            if (!res.IsSuccessStatusCode) return false;

            var body = await SafeReadAsync<SessionResponse>(res, ct);
            // A 2xx response alone is not enough: an empty session object such as {} or a user
            // without an id yields false.
            return !string.IsNullOrEmpty(body?.User?.Id);
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    // ---- 同期 ---- //

    /// <summary>GET /api/sync/callsigns: ユーザーのコールサイン一覧。</summary>
    public async Task<IReadOnlyList<Callsign>> GetCallsignsAsync(CancellationToken ct = default)
    {
        // Sync and job calls from here on rely on the session cookie; a 401 is turned into
        // GarvetiaAuthException so callers can ask for a new login.
        using var res = await _http.GetAsync("api/sync/callsigns", ct);
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new GarvetiaAuthException("未認証です。再度ログインしてください。");
        // Any non-2xx status other than 401 throws HttpRequestException here.
        res.EnsureSuccessStatusCode();

        var body = await SafeReadAsync<CallsignsResponse>(res, ct);
        // Call prefers callsign_raw, then callsign_base, then an empty string; a null body or
        // missing array yields an empty list rather than null.
        return body?.Callsigns?.Select(c => new Callsign
        {
            Id = c.Id ?? string.Empty,
            Call = c.CallsignRaw ?? c.CallsignBase ?? string.Empty,
            QslCharMappings = c.QslCharMappings,
        }).ToList() ?? [];
    }

    /// <summary>PUT /api/sync/callsigns: コールサインの QSL 変換設定を更新する。</summary>
    public async Task<QslCharMappings> UpdateCallsignQslMappingsAsync(
        string callsignId, QslCharMappings mappings, CancellationToken ct = default)
    {
        // The PUT body is {id, qslCharMappings}, with the property names taken literally from the
        // anonymous type.
        using var res = await _http.PutAsJsonAsync(
            "api/sync/callsigns", new { id = callsignId, qslCharMappings = mappings }, Json, ct);
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new GarvetiaAuthException("未認証です。再度ログインしてください。");
        if (!res.IsSuccessStatusCode)
        {
            var msg = await ExtractErrorAsync(res, ct);
            throw new InvalidOperationException($"QSL設定の保存に失敗しました ({(int)res.StatusCode}): {msg}");
        }

        // 保存後の値を返す。応答に値が無ければ送った値を返す。
        var callsign = await SafeReadAsync<CallsignDto>(res, ct);
        // The response is read as a single CallsignDto; when it is unreadable or lacks mappings,
        // the value that was sent is returned instead.
        return callsign?.QslCharMappings ?? mappings;
    }

    // ---- ジョブ ---- //

    /// <summary>サインアウト: cookie を破棄する。</summary>
    public void SignOut() => _cookies.Clear();

    /// <summary>POST /api/import を送信し、ジョブ ID を受け取る。<para><paramref name="csvShiftJis"/> は Shift_JIS のまま送る (UTF-8 に変換してはならない)。</para></summary>
    public async Task<string> StartImportAsync(
        string callsignId, byte[] csvShiftJis, string fileName, CancellationToken ct = default)
    {
        // The multipart content is disposed together with the response when the method ends.
        using var content = BuildImportContent(callsignId, csvShiftJis, fileName);
        using var res = await _http.PostAsync("api/import", content, ct);

        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new GarvetiaAuthException("未認証です。再度ログインしてください。");
        if (!res.IsSuccessStatusCode)
        {
            var msg = await ExtractErrorAsync(res, ct);
            throw new InvalidOperationException($"インポートの開始に失敗しました ({(int)res.StatusCode}): {msg}");
        }

        var body = await SafeReadAsync<ImportStartResponse>(res, ct);
        // A 2xx response without a jobId is still reported as a failed start.
        if (string.IsNullOrEmpty(body?.JobId))
            throw new InvalidOperationException("インポートの開始に失敗しました（ジョブ ID が返りませんでした）");
        return body.JobId;
    }

    /// <summary>GET /api/import/status/&lt;jobId&gt; のポーリング応答。</summary>
    public async Task<ImportJobStatus> GetImportStatusAsync(string jobId, CancellationToken ct = default)
    {
        using var res = await _http.GetAsync($"api/import/status/{jobId}", ct);
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new GarvetiaAuthException("未認証です。再度ログインしてください。");
        res.EnsureSuccessStatusCode();

        var body = await SafeReadAsync<WorkerJobResponse>(res, ct)
                   ?? throw new InvalidOperationException("ジョブ状態の取得に失敗しました");

        // A null or unrecognised status, for example "queued", maps to Pending, so a caller
        // polling until Completed or Failed keeps polling.
        var state = body.Status switch
        {
            "completed" => WorkerJobState.Completed,
            "failed" => WorkerJobState.Failed,
            "processing" => WorkerJobState.Processing,
            _ => WorkerJobState.Pending,
        };

        // A missing result gives null counts. Fields missing inside a present result deserialize
        // as 0.
        var result = body.Result is { } r
            ? new ImportCounts(r.Inserted, r.Updated, r.Unchanged, r.Skipped, r.Rejected, r.TotalRecords)
            : null;
        // If the response omits its id, the requested jobId is reported instead.
        return new ImportJobStatus(body.Id ?? jobId, state, result, body.ErrorMessage);
    }

    /// <summary>POST /api/export を送信し、ジョブ ID を受け取る。</summary>
    public async Task<string> StartExportAsync(
        string callsignId, bool diffOnly, CancellationToken ct = default)
    {
        // diffOnly selects exportType "diff"; otherwise "full" is sent.
        using var res = await _http.PostAsJsonAsync(
            "api/export", new { callsignId, exportType = diffOnly ? "diff" : "full" }, Json, ct);

        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new GarvetiaAuthException("未認証です。再度ログインしてください。");
        if (!res.IsSuccessStatusCode)
        {
            var msg = await ExtractErrorAsync(res, ct);
            throw new InvalidOperationException($"エクスポートの開始に失敗しました ({(int)res.StatusCode}): {msg}");
        }

        var body = await SafeReadAsync<ExportStartResponse>(res, ct);
        if (string.IsNullOrEmpty(body?.JobId))
            throw new InvalidOperationException("エクスポートの開始に失敗しました（ジョブ ID が返りませんでした）");
        return body.JobId;
    }

    /// <summary>GET /api/export/status/&lt;jobId&gt; のポーリング応答。</summary>
    public async Task<ExportJobStatus> GetExportStatusAsync(string jobId, CancellationToken ct = default)
    {
        using var res = await _http.GetAsync($"api/export/status/{jobId}", ct);
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new GarvetiaAuthException("未認証です。再度ログインしてください。");
        res.EnsureSuccessStatusCode();

        var body = await SafeReadAsync<ExportJobResponse>(res, ct)
                   ?? throw new InvalidOperationException("ジョブ状態の取得に失敗しました");

        // Uses the same status mapping as GetImportStatusAsync, with unknown values falling back
        // to Pending.
        var state = body.Status switch
        {
            "completed" => WorkerJobState.Completed,
            "failed" => WorkerJobState.Failed,
            "processing" => WorkerJobState.Processing,
            _ => WorkerJobState.Pending,
        };

        // FileName and Message may be null even when a result is present.
        var result = body.Result is { } r ? new ExportResult(r.Exported, r.FileName, r.Message) : null;
        return new ExportJobStatus(body.Id ?? jobId, state, result, body.ErrorMessage);
    }

    /// <summary>GET /api/export/download/&lt;jobId&gt;: ダウンロードしたバイト列をそのまま返す。</summary>
    public async Task<byte[]> DownloadExportAsync(string jobId, CancellationToken ct = default)
    {
        using var res = await _http.GetAsync($"api/export/download/{jobId}", ct);
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new GarvetiaAuthException("未認証です。再度ログインしてください。");
        res.EnsureSuccessStatusCode();

        // The bytes are returned undecoded, leaving any text encoding to the caller.
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    /// <remarks>
    /// バイト列は Shift_JIS のまま送る。
    /// </remarks>
    public static MultipartFormDataContent BuildImportContent(string callsignId, byte[] csvShiftJis, string fileName)
    {
        // The caller owns the returned content and must dispose it; StartImportAsync does so with
        // using.
        var form = new MultipartFormDataContent();

        // ByteArrayContent sends the bytes unchanged, and the text/csv type declares no charset,
        // so the Shift_JIS bytes are neither converted nor labelled.
        var file = new ByteArrayContent(csvShiftJis);
        file.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = $"\"{fileName}\"",
        };
        form.Add(file);

        // StringContent encodes the id as UTF-8.
        var cid = new StringContent(callsignId);
        // StringContent adds text/plain; charset=utf-8 by default. Removing it leaves the part
        // with only a Content-Disposition header, like an ordinary form field.
        cid.Headers.ContentType = null;
        cid.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"callsignId\"",
        };
        form.Add(cid);

        return form;
    }

    /// <summary>失敗レスポンスから読みやすいエラーメッセージを得る (本文が無い場合は代替文)。</summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // Any failure while reading the body is swallowed by the outer catch and reported as a
        // fixed placeholder, so building an error message never masks the original failure.
        try
        {
            var raw = await res.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(raw)) return "(本文なし)";
            try
            {
                var body = JsonSerializer.Deserialize<ErrorResponse>(raw, Json);
                // Only a non-empty error field is used. JSON without one, such as {"message":"x"},
                // falls through to the raw text.
                if (!string.IsNullOrEmpty(body?.Error)) return body.Error;
            }
            catch (JsonException)
            {
                // JSON でない本文は生テキストを返す。
            }
            // Raw text is capped at 300 characters: a 1,200-character HTML error page yields its
            // first 300.
            return raw.Length > 300 ? raw[..300] : raw;
        }
        catch
        {
            return "(本文取得に失敗)";
        }
    }

    /// <summary>失敗レスポンスは本文が HTML や空になり得るため、例外を投げずに null を返す。</summary>
    private static async Task<T?> SafeReadAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        // ReadFromJsonAsync throws NotSupportedException when the content type is not JSON and
        // JsonException for malformed or empty JSON; both give default (null for these DTO
        // classes). Other exceptions, including cancellation, propagate.
        try
        {
            return await res.Content.ReadFromJsonAsync<T>(Json, ct);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>
    /// Splits the query on '&amp;' and matches a pair starting with "error=" case-sensitively.
    /// "/?a=1&amp;error=X" gives true, while "/?error=" gives false because its value is empty; a
    /// url without '?' is always false.
    /// </summary>
    private static bool HasErrorQuery(string url)
    {
        var q = url.IndexOf('?');
        if (q < 0) return false;
        foreach (var pair in url[(q + 1)..].Split('&'))
            if (pair.StartsWith("error=", StringComparison.Ordinal) && pair.Length > "error=".Length)
                return true;
        return false;
    }
}

// response DTO。

internal sealed class PreLoginResponse
{
    /// <summary>
    /// Compared against the literal "trusted" in PreLoginAsync.
    /// </summary>
    public string? Status { get; set; }
    public string? BypassCode { get; set; }
    public string? Error { get; set; }
}

internal sealed class CsrfResponse
{
    /// <summary>
    /// Bound from the JSON property csrfToken through the Web defaults.
    /// </summary>
    public string? CsrfToken { get; set; }
}

internal sealed class CallbackResponse
{
    /// <summary>
    /// Passed to HasErrorQuery to detect a failed sign-in.
    /// </summary>
    public string? Url { get; set; }
}

internal sealed class SessionResponse
{
    public SessionUser? User { get; set; }
}

internal sealed class SessionUser
{
    /// <summary>
    /// An empty or missing Id makes HasValidSessionAsync return false.
    /// </summary>
    public string? Id { get; set; }
    public string? Email { get; set; }
}

internal sealed class CallsignsResponse
{
    public CallsignDto[]? Callsigns { get; set; }
}

/// <summary>
/// Used both for elements of the GET list and for the single object returned by the PUT.
/// </summary>
internal sealed class CallsignDto
{
    public string? Id { get; set; }
    /// <summary>
    /// These three properties use explicit snake_case names, because the Web defaults would
    /// otherwise expect camelCase.
    /// </summary>
    [JsonPropertyName("callsign_raw")] public string? CallsignRaw { get; set; }
    [JsonPropertyName("callsign_base")] public string? CallsignBase { get; set; }
    [JsonPropertyName("qsl_char_mappings")] public QslCharMappings? QslCharMappings { get; set; }
}

internal sealed class ErrorResponse
{
    public string? Error { get; set; }
}

/// <summary>POST /api/import の応答 ({ jobId })。</summary>
internal sealed class ImportStartResponse
{
    public string? JobId { get; set; }
}

/// <summary>インポートの status 応答。</summary>
internal sealed class WorkerJobResponse
{
    public string? Id { get; set; }
    /// <summary>pending / processing / completed / failed。</summary>
    public string? Status { get; set; }
    /// <summary>failed のときのジョブ全体の失敗理由。</summary>
    public string? ErrorMessage { get; set; }
    public ImportResultDto? Result { get; set; }
}

/// <summary>status 応答の result オブジェクト。</summary>
internal sealed class ImportResultDto
{
    /// <summary>
    /// Plain ints, so counts missing from the JSON deserialize as 0.
    /// </summary>
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int Skipped { get; set; }
    public int Rejected { get; set; }
    public int TotalRecords { get; set; }
}

/// <summary>POST /api/export の応答 ({ jobId })。</summary>
internal sealed class ExportStartResponse
{
    public string? JobId { get; set; }
}

/// <summary>エクスポート用 status 応答。<para>completed 後は <c>/api/export/download/&lt;jobId&gt;</c> でバイナリを受け取る。</para></summary>
internal sealed class ExportJobResponse
{
    public string? Id { get; set; }
    /// <summary>pending / processing / completed / failed。</summary>
    public string? Status { get; set; }
    /// <summary>failed のときのジョブ全体の失敗理由。</summary>
    public string? ErrorMessage { get; set; }
    public ExportResultDto? Result { get; set; }
}

internal sealed class ExportResultDto
{
    /// <summary>
    /// Defaults to 0 when the result omits it.
    /// </summary>
    public int Exported { get; set; }
    public string? FileName { get; set; }
    public string? Message { get; set; }
}
