/*
 * Drives GarvetiaApiClient against an in-process stub server: sign-in with a mailed code, the
 * trusted-client bypass, sign-out, listing callsigns, updating QSL mappings, and HDB import
 * through HamlogImportService. The code a mail would carry is read straight from the stub's
 * StubState. Each test starts and disposes its own stub, so no codes or sessions carry over
 * between tests.
 */
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;
using CyteLix.Core.Sync;
using Xunit;

namespace CyteLix.Tests;

public class GarvetiaTests
{
    private const string Email = StubServer.Email;
    private const string Password = StubServer.Password;

    [Fact]
    public async Task Login_with_the_mailed_code_then_trusted_with_the_bypass_code_then_sign_out()
    {
        await using var stub = await StubServer.StartAsync();
        var client = stub.NewClient();

        // The first pre-login from an untrusted client issues a fresh code, which PendingCode then
        // returns.
        var first = await client.PreLoginAsync(Email, Password);
        Assert.Equal(PreLoginStatus.NeedsVerification, first.Status);
        await client.SignInAsync(Email, Password, stub.State.PendingCode(Email)!);
        // The stub ties the trust token to the signed-in user, so trusting has to follow sign-in.
        // The next pre-login then answers Trusted with a bypass code.
        await client.TrustThisClientAsync();
        var trusted = await client.PreLoginAsync(Email, Password);
        Assert.Equal(PreLoginStatus.Trusted, trusted.Status);
        await client.SignInAsync(Email, Password, trusted.BypassCode!);
        Assert.True(await client.HasValidSessionAsync());

        client.SignOut();
        Assert.False(await client.HasValidSessionAsync());
    }

    [Fact]
    public async Task A_wrong_password_or_code_raises_GarvetiaAuthException()
    {
        await using var stub = await StubServer.StartAsync();
        var client = stub.NewClient();

        var wrongPassword = await Assert.ThrowsAsync<GarvetiaAuthException>(() => client.PreLoginAsync(Email, "nope"));
        Assert.Contains("パスワード", wrongPassword.Message);
        await client.PreLoginAsync(Email, Password);
        // Codes are six random digits, so the wrong code is picked to differ from whichever code
        // was issued.
        var wrongCode = stub.State.PendingCode(Email) == "000000" ? "111111" : "000000";
        await Assert.ThrowsAsync<GarvetiaAuthException>(() => client.SignInAsync(Email, Password, wrongCode));
        Assert.False(await client.HasValidSessionAsync());
    }

    [Fact]
    public async Task Callsigns_are_listed_and_qsl_mappings_come_back_from_the_update()
    {
        await using var stub = await StubServer.StartAsync();
        var client = await stub.SignedInClientAsync();

        var callsigns = await client.GetCallsignsAsync();
        var letters = new Dictionary<string, string> { ["direct"] = "P", ["hqsl"] = "Q", ["eqsl"] = "S", ["lotw"] = "T" };
        // The letters are sent as full mappings built by BuildFromChars, and they are compared
        // back slot by slot.
        var saved = await client.UpdateCallsignQslMappingsAsync(StubServer.CallsignId, QslCharMapping.BuildFromChars(letters));

        Assert.Equal(["JA1ZZZ", "JA1ZZZ/1"], callsigns.Select(c => c.Call));
        // A callsign whose mappings were never saved comes back with null.
        Assert.Null(callsigns[0].QslCharMappings);
        Assert.Equal(letters, QslCharMapping.ExtractCharsBySlot(saved));
        Assert.Equal(letters, QslCharMapping.ExtractCharsBySlot((await client.GetCallsignsAsync())[0].QslCharMappings));
    }

    [Fact]
    public async Task Import_sends_every_live_record_then_nothing_then_only_the_changed_record()
    {
        await using var stub = await StubServer.StartAsync();
        var (import, _, dir) = StubServer.ImportService(await stub.SignedInClientAsync());
        // The deleted JA1CCC row is never sent, so two rows are live.
        HdbRow[] rows = [new("JA1AAA", Name: "山田"), new("JA1BBB", Utc: true), new("JA1CCC", Deleted: true)];
        var hdb = HdbBuilder.Write(dir, rows);

        var first = await import.SyncAsync(hdb, StubServer.CallsignId);
        var second = await import.SyncAsync(hdb, StubServer.CallsignId);
        // Only the remarks of JA1BBB change, so its callsign, date and time still match its key on
        // the stub. The stub counts it as updated, not inserted.
        rows[1] = rows[1] with { Rmk1 = "edited" };
        HdbBuilder.Write(dir, rows);
        var third = await import.SyncAsync(hdb, StubServer.CallsignId);

        // With no baseline yet, the first sync is a full resync. Inserted 2 with total minus 2
        // equal to 0 shows the stub received exactly the two live rows.
        Assert.Equal((HamlogSyncKind.Imported, 2, true), (first.Kind, first.UpsertCount, first.FullResync));
        Assert.Equal((2, 0), (first.Import!.Inserted, first.Import.TotalRecords - 2));
        Assert.Equal(HamlogSyncKind.NoChange, second.Kind);
        Assert.Equal((HamlogSyncKind.Imported, 1, false), (third.Kind, third.UpsertCount, third.FullResync));
        Assert.Equal((0, 1, 0), (third.Import!.Inserted, third.Import.Updated, third.Import.Unchanged));
    }

    [Fact]
    public async Task Import_without_a_session_raises_GarvetiaAuthException()
    {
        await using var stub = await StubServer.StartAsync();
        var (import, _, dir) = StubServer.ImportService(stub.NewClient());

        // A client that never signed in must fail with the auth exception.
        await Assert.ThrowsAsync<GarvetiaAuthException>(() =>
            import.SyncAsync(HdbBuilder.Write(dir, [new HdbRow("JA1AAA")]), StubServer.CallsignId));
    }
}
