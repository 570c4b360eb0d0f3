/*
 * Turns filter text into a tree of nodes and checks that tree against one feature's attribute
 * dictionary. TryParse runs Tokenize to get a token list that ends in an End token. A
 * recursive-descent Parser then builds And, Or and Not nodes over comparison, LIKE, IN and IS NULL
 * leaves, and records each attribute name it meets. A built filter keeps no per-feature state, so
 * Matches can walk the same tree for any number of features, reading values through Operand and
 * comparing them through Compare. Syntax errors come out as FormatException messages chosen
 * through UiText.T.
 */
using System.Globalization;
using System.Text;
using MapSystem.Core.Text;

namespace MapSystem.Core.Domain;

/// <summary>
/// A parsed CQL-like attribute filter, shared by style rules, catalog templates and the CQL_FILTER
/// of the services. Grammar: comparisons (=, &lt;&gt;, !=, &lt;, &lt;=, &gt;, &gt;=), LIKE with % and _,
/// IN (list), IS [NOT] NULL, AND / OR / NOT and parentheses. Names are bare or double-quoted,
/// text is single-quoted ('' escapes a quote), numbers are plain.
/// </summary>
public sealed class StyleFilter
{
    private readonly Node _root;
    /// <summary>
    /// The trimmed input text, which ToString returns.
    /// </summary>
    private readonly string _text;

    private StyleFilter(Node root, IReadOnlyList<string> fields, string text)
    {
        _root = root;
        Fields = fields;
        _text = text;
    }

    /// <summary>Attribute names the filter reads, each once, in order of appearance.</summary>
    public IReadOnlyList<string> Fields { get; }

    /// <summary>The parsed filter; null when <paramref name="text"/> is empty or invalid.</summary>
    public static StyleFilter? Parse(string? text) => TryParse(text, out StyleFilter? filter, out _) ? filter : null;

    /// <summary>
    /// True when <paramref name="text"/> is empty (matches everything) or valid; otherwise false with
    /// the reason in <paramref name="error"/>.
    /// </summary>
    public static bool TryParse(string? text, out string? error) => TryParse(text, out _, out error);

    /// <summary>
    /// Null or whitespace-only text succeeds with a null filter, which is why Parse also returns
    /// null for empty input. Only FormatException is turned into an error message; the tokenizer
    /// and parser raise it for the syntax problems they detect.
    /// </summary>
    private static bool TryParse(string? text, out StyleFilter? filter, out string? error)
    {
        filter = null;
        error = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        try
        {
            var parser = new Parser(Tokenize(text));
            var root = parser.ParseOr();
            // ParseOr stops at the first token it cannot continue with, so leftover input is
            // caught here: in a = 1 b = 2 parsing stops after 1, and the error names 'b'.
            if (!parser.AtEnd) throw new FormatException(UiText.T(
                $"Beklenmeyen ifade: '{parser.Peek.Text}'.", $"Unexpected token '{parser.Peek.Text}'."));
            filter = new StyleFilter(root, parser.Fields, text.Trim());
            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>True when the feature with <paramref name="attributes"/> satisfies the filter.</summary>
    public bool Matches(IReadOnlyDictionary<string, object?> attributes) => _root.Eval(attributes);

    /// <summary>The filter text as written.</summary>
    public override string ToString() => _text;

    // ---------- evaluation ----------

    private abstract class Node
    {
        public abstract bool Eval(IReadOnlyDictionary<string, object?> a);
    }

    /// <summary>
    /// And and Or use C#'s short-circuit operators, so the right branch is not evaluated when the
    /// left one already decides the result.
    /// </summary>
    private sealed class AndNode(Node l, Node r) : Node
    {
        public override bool Eval(IReadOnlyDictionary<string, object?> a) => l.Eval(a) && r.Eval(a);
    }

    private sealed class OrNode(Node l, Node r) : Node
    {
        public override bool Eval(IReadOnlyDictionary<string, object?> a) => l.Eval(a) || r.Eval(a);
    }

    /// <summary>
    /// NOT flips a plain boolean. A comparison with a missing value is false, so NOT (x = 1) is
    /// true for a feature that has no x.
    /// </summary>
    private sealed class NotNode(Node inner) : Node
    {
        public override bool Eval(IReadOnlyDictionary<string, object?> a) => !inner.Eval(a);
    }

    /// <summary>An attribute reference or a literal.</summary>
    private sealed record Operand(string? Field, object? Literal)
    {
        /// <summary>
        /// Tries an exact key lookup first, then a case-insensitive scan of every key, so 'Name'
        /// finds an attribute stored as 'NAME'. When several keys differ only by case, the first
        /// one enumerated wins. A missing attribute yields null.
        /// </summary>
        public object? Value(IReadOnlyDictionary<string, object?> a)
        {
            if (Field is null) return Literal;
            if (a.TryGetValue(Field, out var v)) return v;
            foreach (var kv in a)
                if (string.Equals(kv.Key, Field, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
    }

    private sealed class CompareNode(Operand l, string op, Operand r) : Node
    {
        public override bool Eval(IReadOnlyDictionary<string, object?> a)
        {
            // As in SQL, a comparison with a missing value is never true.
            var c = Compare(l.Value(a), r.Value(a));
            // Compare returns null when either side is null or DBNull, so with a missing attribute
            // a both a = 5 and a <> 5 are false.
            if (c is not int n) return false;
            // The tokenizer emits only =, <>, !=, <, <=, > and >= as operators, so the default arm
            // stands for >=.
            return op switch
            {
                "=" => n == 0,
                "<>" or "!=" => n != 0,
                "<" => n < 0,
                "<=" => n <= 0,
                ">" => n > 0,
                _ => n >= 0,
            };
        }
    }

    private sealed class LikeNode(Operand l, string pattern) : Node
    {
        /// <summary>
        /// The value is first turned into invariant text, so the number 12.5 is matched as '12.5'.
        /// Characters are compared case-sensitively, and a missing value never matches.
        /// </summary>
        public override bool Eval(IReadOnlyDictionary<string, object?> a) =>
            ToText(l.Value(a)) is { } s && Like(s, 0, pattern, 0);
    }

    private sealed class InNode(Operand l, List<Operand> items) : Node
    {
        public override bool Eval(IReadOnlyDictionary<string, object?> a)
        {
            var v = l.Value(a);
            // Each item is compared by the same rules as =, so 1 and '1' count as equal here. A
            // null item or a missing left value never matches.
            return items.Any(i => Compare(v, i.Value(a)) == 0);
        }
    }

    private sealed class NullNode(Operand l) : Node
    {
        /// <summary>
        /// A missing attribute counts as null, so IS NULL also matches features that lack the
        /// field.
        /// </summary>
        public override bool Eval(IReadOnlyDictionary<string, object?> a) => l.Value(a) is null or DBNull;
    }

    /// <summary>Numbers compare as numbers, anything else as ordinal text; null when either side is missing.</summary>
    private static int? Compare(object? x, object? y)
    {
        if (x is null or DBNull || y is null or DBNull) return null;
        // Example: the text '10' against the number 9 parses as 10 and compares as a number
        // (greater). 'abc' against 9 falls back to ordinal text and compares 'abc' with '9',
        // case-sensitively.
        if (ToNumber(x) is double dx && ToNumber(y) is double dy) return dx.CompareTo(dy);
        return string.CompareOrdinal(ToText(x), ToText(y));
    }

    /// <summary>
    /// Booleans, chars, DateTimes and strings that do not parse yield null, which sends Compare to
    /// text comparison. Strings are parsed with the invariant culture, so '1.5' is a number and
    /// '1,5' is not.
    /// </summary>
    private static double? ToNumber(object v) => v switch
    {
        bool => null,
        IConvertible c when v is not string and not char and not DateTime => c.ToDouble(CultureInfo.InvariantCulture),
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    /// <summary>
    /// IFormattable values are written with the invariant culture, so a double 0.5 becomes '0.5'
    /// whatever the thread culture is.
    /// </summary>
    private static string? ToText(object? v) => v switch
    {
        null or DBNull => null,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };

    /// <summary>SQL LIKE: % matches any run of characters, _ exactly one.</summary>
    private static bool Like(string s, int si, string p, int pi)
    {
        // Walks the pattern and the text together. At a % it tries every split, starting the rest
        // of the pattern at each position from si to the end of the text. Example: 'A%a' against
        // 'Ankara' fails for k = 1 to 4 and succeeds at k = 5. There is no escape for a literal %
        // or _.
        while (pi < p.Length)
        {
            if (p[pi] == '%')
            {
                for (var k = si; k <= s.Length; k++)
                    if (Like(s, k, p, pi + 1)) return true;
                return false;
            }
            if (si >= s.Length || (p[pi] != '_' && p[pi] != s[si])) return false;
            si++;
            pi++;
        }
        // Without this check the text 'ab' would match the pattern 'a'.
        return si == s.Length;
    }

    // ---------- parsing ----------

    private enum Kind { Name, Text, Number, Op, LParen, RParen, Comma, End }

    /// <summary>
    /// Quoted marks a double-quoted name, which Is never treats as a keyword, so "AND" or "NULL"
    /// can name an attribute.
    /// </summary>
    private readonly record struct Token(Kind Kind, string Text, bool Quoted = false)
    {
        public bool Is(string keyword) => Kind == Kind.Name && !Quoted && string.Equals(Text, keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans left to right, making one token per literal, name, operator or bracket. It then
    /// appends an End token, so the parser meets the end of input as a token instead of running off
    /// the list.
    /// </summary>
    private static List<Token> Tokenize(string s)
    {
        var list = new List<Token>();
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c is '(') { list.Add(new(Kind.LParen, "(")); i++; continue; }
            if (c is ')') { list.Add(new(Kind.RParen, ")")); i++; continue; }
            if (c is ',') { list.Add(new(Kind.Comma, ",")); i++; continue; }
            if (c is '\'' or '"')
            {
                // '' (or "") inside the quotes stands for one quote character.
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= s.Length) throw new FormatException(UiText.T("Kapanmayan tırnak.", "Unterminated quote."));
                    if (s[i] == c)
                    {
                        if (i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i++]);
                }
                // The quote character decides the kind: single quotes give text, double quotes
                // give a name.
                list.Add(c == '\'' ? new(Kind.Text, sb.ToString()) : new(Kind.Name, sb.ToString(), Quoted: true));
                continue;
            }
            // A - or . starts a number only when a digit or . follows, so -3 and .5 are numbers.
            // In x-1 the -1 becomes its own number token, and the parser rejects it after x.
            if (char.IsDigit(c) || ((c is '-' or '.') && i + 1 < s.Length && (char.IsDigit(s[i + 1]) || s[i + 1] == '.')))
            {
                var start = i++;
                // The scan gathers loosely and double.TryParse below decides validity: 1.2.3 is
                // gathered and then rejected, while 1e5 and 2.5E-3 pass.
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' ||
                       ((s[i] is 'e' or 'E') && i + 1 < s.Length) || ((s[i] is '+' or '-') && s[i - 1] is 'e' or 'E')))
                    i++;
                var num = s[start..i];
                if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    throw new FormatException(UiText.T($"Geçersiz sayı: '{num}'.", $"Invalid number '{num}'."));
                list.Add(new(Kind.Number, num));
                continue;
            }
            // Keywords come out as Name tokens too; Token.Is tells them apart later.
            if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                list.Add(new(Kind.Name, s[start..i]));
                continue;
            }
            // Two-character operators are tried first, so <= is not split into < and =.
            var two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (two is "<>" or "!=" or "<=" or ">=") { list.Add(new(Kind.Op, two)); i += 2; continue; }
            if (c is '=' or '<' or '>') { list.Add(new(Kind.Op, c.ToString())); i++; continue; }
            // Anything else, such as *, a lone ! or a dot not followed by a digit, stops parsing.
            throw new FormatException(UiText.T($"Geçersiz karakter: '{c}'.", $"Invalid character '{c}'."));
        }
        list.Add(new(Kind.End, ""));
        return list;
    }

    /// <summary>
    /// Recursive descent with one method per precedence level: OR binds loosest, then AND, then NOT
    /// and parentheses, then a single predicate. Example: a = 1 OR b = 2 AND c = 3 parses as a = 1
    /// OR (b = 2 AND c = 3).
    /// </summary>
    private sealed class Parser(List<Token> tokens)
    {
        private int _pos;
        public List<string> Fields { get; } = new();
        public Token Peek => tokens[_pos];
        public bool AtEnd => Peek.Kind == Kind.End;
        private Token Next() => tokens[_pos++];

        private static FormatException Error(string tr, string en) => new(UiText.T(tr, en));

        public Node ParseOr()
        {
            var left = ParseAnd();
            // Chains are left-associative: a OR b OR c becomes Or(Or(a, b), c).
            while (Peek.Is("OR")) { Next(); left = new OrNode(left, ParseAnd()); }
            return left;
        }

        private Node ParseAnd()
        {
            var left = ParseUnary();
            while (Peek.Is("AND")) { Next(); left = new AndNode(left, ParseUnary()); }
            return left;
        }

        private Node ParseUnary()
        {
            // NOT recurses into ParseUnary, so NOT NOT x works, and NOT binds tighter than AND.
            if (Peek.Is("NOT")) { Next(); return new NotNode(ParseUnary()); }
            if (Peek.Kind == Kind.LParen)
            {
                Next();
                var inner = ParseOr();
                if (Next().Kind != Kind.RParen) throw Error("Kapanmayan parantez.", "Missing closing parenthesis.");
                return inner;
            }
            return ParsePredicate();
        }

        private Node ParsePredicate()
        {
            var left = ParseOperand();
            // The token after the left operand picks the predicate. An operator gives a
            // comparison; otherwise an optional NOT is followed by LIKE, IN or IS.
            var t = Next();
            if (t.Kind == Kind.Op) return new CompareNode(left, t.Text, ParseOperand());
            var negate = false;
            // This is the infix form, as in a NOT LIKE 'x%' or a NOT IN (...). The finished node
            // is wrapped in a NotNode at the end.
            if (t.Is("NOT")) { negate = true; t = Next(); }
            Node node;
            if (t.Is("LIKE"))
            {
                var p = Next();
                // The pattern must be a quoted text literal; a column or a number cannot serve as
                // a pattern.
                if (p.Kind != Kind.Text) throw Error("LIKE tırnaklı bir metin bekler.", "LIKE expects a quoted text.");
                node = new LikeNode(left, p.Text);
            }
            else if (t.Is("IN"))
            {
                if (Next().Kind != Kind.LParen) throw Error("IN sonrası '(' bekleniyor.", "Expected '(' after IN.");
                var items = new List<Operand> { ParseOperand() };
                while (Peek.Kind == Kind.Comma) { Next(); items.Add(ParseOperand()); }
                if (Next().Kind != Kind.RParen) throw Error("IN listesi ')' ile kapanmalı.", "IN list must end with ')'.");
                node = new InNode(left, items);
            }
            else if (t.Is("IS") && !negate)
            {
                // IS NOT NULL sets negate here. NOT IS NULL is refused by the condition above and
                // ends in the operator error.
                if (Peek.Is("NOT")) { Next(); negate = true; }
                if (!Next().Is("NULL")) throw Error("IS sonrası NULL bekleniyor.", "Expected NULL after IS.");
                node = new NullNode(left);
            }
            else throw Error($"Karşılaştırma işleci bekleniyor: '{t.Text}'.", $"Expected a comparison operator at '{t.Text}'.");
            return negate ? new NotNode(node) : node;
        }

        private Operand ParseOperand()
        {
            var t = Next();
            switch (t.Kind)
            {
                case Kind.Text:
                    return new Operand(null, t.Text);
                case Kind.Number:
                    // The tokenizer has already checked this text with TryParse, so this Parse
                    // does not throw.
                    return new Operand(null, double.Parse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture));
                // Bare keywords cannot be operands, so a = AND fails with a message instead of
                // reading AND as a column name.
                case Kind.Name when !t.Quoted && (t.Is("AND") || t.Is("OR") || t.Is("NOT") || t.Is("LIKE") || t.Is("IN") || t.Is("IS")):
                    break;
                // Unquoted NULL becomes a literal null. Comparing with it is never true, so x =
                // NULL matches nothing; IS NULL is the way to test for a missing value.
                case Kind.Name when t.Is("NULL"):
                    return new Operand(null, null);
                case Kind.Name:
                    // A name is recorded only the first time it appears in any letter case, and
                    // that first spelling is kept, so a and A are listed once.
                    if (!Fields.Contains(t.Text, StringComparer.OrdinalIgnoreCase)) Fields.Add(t.Text);
                    return new Operand(t.Text, null);
            }
            throw Error(t.Kind == Kind.End ? "İfade eksik." : $"Öznitelik veya değer bekleniyor: '{t.Text}'.",
                t.Kind == Kind.End ? "Incomplete expression." : $"Expected an attribute or a value at '{t.Text}'.");
        }
    }
}
