/*
 * Checks three core pieces on their own. The JSON readers give null, false or empty instead of
 * throwing on missing or wrongly typed values. The cookie file keeps only persistent, unexpired
 * cookies and passes its bytes through protect and unprotect hooks. Text lookups fill named
 * placeholders and fall back to the key itself. The last test scans the solution's sources so that
 * every text key used in code has a text.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElvaVik.Core;

namespace ElvaVik.Tests;

public class JsonTests
{
    [Fact]
    public void ReadersTolerateMissingAndOddValues()
    {
        // One document covers each reader's edge cases: numbers and booleans where text is asked
        // for, numeric strings, fractions, values beyond Int32 (1765700000000 and 3e9), and an
        // array that mixes objects with a number and a null.
        var node = JsonNode.Parse("""{"n":42,"b":true,"s":"17","f":3.9,"h":"3.5","ms":1765700000000,"e":3e9,"o":{},"a":[1,{"x":1},null,{}]}""");
        Assert.Equal("42", node.Str("n"));
        Assert.Equal("true", node.Str("b"));
        Assert.Null(node.Str("missing"));
        Assert.Equal(17, node.Int("s"));
        // Int truncates a JSON fraction, so 3.9 reads as 3. A fractional string such as "3.5" and
        // anything past the 32-bit range give null instead.
        Assert.Equal(3, node.Int("f"));
        Assert.Null(node.Int("h"));
        Assert.Null(node.Int("ms"));
        Assert.Null(node.Int("e"));
        Assert.Null(node.BoolOrNull("s"));
        Assert.False(node.Bool("missing"));
        Assert.True(node.Bool("b"));
        Assert.NotNull(node.Obj("o"));
        Assert.Null(node.Obj("a"));
        Assert.Empty(node.Arr("o"));
        // Objects keeps only the object items, so [1,{x},null,{}] yields two.
        Assert.Equal(2, node.Arr("a").Objects().Count());
        // Obj is called as an extension on a null node and returns null rather than throwing.
        Assert.Null(((JsonNode?)null).Obj("o"));
    }
}

public class CookieStoreTests
{
    private static readonly Uri Site = new Uri("http://127.0.0.1/");

    /// <summary>
    /// Inverting every byte undoes itself, so the same function serves as both protect and
    /// unprotect while still keeping values out of the file's plain text.
    /// </summary>
    private static byte[] Flip(byte[] raw) => raw.Select(b => (byte)~b).ToArray();

    [Fact]
    public void KeepsOnlyLiveCookiesWithAnExpiryThroughTheHooks()
    {
        // A fresh folder under the temp directory that does not exist yet, so Save has to create
        // it before writing.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "cookies.bin");
        var container = new CookieContainer();
        container.Add(Site, new Cookie("session", "abc") { Expires = DateTime.Now.AddDays(1), HttpOnly = true });
        container.Add(Site, new Cookie("transient", "x"));
        container.Add(Site, new Cookie("old", "y") { Expires = DateTime.Now.AddDays(-1) });
        // Only the session cookie has a future expiry. The transient one has none and the old one
        // has lapsed, so both are left out of the file.
        new CookieStore(path, Flip, Flip).Save(container);

        Assert.DoesNotContain("abc", File.ReadAllText(path));
        var loaded = new CookieContainer();
        new CookieStore(path, Flip, Flip).Load(loaded);
        var cookie = Assert.Single(loaded.GetAllCookies());
        Assert.Equal(("session", "abc", true), (cookie.Name, cookie.Value, cookie.HttpOnly));

        // Read without the matching unprotect, the file is garbage and nothing is loaded.
        var plain = new CookieContainer();
        new CookieStore(path).Load(plain);
        Assert.Empty(plain.GetAllCookies());
        var refused = new CookieContainer();
        // An unprotect hook that throws leaves the container empty, and the exception does not
        // reach the test.
        new CookieStore(path, null, _ => throw new CryptographicException()).Load(refused);
        Assert.Empty(refused.GetAllCookies());

        new CookieStore(path).Delete();
        Assert.False(File.Exists(path));
    }
}

public class StringsTests
{
    [Fact]
    public void FillsPlaceholdersAndReturnsUnknownKeys()
    {
        // The count argument replaces the placeholder of the same name.
        Assert.Equal("Jeu lancé sur 3 écran(s)", Strings.T("toast.game_started", ("count", 3)));
        Assert.Equal("reasons.no_such_reason", Strings.T("reasons.no_such_reason"));
        // An empty value still fills its placeholder, while a placeholder with no matching
        // argument stays as written.
        Assert.Equal("{screen} : ", Strings.T("toast.game_skipped", ("reason", "")));
    }

    /// <summary>A key without a text would show the staff its raw name.</summary>
    [Fact]
    public void EveryKeyTheCodeUsesHasAText()
    {
        // Walks up from the build output to the folder holding ElvaVik.slnx.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ElvaVik.slnx"))) root = Path.GetDirectoryName(root)!;
        var code = string.Concat(Directory.GetFiles(root, "*.cs", SearchOption.AllDirectories)
            .Where(f => !Regex.IsMatch(Path.GetRelativePath(root, f), "^tests|/obj/")).Select(File.ReadAllText));
        // Quoted literals with a known prefix and ending in a letter are the keys written whole in
        // code. The lists joined after them are keys the code builds from a prefix plus a value,
        // which the pattern cannot see.
        var keys = Regex.Matches(code, "\"((?:api|customer|gifts|install|uninstall|mode|reasons|screens|toast|ui)\\.[a-z_.]*[a-z])\"")
            .Select(m => m.Groups[1].Value)
            .Concat(new[] { "offline", "unpaired", "unpaid", "blocked", "display", "off" }.Select(m => "mode." + m))
            .Concat(new[] { "delivered", "refused", "expired", "cancelled", "unknown" }.Select(s => "gifts.code_status_" + s))
            .Concat(new[] { "offline", "unpaired", "unpaid", "blocked", "visit_waiting", "unknown" }.Select(r => "reasons." + r))
            .Concat(new[] { "none", "on", "all_off", "games", "loyalty", "some_off" }.Select(k => "slideshow." + k))
            .Concat(new[] { "none", "idle", "active" }.Select(k => "override." + k))
            .Concat(new[] { "qr", "not_scanned" }.Select(p => "ui.visit_" + p));
        // T returns a key without a text unchanged, so any key equal to its own lookup has no
        // entry.
        Assert.DoesNotContain(keys.Distinct(), k => Strings.T(k) == k);
    }
}
