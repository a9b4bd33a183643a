/*
 * Saves a CookieContainer's cookies as a JSON list in one file and restores them later, optionally
 * passing the bytes through caller-supplied transforms. Save keeps cookies that have an unexpired
 * expiry, applies protect, and writes the file; Load reads it, applies unprotect, and re-adds the
 * entries that have not expired. Load can read what Save wrote only if unprotect reverses protect.
 */
using System.Net;
using System.Text.Json;

namespace ElvaVik.Core;

/// <summary>
/// Persists a CookieContainer to a single file.
///
/// The protect/unprotect hooks are Core's seam for OS credential storage
/// (DPAPI, macOS keychain, Secret Service) — Core stores opaque bytes and
/// never sees the keys.
/// </summary>
public sealed class CookieStore
{
    private readonly string path;
    private readonly Func<byte[], byte[]>? protect;
    private readonly Func<byte[], byte[]>? unprotect;

    public CookieStore(string path, Func<byte[], byte[]>? protect = null, Func<byte[], byte[]>? unprotect = null)
    {
        this.path = path;
        this.protect = protect;
        this.unprotect = unprotect;
    }

    public void Load(CookieContainer container)
    {
        // If the file is missing or unreadable, the bytes cannot be unprotected, the JSON is bad,
        // or a cookie is rejected, loading stops silently, and cookies added before the failure
        // stay in the container.
        try
        {
            var raw = File.ReadAllBytes(path);
            if (unprotect is not null) raw = unprotect(raw);
            var json = System.Text.Encoding.UTF8.GetString(raw);
            var entries = JsonSerializer.Deserialize<List<Entry>>(json) ?? [];
            foreach (var e in entries.Where(e => e.Expires > DateTime.UtcNow))
            {
                container.Add(new Cookie(e.Name, e.Value, e.Path, e.Domain)
                {
                    Expires = e.Expires,
                    Secure = e.Secure,
                    HttpOnly = e.HttpOnly
                });
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or CookieException or System.Security.Cryptography.CryptographicException)
        {
            // No saved cookies (or unreadable) — start fresh.
        }
    }

    public void Save(CookieContainer container)
    {
        // Session cookies have Expires equal to DateTime.MinValue, so they are left out and are
        // not restored after a restart.
        var entries = container.GetAllCookies()
            .Where(c => !c.Expired && c.Expires != DateTime.MinValue)
            .Select(c => new Entry(c.Name, c.Value, c.Domain, c.Path,
                c.Expires.ToUniversalTime(), c.Secure, c.HttpOnly))
            .ToList();

        var raw = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entries));
        if (protect is not null) raw = protect(raw);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Writing to a ".tmp" sibling and then moving it over the target means an interrupted
        // write leaves the previous file intact.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, raw);
        File.Move(tmp, path, overwrite: true);
    }

    public void Delete()
    {
        try { File.Delete(path); } catch (IOException) { }
    }

    private sealed record Entry(string Name, string Value, string Domain, string Path,
        DateTime Expires, bool Secure, bool HttpOnly);
}
