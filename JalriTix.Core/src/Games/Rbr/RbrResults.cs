using System.Globalization;

namespace JalriTix.Core.Games.Rbr;

/// <summary>Reads the game's own text files.</summary>
public static class RbrResults
{
    /// <summary>
    /// Every name/number pair of a car setup file (<c>r_&lt;surface&gt;.lsp</c>), keyed "Section.Name"
    /// ("TyreOptionsLF.PressureMin"). The file is Lisp-like: a section opens with a parenthesis and its name, quoted or
    /// bare, or is named by the bare word just before the parenthesis; then come name/value pairs and nested sections;
    /// <c>;</c> starts a comment. Text it can't make sense of gives no pairs.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ParseSetup(string lspText)
    {
        var result = new Dictionary<string, double>();
        var sections = new Stack<string>();
        var tokens = Tokens(lspText).ToList();
        string? name = null;       // a bare word still waiting for its value
        for (var i = 0; i < tokens.Count; i++)
        {
            var (text, quoted) = tokens[i];
            if (text == "(" && !quoted)
            {
                var section = name;
                if (i + 1 < tokens.Count && tokens[i + 1] is var (next, q) && (q || next is not ("(" or ")")) && !IsNumber(next))
                {
                    section ??= next;
                    i++;
                }
                sections.Push(section ?? "");
                name = null;
            }
            else if (text == ")" && !quoted)
            {
                if (sections.Count > 0) sections.Pop();
                name = null;
            }
            else if (!quoted && IsNumber(text))
            {
                if (name is not null && sections.TryPeek(out var s) && s.Length > 0)
                    result[$"{s}.{name}"] = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                name = null;
            }
            else name = name is null && !quoted ? text : null;   // a word after a name is that name's (text) value
        }
        return result;
    }

    private static bool IsNumber(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    /// <summary>Parentheses, quoted strings and bare words, comments left out.</summary>
    private static IEnumerable<(string Text, bool Quoted)> Tokens(string text)
    {
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) i++;
            else if (c == ';') { while (i < text.Length && text[i] != '\n') i++; }
            else if (c is '(' or ')') { yield return (c.ToString(), false); i++; }
            else if (c == '"')
            {
                var end = text.IndexOf('"', i + 1);
                if (end < 0) end = text.Length;
                yield return (text[(i + 1)..end], true);
                i = end + 1;
            }
            else
            {
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('(' or ')' or '"' or ';')) i++;
                yield return (text[start..i], false);
            }
        }
    }
}
