/*
 * Hosts the garvetia stub in-process and wires clients and sync services as the program does.
 * StartAsync writes the seed CSV, builds the stub with configuration overrides and reads back its
 * real address. NewClient and SignedInClientAsync return HTTP clients tied to a cookie jar, and
 * ImportService builds the import pipeline in a temp folder. Disposing the server stops the stub.
 */
using System.Net;
using CyteLix.Core.Models;
using CyteLix.Infrastructure.Diagnostics;
using CyteLix.Infrastructure.Garvetia;
using CyteLix.Infrastructure.Hamlog;
using Garvetia.Stub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace CyteLix.Tests;

/// <summary>The garvetia stand-in on a free loopback port, and clients wired as the program wires them.</summary>
public sealed class StubServer : IAsyncDisposable
{
    public const string Email = "op@example.com";
    public const string Password = "hamlog-pass";
    public const string CallsignId = "callsign-01";

    private readonly WebApplication _app;

    private StubServer(WebApplication app, Uri baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    public Uri BaseUrl { get; }

    /// <summary>
    /// This is resolved from the stub's own services, so tests see the same users, codes and QSOs
    /// the endpoints use.
    /// </summary>
    public StubState State => _app.Services.GetRequiredService<StubState>();

    /// <param name="seed">Web-only QSOs of callsign-01 (none when null).</param>
    public static async Task<StubServer> StartAsync(IEnumerable<HamlogRecord>? seed = null)
    {
        var seedPath = Path.Combine(HdbBuilder.TempDir(), "seed.csv");
        // The CSV is written even with no seed, so the stub always has a file to load. StubState
        // parses it into QSOs marked as not yet sent to HAMLOG.
        File.WriteAllBytes(seedPath, new HamlogCsvWriter().ToShiftJisBytes(seed ?? []));
        // Port 0 lets the OS pick a free port. The second override points the first configured
        // callsign at the seed file.
        var app = GarvetiaStub.Build(["--urls", "http://127.0.0.1:0", "--Stub:Callsigns:0:SeedCsv=" + seedPath]);
        await app.StartAsync();
        // The real port is known only after start, so the bound address is read back from the
        // server.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StubServer(app, new Uri(address + "/"));
    }

    public GarvetiaApiClient NewClient(CookieJar? jar = null)
    {
        jar ??= new CookieJar(new MemorySecureStore());
        // The handler uses the jar's container, so the session cookie from sign-in lands in the
        // jar.
        var http = new HttpClient(new HttpClientHandler { CookieContainer = jar.Container }) { BaseAddress = BaseUrl };
        return new GarvetiaApiClient(http, jar);
    }

    public async Task<GarvetiaApiClient> SignedInClientAsync()
    {
        var client = NewClient();
        await client.PreLoginAsync(Email, Password);
        // PreLogin issues the code, and the stub's state hands it over instead of a mail.
        await client.SignInAsync(Email, Password, State.PendingCode(Email)!);
        return client;
    }

    /// <summary>The sync services over the real reader, store, CSV and diagnostics, in one temp folder.</summary>
    public static (HamlogImportService Import, HamlogSnapshotStore Store, string Dir) ImportService(GarvetiaApiClient client)
    {
        var dir = HdbBuilder.TempDir();
        // The baseline and diagnostics folders share one temp folder. That folder is returned so
        // tests can write the HDB beside them.
        var store = new HamlogSnapshotStore(baselineDir: Path.Combine(dir, "baseline"));
        var diag = new DiagnosticBackupService(rootOverride: Path.Combine(dir, "diagnostics"));
        return (new HamlogImportService(new HamlogHdbReader(), store, new HamlogCsvWriter(), client, diag), store, dir);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
