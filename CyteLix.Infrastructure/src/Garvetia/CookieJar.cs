using System.Net;
using System.Text.Json;
using CyteLix.Core.Abstractions;

namespace CyteLix.Infrastructure.Garvetia;

/// <summary>
/// garvetia のセッション cookie。HttpClient のハンドラが使う <see cref="CookieContainer"/> を持ち、
/// <see cref="ISecureStore"/> に 1 つのキーで保存・復元する。
/// </summary>
public sealed class CookieJar
{
    private const string StoreKey = "garvetia-cookies";

    private readonly ISecureStore _store;

    public CookieJar(ISecureStore store)
    {
        _store = store;
        var saved = _store.Load(StoreKey);
        if (string.IsNullOrEmpty(saved)) return;
        // The stored value is a JSON list of cookies restored one by one; a JSON null loads no
        // cookies.
        foreach (var c in JsonSerializer.Deserialize<List<SavedCookie>>(saved) ?? [])
        {
            // The Cookie constructor takes path before domain, the reverse of SavedCookie's field
            // order.
            Container.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain)
            {
                Expires = c.Expires,
                Secure = c.Secure,
                HttpOnly = c.HttpOnly,
            });
        }
    }

    /// <summary>HttpClientHandler.CookieContainer に渡すコンテナ。</summary>
    public CookieContainer Container { get; } = new();

    /// <summary>いま持っている cookie をすべて保存する。</summary>
    public void Persist()
    {
        var cookies = Container.GetAllCookies()
            .Select(c => new SavedCookie(c.Name, c.Value, c.Domain, c.Path, c.Expires, c.Secure, c.HttpOnly))
            .ToList();
        _store.Save(StoreKey, JsonSerializer.Serialize(cookies));
    }

    /// <summary>メモリ上の cookie を失効させ、保存分も消す。</summary>
    public void Clear()
    {
        // Cookies are marked expired rather than removed, because CookieContainer has no remove
        // method; expired cookies are no longer sent.
        foreach (Cookie c in Container.GetAllCookies())
        {
            c.Expired = true;
        }
        _store.Delete(StoreKey);
    }

    private sealed record SavedCookie(
        string Name, string Value, string Domain, string Path, DateTime Expires, bool Secure, bool HttpOnly);
}
