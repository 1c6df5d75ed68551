using System.Text;
using System.Text.RegularExpressions;

namespace AiOsController.Core.Text;

[Flags] public enum MdStyle { None = 0, Bold = 1, Italic = 2, Strike = 4, Code = 8 }
public enum MdAlign { Left, Center, Right }
public sealed record MdInline(string Text, MdStyle Style, string? Link, bool LineBreak);
public abstract record MdBlock;
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;
public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;
/// <summary>Marker is the source marker ("-", "1.", "2)"); Indent is the nesting depth.</summary>
public sealed record MdListItem(bool? Checked, bool Ordered, string Marker, int Indent, IReadOnlyList<MdInline> Inlines);
public sealed record MdList(IReadOnlyList<MdListItem> Items) : MdBlock;
public sealed record MdCode(string Code, string Language) : MdBlock;
public sealed record MdQuote(IReadOnlyList<MdInline> Inlines) : MdBlock;
public sealed record MdRule : MdBlock;
/// <summary>Rows[0] is the header; rows may be ragged; never emitted without rows.</summary>
public sealed record MdTable(IReadOnlyList<IReadOnlyList<IReadOnlyList<MdInline>>> Rows, IReadOnlyList<MdAlign> Align) : MdBlock;

/// <summary>Line-oriented Markdown subset for chat answers. Every newline inside a paragraph,
/// quote or list item becomes a LineBreak inline.</summary>
public static class Markdown
{
    private static readonly Regex HeadingRx = new(@"^(#{1,6})(?:\s+(.*?))?(?:\s+#+)?\s*$");
    private static readonly Regex RuleRx = new(@"^([-*_])[ \t]*(?:\1[ \t]*){2,}$");
    private static readonly Regex AlignRx = new(@"^\s*\|?\s*:?-+:?\s*(?:\|\s*:?-+:?\s*)*\|?\s*$");
    private static readonly Regex ItemRx = new(@"^([ \t]*)([-*+]|\d{1,9}[.)])(?:[ \t]+(.*))?$");
    private static readonly Regex TaskRx = new(@"^\[([ xX])\](?:[ \t]+(.*))?$");
    private static readonly Regex LinkRx = new(@"\G\[([^\[\]\n]+)\]\(([^\s()]*(?:\([^\s()]*\)[^\s()]*)*)(?:\s+""[^""]*"")?\)");
    private static readonly Regex UrlRx = new(@"\Ghttps?://[^\s<>""`]+");

    public static IReadOnlyList<MdBlock> Parse(string markdown)
    {
        string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var blocks = new List<MdBlock>();
        var para = new List<string>();
        var items = new List<(bool? C, bool O, string M, int D, List<string> L)>();
        var widths = new List<int>();
        void Flush()
        {
            if (para.Count > 0) blocks.Add(new MdParagraph(Lines(para)));
            if (items.Count > 0) blocks.Add(new MdList(items.Select(x => new MdListItem(x.C, x.O, x.M, x.D, Lines(x.L))).ToList()));
            para.Clear(); items.Clear(); widths.Clear();
        }
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i], t = line.Trim();
            Match m;
            if (t.Length == 0)
            {
                if (para.Count > 0) Flush();
                continue;
            }
            if (t.StartsWith("```") || t.StartsWith("~~~"))
            {
                char f = t[0];
                int n = Run(t, 0), pad = Lead(line);
                string info = t[n..].Trim();
                if (f != '`' || !info.Contains('`'))
                {
                    Flush();
                    var code = new List<string>();
                    while (++i < lines.Length && !(lines[i].Trim() is var u && u.Length >= n && u.Trim(f).Length == 0))
                        code.Add(lines[i][Math.Min(pad, Lead(lines[i]))..]);
                    blocks.Add(new MdCode(string.Join("\n", code), info.Split(' ', 2)[0]));
                    continue;
                }
            }
            if ((m = HeadingRx.Match(t)).Success)
            {
                Flush();
                blocks.Add(new MdHeading(m.Groups[1].Length, Inline(m.Groups[2].Value)));
            }
            else if (RuleRx.IsMatch(t))
            {
                Flush();
                blocks.Add(new MdRule());
            }
            else if (t[0] == '>')
            {
                Flush();
                var q = new List<string>();
                for (; i < lines.Length && lines[i].TrimStart().StartsWith('>'); i++) q.Add(lines[i].TrimStart()[1..]);
                i--;
                blocks.Add(new MdQuote(Lines(q)));
            }
            else if (t.Contains('|') && i + 1 < lines.Length && lines[i + 1].Contains('|') && AlignRx.IsMatch(lines[i + 1]))
            {
                Flush();
                var rows = new List<IReadOnlyList<IReadOnlyList<MdInline>>> { Cells(t) };
                var align = Split(lines[++i]).Select(c => !c.EndsWith(':') ? MdAlign.Left : c.StartsWith(':') ? MdAlign.Center : MdAlign.Right).ToList();
                while (i + 1 < lines.Length && lines[i + 1].Contains('|')) rows.Add(Cells(lines[++i]));
                blocks.Add(new MdTable(rows, align));
            }
            else if ((m = ItemRx.Match(line)).Success)
            {
                if (para.Count > 0) Flush();
                int w = m.Groups[1].Value.Sum(ch => ch == '\t' ? 4 : 1);
                while (widths.Count > 0 && widths[^1] > w) widths.RemoveAt(widths.Count - 1);
                if (widths.Count == 0 || widths[^1] < w) widths.Add(w);
                string mk = m.Groups[2].Value, body = m.Groups[3].Value;
                bool? chk = null;
                if (TaskRx.Match(body) is { Success: true } tm) (chk, body) = (tm.Groups[1].Value != " ", tm.Groups[2].Value);
                items.Add((chk, char.IsDigit(mk[0]), mk, widths.Count - 1, [body]));
            }
            else if (items.Count > 0 && char.IsWhiteSpace(line[0])) items[^1].L.Add(t);
            else
            {
                if (items.Count > 0) Flush();
                para.Add(t);
            }
        }
        Flush();
        return blocks;
    }

    private static int Run(string s, int k)
    {
        int j = k;
        while (j < s.Length && s[j] == s[k]) j++;
        return j - k;
    }

    private static int Lead(string s) => s.Length - s.TrimStart().Length;

    private static List<string> Split(string row)
    {
        string t = row.Trim();
        if (t.StartsWith('|')) t = t[1..];
        if (t.EndsWith('|') && !t.EndsWith("\\|")) t = t[..^1];
        return Regex.Split(t, @"(?<!\\)\|").Select(c => c.Trim().Replace("\\|", "|")).ToList();
    }

    private static List<IReadOnlyList<MdInline>> Cells(string row) => Split(row).Select(c => (IReadOnlyList<MdInline>)Inline(c)).ToList();

    private static List<MdInline> Lines(List<string> l)
    {
        var x = l.Select(s => s.Trim()).ToList();
        for (int k = 0; k < x.Count - 1; k++) if (x[k].EndsWith('\\')) x[k] = x[k][..^1];
        return Inline(string.Join("\n", x));
    }

    internal static List<MdInline> Inline(string s)
    {
        var o = new List<MdInline>();
        Emit(s, MdStyle.None, o);
        return o;
    }

    private static void Emit(string s, MdStyle st, List<MdInline> o)
    {
        var sb = new StringBuilder();
        void Text()
        {
            if (sb.Length > 0) o.Add(new(sb.ToString(), st, null, false));
            sb.Clear();
        }
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            Match m;
            if (c == '\n')
            {
                Text();
                o.Add(new("\n", st, null, true));
            }
            else if (c == '\\' && i + 1 < s.Length && s[i + 1] < 128 && (char.IsPunctuation(s[i + 1]) || char.IsSymbol(s[i + 1])))
                sb.Append(s[++i]);
            else if (c == '`')
            {
                int n = Run(s, i), e = s.IndexOf(new string('`', n), i + n);
                if (e < 0)
                {
                    sb.Append(s, i, n);
                    i += n - 1;
                    continue;
                }
                Text();
                string code = s[(i + n)..e].Replace('\n', ' ');
                if (code.Length > 2 && code[0] == ' ' && code[^1] == ' ') code = code[1..^1];
                o.Add(new(code, st | MdStyle.Code, null, false));
                i = e + n - 1;
            }
            else if (c == '[' && (m = LinkRx.Match(s, i)).Success)
            {
                Text();
                string url = m.Groups[2].Value;
                var label = new List<MdInline>();
                Emit(m.Groups[1].Value, st, label);
                o.AddRange(label.Select(x => x with { Link = url }));
                i += m.Length - 1;
            }
            else if (c == 'h' && (i == 0 || !char.IsLetterOrDigit(s[i - 1])) && (m = UrlRx.Match(s, i)).Success)
            {
                string u = m.Value;
                while (".,;:!?*_~'\"".Contains(u[^1]) || u[^1] == ')' && u.Count(x => x == '(') < u.Count(x => x == ')')) u = u[..^1];
                Text();
                o.Add(new(u, st, u, false));
                i += u.Length - 1;
            }
            else if (c is '*' or '_' or '~')
            {
                int n = Run(s, i), end = -1, bd = 0;
                bool open = i + n < s.Length && !char.IsWhiteSpace(s[i + n]) && (c != '_' || i == 0 || !char.IsLetterOrDigit(s[i - 1]));
                for (int d = Math.Min(n, 3); open && bd != 3 && d >= (n < 3 ? n : 1); d--)
                {
                    int e = c == '~' && d != 2 ? -1 : Close(s, i + n, c, d);
                    if (e >= 0 && e + d > end) (end, bd) = (e + d, d);
                }
                if (bd == 0)
                {
                    sb.Append(s, i, n);
                    i += n - 1;
                    continue;
                }
                Text();
                var style = c == '~' ? MdStyle.Strike : bd == 1 ? MdStyle.Italic : bd == 2 ? MdStyle.Bold : MdStyle.Bold | MdStyle.Italic;
                Emit(s[(i + bd)..(end - bd)], st | style, o);
                i = end - 1;
            }
            else sb.Append(c);
        }
        Text();
    }

    // Start of the closing delimiter for an opener of d chars c, skipping escapes and code spans.
    private static int Close(string s, int k, char c, int d)
    {
        for (; k < s.Length; k++)
        {
            if (s[k] == '\\') k++;
            else if (s[k] == '`')
            {
                int n = Run(s, k), e = s.IndexOf(new string('`', n), k + n);
                k = e < 0 ? k + n - 1 : e + n - 1;
            }
            else if (s[k] == c)
            {
                int l = Run(s, k);
                if (!char.IsWhiteSpace(s[k - 1]) && (l == d || l == 3 && c != '~') && (c != '_' || k + l >= s.Length || !char.IsLetterOrDigit(s[k + l])))
                    return k + l - d;
                k += l - 1;
            }
        }
        return -1;
    }
}
