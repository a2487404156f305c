/*
 * Lists the field names a label layout references that are neither in the supplied available set
 * nor defined by the layout itself, sorted case-insensitively. Layouts whose text starts with ///
 * after a BOM and whitespace are scanned with regular expressions. Anything else is validated by
 * ReportLayoutService.ValidateLayout, parsed as XML, and its Expression and data-binding
 * attributes are searched.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class LotLabelFields
{
    internal static string[] Missing(byte[] layout, IEnumerable<string> available)
    {
        var known = available.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var text = System.Text.Encoding.UTF8.GetString(layout);
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (text.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("///", StringComparison.Ordinal))
        {
            // Line-oriented text layout: collect dotted TabloLotYazdirma.*
            // formulas and [Source.Alias.Field] data bindings.
            foreach (Match match in Regex.Matches(text, @"TabloLotYazdirma\.([\p{L}\p{N}_]+)")) Add(match.Groups[1].Value);
            foreach (Match match in Regex.Matches(text, @"\[([\p{L}_][\p{L}\p{N}_.]*)\]")) Add(match.Groups[1].Value);
            return fields.Order(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        var document = XDocument.Parse(System.Text.Encoding.UTF8.GetString(ReportLayoutService.ValidateLayout(layout)));
        // Any element with a Name attribute under CalculatedFields counts as known, so expressions
        // using calculated fields are not reported; the text branch has no such step.
        foreach (var calculated in document.Descendants().Where(e => e.Ancestors().Any(a => a.Name.LocalName == "CalculatedFields")))
        {
            var name = calculated.Attribute("Name");
            if (name != null) known.Add(name.Value);
        }
        foreach (var attribute in document.Descendants().Attributes())
        {
            if (attribute.Name.LocalName == "Expression")
            {
                foreach (Match match in Regex.Matches(attribute.Value, @"\[([^\[\]]+)\]")) Add(match.Groups[1].Value);
            }
            if (attribute.Name.LocalName == "DataMember")
            {
                if (attribute.Parent!.Ancestors().Any(a => a.Name.LocalName == "DataBindings")) Add(attribute.Value);
            }
        }
        return fields.Order(StringComparer.OrdinalIgnoreCase).ToArray();

        void Add(string value)
        {
            // Only the last dotted segment is kept, so Lot.Header.Weight becomes Weight; a token
            // like Sum(x) fails the identifier pattern and is dropped.
            var normalized = value.Split('.').Last();
            if (Regex.IsMatch(normalized, @"^[\p{L}_][\p{L}\p{N}_]*$") && !known.Contains(normalized)) fields.Add(normalized);
        }
    }
}
