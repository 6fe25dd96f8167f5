/*
 * Covers state kept on the local machine: ProfileLock excluding a second holder per profile and
 * per HDB path, DiagnosticBackupService pruning by age and then by total size, CookieJar
 * persistence through an ISecureStore, and JsonAppSettingsStore's profile round trip. Each test
 * uses its own temp path or channel name.
 */
using System.Net;
using CyteLix.Infrastructure;
using CyteLix.Infrastructure.Concurrency;
using CyteLix.Infrastructure.Diagnostics;
using CyteLix.Infrastructure.Garvetia;
using CyteLix.Infrastructure.Settings;
using CyteLix.Core.Models;
using Xunit;

namespace CyteLix.Tests;

public class LocalStateTests
{
    [Fact]
    public void ProfileLock_refuses_the_same_profile_or_hdb_held_elsewhere()
    {
        // A random channel name keeps these locks apart from any running program or parallel test.
        var channel = new AppChannel("test-" + Guid.NewGuid().ToString("N")[..8]);
        var hdb = Path.Combine(HdbBuilder.TempDir(), "A.hdb");
        using var held = new ProfileLock(channel);
        Assert.True(held.TryAcquire("cs-1", hdb, out _));

        // Mutexes belong to a thread, so the rival process is played by a thread of its own.
        (bool, string, bool, string, bool) seen = default;
        var rivalThread = new Thread(() =>
        {
            using var rival = new ProfileLock(channel);
            var other = Path.Combine(Path.GetTempPath(), "other.hdb");
            var a = rival.TryAcquire("cs-1", other, out var r1);
            // The same HDB, written with a "." segment and a different case, must still count as
            // the same file and be refused.
            var b = rival.TryAcquire("cs-2", Path.Combine(Path.GetDirectoryName(hdb)!, ".", "a.HDB"), out var r2);
            // The only claim the rival may take is a different profile with a different HDB.
            seen = (a, r1, b, r2, rival.TryAcquire("cs-2", other, out _));
        });
        rivalThread.Start();
        // Join ensures the rival has finished before its results are read.
        rivalThread.Join();
        var (sameProfile, profileReason, sameHdb, hdbReason, other) = seen;

        Assert.False(sameProfile);
        Assert.Contains("プロファイル", profileReason);
        Assert.False(sameHdb);
        Assert.Contains("HDB", hdbReason);
        Assert.True(other);
    }

    [Fact]
    public void Diagnostics_prune_cycles_past_their_age_then_the_oldest_past_the_total_size()
    {
        var root = HdbBuilder.TempDir();
        // With a 30-day limit, "expired" is removed by age. That leaves 100 + 100 + 10 = 210
        // bytes, over the 150-byte cap, so "oldest" is removed too, leaving 110 bytes.
        var diag = new DiagnosticBackupService(rootOverride: root, maxAge: TimeSpan.FromDays(30), maxTotalBytes: 150);
        string Cycle(string name, int bytes, DateTime lastWrite)
        {
            diag.SaveSentCsv(name, new byte[bytes]);
            // Setting each folder's time after writing makes the ages independent of when the test
            // runs.
            Directory.SetLastWriteTimeUtc(Path.Combine(root, name), lastWrite);
            return name;
        }
        var now = DateTime.UtcNow;
        Cycle("expired", 10, now.AddDays(-31));
        Cycle("oldest", 100, now.AddHours(-3));
        Cycle("older", 100, now.AddHours(-2));

        var current = diag.BeginCycle("JA1ABC/1");
        diag.SaveSentCsv(current, new byte[10]);
        diag.EndCycle(current);

        // The slash in the callsign becomes an underscore in the cycle folder name.
        Assert.EndsWith("_JA1ABC_1", current);
        Assert.Equal([current, "older"], Directory.GetDirectories(root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void CookieJar_persists_cookies_for_a_new_jar_and_clear_removes_them()
    {
        var store = new MemorySecureStore();
        var uri = new Uri("http://127.0.0.1:5080/");
        var jar = new CookieJar(store);
        jar.Container.SetCookies(uri, "session=abc; Path=/; HttpOnly");
        jar.Persist();

        // A new jar over the same store sees the cookie, which shows Persist wrote it to the
        // store.
        Assert.Equal("session=abc", new CookieJar(store).Container.GetCookieHeader(uri));

        // Clear empties both the live container and the store, so a later jar starts with no
        // cookies.
        jar.Clear();
        Assert.Equal("", jar.Container.GetCookieHeader(uri));
        Assert.Empty(store.Values);
        Assert.Equal("", new CookieJar(store).Container.GetCookieHeader(uri));
    }

    [Fact]
    public void Settings_store_loads_saved_profiles_back_and_starts_empty()
    {
        var store = new JsonAppSettingsStore(path: Path.Combine(HdbBuilder.TempDir(), "settings.json"));
        // A settings file that doesn't exist yet loads as an empty profile list.
        Assert.Empty(store.Load().Profiles);

        var settings = store.Load();
        settings.Profiles.Add(new Profile { CallsignId = "callsign-01", CallsignText = "JA1ZZZ", HdbPath = @"C:\Hamlog\HAMLOG.hdb", Direction = SyncDirection.ImportOnly, AutoSync = false });
        store.Save(settings);

        var p = Assert.Single(store.Load().Profiles);
        Assert.Equal(("callsign-01", "JA1ZZZ", @"C:\Hamlog\HAMLOG.hdb", SyncDirection.ImportOnly, false),
            (p.CallsignId, p.CallsignText, p.HdbPath, p.Direction, p.AutoSync));
    }
}
