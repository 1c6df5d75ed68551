using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace AiOsController.Core.Privacy;

public enum MaskingMode { Off, CloudOnly, Always }

/// <summary>One hidden value; Kind is the token prefix, e.g. "LAN_IP".</summary>
public sealed record MaskEntry(string Token, string Value, string Kind);

/// <summary>Replaces sensitive values by stable placeholders like [LAN_IP_1] and puts them back.</summary>
public sealed class Redactor
{
    private const string Tok = @"\[(?:LAN_IP|PUBLIC_IP|IPV6|MAC|USER|HOST|PASSWORD|KEY|SERIAL)_\d+\]";
    private const string Sep = @"[""']?[ \t]*[=:][ \t]*[""']?";
    private const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant;

    private const string Pattern = Tok +
        @"|(?<k>-----BEGIN[A-Z ]*PRIVATE KEY-----[\s\S]*?(?:-----END[A-Z ]*PRIVATE KEY-----|\z))" +
        @"|(?<p>(?<![a-z])(?:passw(?:or)?d|pwd|pass)" + Sep + ")(?!" + Tok + @")(?<pw>[^\s""']+)" +
        @"|(?<p>(?<![a-z])(?:api[_-]?key|token|secret|access_key)" + Sep + ")(?!" + Tok + @")(?<k>[^\s""']+)" +
        @"|(?<p>\bBearer[ \t]+)(?<k>[\w\-.~+/]+=*)" +
        @"|(?<k>(?-i:\bAKIA[A-Z0-9]{16}\b))" +
        @"|(?<p>\bserial(?:[ \t]*(?:number|no\.?))?(?:[ \t]*[=:][ \t]*|\s+))(?<ser>(?=[\w-]*\d)[a-z0-9][\w-]{3,})" +
        @"|(?<mac>(?<![\w:-])[0-9a-f]{2}(?<s>[:-])(?:[0-9a-f]{2}\k<s>){4}[0-9a-f]{2}(?![\w:-]))" +
        @"|(?<v6>(?<![\w:.])(?:[0-9a-f]{0,4}:){2,7}[0-9a-f]{0,4}(?![\w:]|\.\d))" +
        @"|(?<v4>(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?!\w|\.\d))";

    private static readonly Regex TokenRx = new(Tok, RegexOptions.Compiled);
    private static readonly (string Label, string[] Kinds)[] Labels =
    [
        ("IP address", ["LAN_IP", "PUBLIC_IP", "IPV6"]), ("MAC address", ["MAC"]), ("user name", ["USER"]),
        ("computer name", ["HOST"]), ("password", ["PASSWORD"]), ("key", ["KEY"]), ("serial number", ["SERIAL"]),
    ];

    private readonly Regex _rx;
    private readonly string? _user, _host;
    private readonly List<MaskEntry> _entries = new();
    private readonly Dictionary<string, MaskEntry> _byValue = new();
    private readonly Dictionary<string, string> _byToken = new();
    private readonly Dictionary<string, int> _counts = new();

    public Redactor() : this(Environment.UserName, Environment.MachineName) { }

    internal Redactor(string? userName, string? machineName)
    {
        static string? Usable(string? n) => n is { Length: >= 3 } && !n.Equals("root", StringComparison.OrdinalIgnoreCase) ? n : null;
        _user = Usable(userName);
        _host = Usable(machineName);
        var names = new[] { _host, _user }.OfType<string>().OrderByDescending(n => n.Length).Select(Regex.Escape).ToList();
        _rx = new Regex(names.Count == 0 ? Pattern : Pattern + @"|(?<name>(?<!\w)(?:" + string.Join("|", names) + @")(?!\w))", Opts);
    }

    public IReadOnlyList<MaskEntry> Entries { get { lock (_entries) return _entries.ToArray(); } }

    public static string Describe(IEnumerable<MaskEntry> entries)
    {
        var list = entries.ToList();
        return string.Join(", ", Labels
            .Select(l => (l.Label, N: list.Count(e => l.Kinds.Contains(e.Kind))))
            .Where(x => x.N > 0)
            .Select(x => $"{x.N} {x.Label}{(x.N == 1 ? "" : x.Label.EndsWith('s') ? "es" : "s")}"));
    }

    internal string Mask(string text)
    {
        lock (_entries) return _rx.Replace(text, Replace);
    }

    /// <summary>Masks as <see cref="Mask"/> would, without adding new values to the table.</summary>
    internal string Preview(string text)
    {
        lock (_entries)
        {
            int known = _entries.Count;
            try { return _rx.Replace(text, Replace); }
            finally
            {
                foreach (var e in _entries.Skip(known))
                {
                    _byValue.Remove(e.Value);
                    _byToken.Remove(e.Token);
                    _counts[e.Kind]--;
                }
                _entries.RemoveRange(known, _entries.Count - known);
            }
        }
    }

    internal string Unmask(string text)
    {
        lock (_entries) return TokenRx.Replace(text, m => _byToken.TryGetValue(m.Value, out var v) ? v : m.Value);
    }

    private string Replace(Match m)
    {
        var g = m.Groups;
        var (kind, value) =
            g["pw"].Success ? ("PASSWORD", g["pw"].Value) :
            g["k"].Success ? ("KEY", g["k"].Value) :
            g["ser"].Success ? ("SERIAL", g["ser"].Value) :
            g["mac"].Success ? ("MAC", m.Value) :
            g["v6"].Success ? (IsGlobalV6(m.Value) ? "IPV6" : null, m.Value) :
            g["v4"].Success ? (V4Kind(m.Value), m.Value) :
            g["name"].Success ? (m.Value.Equals(_host, StringComparison.OrdinalIgnoreCase) ? ("HOST", _host!) : ("USER", _user!)) :
            ((string?)null, m.Value);
        return kind == null ? m.Value : g["p"].Value + TokenFor(value, kind);
    }

    private string TokenFor(string value, string kind)
    {
        if (_byValue.TryGetValue(value, out var e)) return e.Token;
        var n = _counts[kind] = _counts.GetValueOrDefault(kind) + 1;
        e = new MaskEntry($"[{kind}_{n}]", value, kind);
        _entries.Add(e);
        _byValue[value] = e;
        _byToken[e.Token] = value;
        return e.Token;
    }

    private static bool IsGlobalV6(string s)
    {
        if (!IPAddress.TryParse(s, out var a) || a.AddressFamily != AddressFamily.InterNetworkV6) return false;
        var b = a.GetAddressBytes()[0];
        return (b & 0xE0) == 0x20 || (b & 0xFE) == 0xFC;
    }

    private static string? V4Kind(string s)
    {
        var b = s.Split('.').Select(int.Parse).ToArray();
        if (b.Any(x => x > 255) || b[0] is 0 or 127 or 255) return null;
        return b[0] == 10 || b[0] == 172 && b[1] is >= 16 and < 32 || b[0] == 192 && b[1] == 168 || b[0] == 169 && b[1] == 254
            ? "LAN_IP" : "PUBLIC_IP";
    }
}
