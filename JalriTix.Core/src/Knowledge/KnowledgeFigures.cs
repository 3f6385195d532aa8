/*
 * Finds figure references in an article body and loads built-in SVG figures only if they pass a
 * structural check. ReferencedIn yields the names of image-only lines outside ``` blocks. Load
 * turns a name into a file in the figures folder and returns its text only when Problems reports
 * nothing. Problems parses the SVG without a DTD, then checks the root, the viewBox, the title,
 * each element and each attribute against fixed lists. It reports every failure rather than
 * stopping at the first.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalriTix.Core.Knowledge;

/// <summary>
/// A figure in an article body is a line holding only the Markdown image syntax, such as
/// ![](figures/gearing.svg). A target of the form figures/name.svg names a built in figure
/// in the app's figures folder.
/// </summary>
public static partial class KnowledgeFigures
{
    /// <summary>
    /// Group 1 is the alt text and group 2 is the target, and nothing but whitespace may surround
    /// the image on its line.
    /// </summary>
    [GeneratedRegex("^\\s*!\\[([^\\]]*)\\]\\(([^)]*)\\)\\s*$")]
    public static partial Regex FigureLine();
    /// <summary>
    /// "figures/gearing.svg" gives "gearing", but "figures/Gearing.svg" fails because of the
    /// capital letter and is yielded as written.
    /// </summary>
    [GeneratedRegex("^figures/([a-z0-9-]+)\\.svg$")]
    public static partial Regex BuiltInTarget();
    /// <summary>
    /// A name with a dot or slash fails, so a raw target such as "images/x.png" is never read from
    /// disk.
    /// </summary>
    [GeneratedRegex("^[a-z0-9-]+$")]
    public static partial Regex SafeName();

    /// <summary>
    /// Every figure referenced outside a code block, as the extracted name when the target
    /// is the built in form, otherwise the target exactly as written. An unsafe target is
    /// never used as a lookup key.
    /// </summary>
    public static IEnumerable<string> ReferencedIn(string body)
    {
        bool inBlock = false;
        foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
        {
            // Only a line that is exactly ``` after trimming toggles the block, so "```text" does
            // not.
            if (line.Trim() == "```") { inBlock = !inBlock; continue; }
            if (inBlock) continue;
            var m = FigureLine().Match(line);
            if (!m.Success) continue;
            var target = BuiltInTarget().Match(m.Groups[2].Value);
            yield return target.Success ? target.Groups[1].Value : m.Groups[2].Value;
        }
    }

    /// <returns>The SVG text, or null when the name is unsafe, missing, or unsafe inside.</returns>
    public static string? Load(string figuresDirectory, string name)
    {
        if (!SafeName().IsMatch(name)) return null;
        var path = Path.Combine(figuresDirectory, name + ".svg");
        if (!File.Exists(path)) return null;
        try
        {
            var svg = File.ReadAllText(path);
            // Even a file that exists is withheld if it has a single problem.
            return Problems(svg).Count == 0 ? svg : null;
        }
        catch (IOException) { return null; }
    }

    static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    static readonly HashSet<string> Elements = new()
    {
        "svg", "title", "desc", "g", "path", "line", "polyline", "polygon", "rect",
        "circle", "ellipse", "text", "tspan"
    };
    static readonly HashSet<string> Attributes = new()
    {
        "class", "d", "x", "y", "x1", "y1", "x2", "y2", "cx", "cy", "r", "rx", "ry",
        "width", "height", "points", "transform", "viewBox", "text-anchor",
        "dominant-baseline", "dx", "dy", "font-weight", "font-style", "role", "aria-hidden"
    };
    /// <summary>
    /// The viewBox width is compared as text, so "672.0" fails.
    /// </summary>
    public const int NaturalWidth = 672;

    /// <summary>Every way one SVG fails the load check, in plain English.</summary>
    public static IReadOnlyList<string> Problems(string svgText)
    {
        var problems = new List<string>();
        XDocument doc;
        try
        {
            // A DOCTYPE throws XmlException here and becomes the only reported problem. The null
            // resolver keeps parsing from fetching anything outside the string.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var r = XmlReader.Create(new StringReader(svgText), settings))
                doc = XDocument.Load(r);
        }
        catch (XmlException ex)
        {
            return new[] { "not well-formed XML (or has a DOCTYPE): " + ex.Message };
        }

        var root = doc.Root!;
        if (root.Name != Svg + "svg") problems.Add("the root element must be <svg> in the SVG namespace");
        // Commas and spaces both separate the values, so "0,0,672,400" passes. The height is not
        // checked.
        var viewBox = ((string?)root.Attribute("viewBox") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (viewBox.Length != 4 || viewBox[0] != "0" || viewBox[1] != "0" || viewBox[2] != NaturalWidth.ToString())
            problems.Add($"viewBox must be \"0 0 {NaturalWidth} <height>\"");
        // Only a direct child counts. It must have visible text and be the first child element.
        var title = root.Elements(Svg + "title").FirstOrDefault();
        if (title is null || string.IsNullOrWhiteSpace(title.Value))
            problems.Add("has no <title> (screen readers announce it)");
        else if (root.Elements().First() != title)
            problems.Add("<title> must be the first element inside <svg>");

        if (doc.Nodes().OfType<XProcessingInstruction>().Any()
            || doc.Descendants().Nodes().OfType<XProcessingInstruction>().Any())
            problems.Add("contains a processing instruction");

        foreach (var el in doc.Descendants())
        {
            var name = el.Name.LocalName;
            // A foreign element gets only the namespace message, even if its name is on the list.
            if (el.Name.Namespace != Svg) problems.Add($"<{name}> is outside the SVG namespace");
            else if (name == "script") problems.Add("contains script (<script>)");
            else if (name == "style") problems.Add("contains a <style> element (colors come from the app's classes)");
            else if (!Elements.Contains(name)) problems.Add($"<{name}> is not allowed in a figure");

            foreach (var attr in el.Attributes())
            {
                if (attr.IsNamespaceDeclaration) continue;
                var a = attr.Name.LocalName;
                var value = attr.Value;
                var namespaced = attr.Name.Namespace != XNamespace.None;

                // The branches run in order and the first match wins. "onload" counts as script,
                // and xlink:href is caught through its local name "href". A color attribute passes
                // only as "none", and it never reaches the list check, so fill="none" is accepted
                // even though fill is not in Attributes.
                if (a.StartsWith("on", StringComparison.OrdinalIgnoreCase)) problems.Add($"contains script (event handler {a} on <{name}>)");
                else if (a == "href" || a.EndsWith("href", StringComparison.OrdinalIgnoreCase)) problems.Add($"contains an external reference ({a} on <{name}>)");
                else if (value.Contains("url(", StringComparison.OrdinalIgnoreCase) || value.Contains("://", StringComparison.Ordinal))
                    problems.Add($"contains an external reference ({a}=\"{value}\" on <{name}>)");
                else if (a is "fill" or "stroke" or "color" or "stop-color" or "flood-color" or "lighting-color")
                {
                    if (value != "none") problems.Add($"contains a hard-coded color ({a}=\"{value}\" on <{name}>); use a figure class");
                }
                else if (a == "style") problems.Add($"has a style attribute on <{name}> (colors and sizes come from the app's classes)");
                else if (namespaced || !Attributes.Contains(a)) problems.Add($"attribute {attr.Name} on <{name}> is not allowed in a figure");
            }
        }
        // Identical messages, such as the same fault on two elements with the same name, are
        // reported once, in order of first occurrence.
        return problems.Distinct().ToList();
    }
}
