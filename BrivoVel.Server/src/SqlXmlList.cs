/*
 * Passes a list of values to SQL as one XML parameter. Serialize writes each value as an item
 * element keyed by its position. Materialize emits SQL that declares a table variable named after
 * the parameter and fills it by shredding the XML. Rows returns that variable with the alias
 * xmlValues for use in a query. SqlRowReader prepends Materialize whenever it sees a Parameter
 * value.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class SqlXmlList
{
    internal static Parameter Serialize<T>(IEnumerable<T> values)
    {
        var document = new XElement("items", new XAttribute(XNamespace.Xml + "space", "preserve"),
            values.Select((value, index) => new XElement("item",
                new XAttribute("key", index), Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")));
        var xml = new StringBuilder();
        using (var writer = XmlWriter.Create(xml, new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            NewLineHandling = NewLineHandling.Entitize
        })) document.Save(writer);
        return new Parameter(xml.ToString());
    }

    internal static string Rows(string parameter) => Rowset(parameter) + " xmlValues";

    private static string Rowset(string parameter)
    {
        // Only plain parameter names may be embedded in the generated SQL.
        if (parameter.Length < 2 || parameter[0] != '@' || parameter.Skip(1).Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            throw new ArgumentException("Invalid XML list parameter name.", nameof(parameter));
        return parameter + "_quantumRows";
    }

    internal static string Materialize(string parameter) =>
        $"DECLARE {Rowset(parameter)} TABLE([key] int,value nvarchar(max)); " +
        $"INSERT {Rowset(parameter)} SELECT n.item.value('@key','int'),n.item.value('(text())[1]','nvarchar(max)') " +
        $"FROM {parameter}.nodes('/items/item') n(item); ";

    internal sealed class Parameter
    {
        public Parameter(string xml) => Xml = xml;
        internal string Xml { get; }
    }
}
