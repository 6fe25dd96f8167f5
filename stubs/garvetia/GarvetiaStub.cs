// Stand-in for the garvetia web service: sign-in, callsigns, and HAMLOG CSV import and export jobs, kept in memory.
using System.Text.Json;
using CyteLix.Core.Models;

namespace Garvetia.Stub;

/// <summary>The stub server: the endpoints that GarvetiaApiClient calls, in the forms it reads.</summary>
public static class GarvetiaStub
{
    private const string SessionCookie = "garvetia-session";
    private const string CsrfCookie = "garvetia-csrf";
    private const string TrustedCookie = "garvetia-trusted";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var settings = builder.Configuration.GetSection("Stub").Get<StubSettings>() ?? new StubSettings();
        builder.Services.AddSingleton(new StubState(settings, builder.Environment.ContentRootPath));
        var app = builder.Build();

        app.MapPost("/api/auth/pre-login", (LoginRequest body, HttpContext http, StubState s) =>
        {
            var user = s.FindUser(body.Email, body.Password);
            if (user is null)
                return Results.Json(new { error = "メールアドレスまたはパスワードが正しくありません" }, statusCode: 401);
            var code = s.IssueCode(user);
            if (s.IsTrusted(http.Request.Cookies[TrustedCookie], user))
                return Results.Json(new { status = "trusted", bypassCode = code });
            Console.WriteLine($"[garvetia stub] {user.Email} への認証コード: {code}");
            return Results.Json(new { status = "verification_required" });
        });

        app.MapGet("/api/auth/csrf", (HttpContext http) =>
        {
            var token = StubState.NewToken();
            http.Response.Cookies.Append(CsrfCookie, token, new CookieOptions { HttpOnly = true });
            return Results.Json(new { csrfToken = token });
        });

        app.MapPost("/api/auth/callback/credentials", async (HttpContext http, StubState s) =>
        {
            var form = await http.Request.ReadFormAsync();
            var callbackUrl = form["callbackUrl"].ToString();
            var csrf = form["csrfToken"].ToString();
            var user = csrf.Length > 0 && csrf == http.Request.Cookies[CsrfCookie]
                ? s.SignIn(form["email"].ToString(), form["password"].ToString(), form["verificationCode"].ToString())
                : null;
            if (user is null)
                return Results.Json(new { url = callbackUrl + "?error=CredentialsSignin" });
            http.Response.Cookies.Append(SessionCookie, s.NewSession(user), new CookieOptions { HttpOnly = true });
            return Results.Json(new { url = callbackUrl });
        });

        app.MapPost("/api/auth/trust-browser", (HttpContext http, StubState s) =>
        {
            var user = s.UserOfSession(http.Request.Cookies[SessionCookie]);
            if (user is null) return Results.Json(new { error = "未認証です" }, statusCode: 401);
            http.Response.Cookies.Append(TrustedCookie, s.Trust(user), new CookieOptions
            {
                HttpOnly = true,
                Expires = DateTimeOffset.UtcNow.AddDays(30),
            });
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/auth/session", (HttpContext http, StubState s) =>
            s.UserOfSession(http.Request.Cookies[SessionCookie]) is { } user
                ? Results.Json(new { user = new { id = user.Id, email = user.Email } })
                : Results.Json(new { }));

        // Everything below needs a session.
        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            var s = ctx.HttpContext.RequestServices.GetRequiredService<StubState>();
            var user = s.UserOfSession(ctx.HttpContext.Request.Cookies[SessionCookie]);
            if (user is null) return Results.Json(new { error = "未認証です" }, statusCode: 401);
            ctx.HttpContext.Items[nameof(StubUser)] = user;
            return await next(ctx);
        });

        api.MapGet("/sync/callsigns", (HttpContext http, StubState s) =>
            Results.Json(new { callsigns = s.CallsignsOf(UserOf(http)).Select(CallsignJson) }));

        api.MapPut("/sync/callsigns", (QslUpdateRequest body, HttpContext http, StubState s) =>
        {
            var callsign = s.CallsignOf(UserOf(http), body.Id);
            if (callsign is null) return Results.Json(new { error = "コールサインが見つかりません" }, statusCode: 404);
            callsign.QslCharMappings = body.QslCharMappings;
            return Results.Json(CallsignJson(callsign));
        });

        api.MapPost("/import", async (HttpContext http, StubState s) =>
        {
            var form = await http.Request.ReadFormAsync();
            var callsign = s.CallsignOf(UserOf(http), form["callsignId"].ToString());
            var file = form.Files["file"];
            if (callsign is null || file is null)
                return Results.Json(new { error = "コールサインまたはファイルがありません" }, statusCode: 400);
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            return Results.Json(new { jobId = s.StartImport(callsign, buffer.ToArray()) });
        });

        api.MapPost("/export", (ExportRequest body, HttpContext http, StubState s) =>
        {
            var callsign = s.CallsignOf(UserOf(http), body.CallsignId);
            if (callsign is null) return Results.Json(new { error = "コールサインが見つかりません" }, statusCode: 400);
            return Results.Json(new { jobId = s.StartExport(callsign, body.ExportType != "full") });
        });

        api.MapGet("/import/status/{id}", (string id, StubState s) => JobJson(s.Job(id)));
        api.MapGet("/export/status/{id}", (string id, StubState s) => JobJson(s.Job(id)));
        api.MapGet("/export/download/{id}", (string id, StubState s) =>
            s.Job(id) is { File: { } file, FileName: { } name } ? Results.File(file, "text/csv", name) : Results.NotFound());

        return app;
    }

    private static StubUser UserOf(HttpContext http) => (StubUser)http.Items[nameof(StubUser)]!;

    private static object CallsignJson(StubCallsign c) => new
    {
        id = c.Id,
        callsign_raw = c.CallsignRaw,
        callsign_base = c.CallsignBase,
        qsl_char_mappings = c.QslCharMappings,
    };

    private static IResult JobJson(StubJob? job) => job is null
        ? Results.NotFound()
        : Results.Json(new { id = job.Id, status = job.Status, result = job.Result, errorMessage = job.ErrorMessage });
}

public sealed record LoginRequest(string? Email, string? Password);

public sealed record QslUpdateRequest(string? Id, JsonElement? QslCharMappings);

public sealed record ExportRequest(string? CallsignId, string? ExportType);

/// <summary>The "Stub" settings section.</summary>
public sealed class StubSettings
{
    public List<StubUser> Users { get; set; } = [];
    public List<StubCallsign> Callsigns { get; set; } = [];
}

public sealed class StubUser
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class StubCallsign
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string CallsignRaw { get; set; } = "";
    public string CallsignBase { get; set; } = "";
    /// <summary>HAMLOG CSV (Shift_JIS) of QSOs that only the web side has, relative to the content root.</summary>
    public string? SeedCsv { get; set; }
    public JsonElement? QslCharMappings { get; set; }
    internal List<StubQso> Qsos { get; } = [];
}

/// <summary>A QSO on the web side; Record.RecordNo is its HDB record number (0: HAMLOG doesn't have it).</summary>
internal sealed class StubQso
{
    public required HamlogRecord Record { get; set; }
    public bool SentToHamlog { get; set; }
}

public sealed class StubJob
{
    public string Id { get; } = StubState.NewToken();
    public string Status { get; set; } = "pending";
    public object? Result { get; set; }
    public string? ErrorMessage { get; set; }
    public byte[]? File { get; set; }
    public string? FileName { get; set; }
}
