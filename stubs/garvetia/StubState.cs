// Stand-in for the garvetia web service: its in-memory users, sessions, codes, QSOs and jobs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CyteLix.Core.Models;
using CyteLix.Infrastructure.Hamlog;

namespace Garvetia.Stub;

/// <summary>Everything the stub knows. One lock guards the QSO lists; the rest are concurrent maps.</summary>
public sealed class StubState
{
    private readonly StubSettings _settings;
    private readonly object _qsoLock = new();
    private readonly ConcurrentDictionary<string, string> _codes = new();     // user id → current code
    private readonly ConcurrentDictionary<string, StubUser> _sessions = new();
    private readonly ConcurrentDictionary<string, StubUser> _trusted = new();
    private readonly ConcurrentDictionary<string, StubJob> _jobs = new();
    private readonly HamlogCsvParser _parser = new();
    private readonly HamlogCsvWriter _writer = new();

    public StubState(StubSettings settings, string contentRoot)
    {
        _settings = settings;
        foreach (var callsign in settings.Callsigns.Where(c => !string.IsNullOrEmpty(c.SeedCsv)))
        {
            var seed = _parser.Parse(File.ReadAllBytes(Path.Combine(contentRoot, callsign.SeedCsv!)));
            callsign.Qsos.AddRange(seed.Select(r => new StubQso { Record = r, SentToHamlog = false }));
        }
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public StubUser? FindUser(string? email, string? password) => _settings.Users.FirstOrDefault(u =>
        string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) && u.Password == password);

    /// <summary>A fresh 6-digit code for the user: the "mailed" code, or the bypass code of a trusted browser.</summary>
    public string IssueCode(StubUser user) =>
        _codes[user.Id] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    /// <summary>The code last issued to the user with this e-mail (what the mail would carry).</summary>
    public string? PendingCode(string email) =>
        _settings.Users.FirstOrDefault(u => u.Email == email) is { } u ? _codes.GetValueOrDefault(u.Id) : null;

    public StubUser? SignIn(string email, string password, string code)
    {
        var user = FindUser(email, password);
        if (user is null || code.Length == 0 || !_codes.TryGetValue(user.Id, out var issued) || issued != code)
            return null;
        _codes.TryRemove(user.Id, out _);
        return user;
    }

    public string NewSession(StubUser user)
    {
        var id = NewToken();
        _sessions[id] = user;
        return id;
    }

    public StubUser? UserOfSession(string? sessionId) =>
        sessionId is null ? null : _sessions.GetValueOrDefault(sessionId);

    public string Trust(StubUser user)
    {
        var token = NewToken();
        _trusted[token] = user;
        return token;
    }

    public bool IsTrusted(string? token, StubUser user) =>
        token is not null && _trusted.TryGetValue(token, out var owner) && owner.Id == user.Id;

    public IEnumerable<StubCallsign> CallsignsOf(StubUser user) => _settings.Callsigns.Where(c => c.UserId == user.Id);

    public StubCallsign? CallsignOf(StubUser user, string? id) => CallsignsOf(user).FirstOrDefault(c => c.Id == id);

    public StubJob? Job(string id) => _jobs.GetValueOrDefault(id);

    /// <summary>
    /// Matches each row to the callsign's QSOs by (callsign, date, time): new → inserted, same → unchanged,
    /// changed → updated; a QSO whose web edit HAMLOG hasn't received yet keeps it (skipped). Each QSO
    /// takes the row's HDB record number.
    /// </summary>
    public string StartImport(StubCallsign callsign, byte[] csv) => Run(job =>
    {
        var rows = _parser.Parse(csv);
        int inserted = 0, updated = 0, unchanged = 0, skipped = 0, rejected = 0;
        lock (_qsoLock)
        {
            foreach (var row in rows)
            {
                if (row.Callsign.Length == 0 || row.Date.Length == 0) { rejected++; continue; }
                var qso = callsign.Qsos.FirstOrDefault(q => Key(q.Record) == Key(row));
                if (qso is null)
                {
                    callsign.Qsos.Add(new StubQso { Record = row, SentToHamlog = true });
                    inserted++;
                }
                else if (Content(qso.Record) == Content(row))
                {
                    qso.Record = row;
                    qso.SentToHamlog = true;
                    unchanged++;
                }
                else if (!qso.SentToHamlog)
                {
                    skipped++;
                }
                else
                {
                    qso.Record = row;
                    updated++;
                }
            }
        }
        job.Result = new { inserted, updated, unchanged, skipped, rejected, totalRecords = rows.Count };
    });

    /// <summary>diff: the QSOs HAMLOG hasn't received; full: all. Exported QSOs count as sent.</summary>
    public string StartExport(StubCallsign callsign, bool diffOnly) => Run(job =>
    {
        List<StubQso> qsos;
        lock (_qsoLock)
        {
            qsos = callsign.Qsos.Where(q => !diffOnly || !q.SentToHamlog).ToList();
            job.File = _writer.ToShiftJisBytes(qsos.Select(q => q.Record));
            qsos.ForEach(q => q.SentToHamlog = true);
        }
        job.FileName = $"hamlog_{callsign.Id}_{job.Id}.csv";
        job.Result = new
        {
            exported = qsos.Count,
            fileName = job.FileName,
            message = qsos.Count == 0 ? "HAMLOG へ書き戻す変更はありません" : $"{qsos.Count} 件を出力しました",
        };
    });

    private string Run(Action<StubJob> work)
    {
        var job = new StubJob();
        _jobs[job.Id] = job;
        _ = Task.Run(async () =>
        {
            await Task.Delay(100);
            job.Status = "processing";
            try
            {
                work(job);
                job.Status = "completed";
            }
            catch (Exception ex)
            {
                job.ErrorMessage = ex.Message;
                job.Status = "failed";
            }
        });
        return job.Id;
    }

    private static string Key(HamlogRecord r) => $"{r.Callsign.ToUpperInvariant()}|{r.Date}|{r.Time}";

    private static string Content(HamlogRecord r) => string.Join('\u001F', r.Callsign, r.Date, r.Time, r.IsUtc,
        r.His, r.My, r.Freq, r.Mode, r.Code, r.Gl, r.Qsl, r.Name, r.Qth, r.Remarks1, r.Remarks2, r.Dc12);
}
