/*
 * Checks uploaded pivot layout XML without altering it. After the size and parse limits, the root
 * must be XtraSerializer, any script, connection or data source entries must be empty, and every
 * type attribute must pass IsAllowedType.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Quantum.Shared;

/// <summary>Pivot düzeni yükleme sınırı; kod, bağlantı ve harici veri kaynağı alanı taşıyamaz.</summary>
public static class PivotXmlPolicy
{
    public static byte[] Validate(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0 || bytes.Length > 2_000_000) throw new ArgumentException("Pivot XML boyutu geçersiz.");
        try
        {
            XDocument document;
            using (var stream = new MemoryStream(bytes)) using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2_000_000 })) document = XDocument.Load(reader);
            if (document.Root == null || document.Root.Name.LocalName != "XtraSerializer") throw new ArgumentException("ERP pivot XML kökü geçersiz.");
            foreach (var element in document.Descendants())
            {
                // The name attribute takes precedence over the tag. Value includes text in all
                // descendants, so a non-blank value anywhere beneath such an element causes a
                // rejection.
                var name = (string)element.Attribute("name") ?? element.Name.LocalName;
                if (name.StartsWith("Scripts", StringComparison.OrdinalIgnoreCase) || new[] { "ConnectionString", "SelectCommand", "SqlQuery", "DataSource", "DataSourceID", "Assembly" }.Contains(name)) { if (!String.IsNullOrWhiteSpace(element.Value)) throw new ArgumentException("Pivot XML harici veri kaynağı veya çalıştırılabilir içerik taşıyamaz."); }
                // The type check is ordinal and case-sensitive.
                var type = (string)element.Attribute("type"); if (!String.IsNullOrWhiteSpace(type) && !IsAllowedType(type)) throw new ArgumentException("Pivot XML türü desteklenmiyor.");
            }
            // The same array passed in is returned, and parse failures surface as
            // ArgumentException.
            return bytes;
        }
        catch (XmlException) { throw new ArgumentException("Pivot XML geçersiz."); }
    }

    /// <summary>
    /// These exact names are allowed in addition to the two namespace prefixes.
    /// </summary>
    private static readonly string[] SystemValueTypes = { "System.Boolean", "System.Byte", "System.SByte", "System.Char", "System.Int16", "System.UInt16", "System.Int32", "System.UInt32", "System.Int64", "System.UInt64", "System.Single", "System.Double", "System.Decimal", "System.String", "System.DateTime", "System.DateTimeOffset", "System.TimeSpan", "System.Guid", "System.DBNull", "System.Object" };

    private static bool IsAllowedType(string type)
    {
        // Brackets and backticks, as in array or generic type names, are rejected before any name
        // check.
        if (type.IndexOf('[') >= 0 || type.IndexOf('`') >= 0) return false;
        var comma = type.IndexOf(',');
        // Only the text before the first comma counts, so "System.Int32, mscorlib" is checked as
        // "System.Int32".
        var name = (comma >= 0 ? type.Substring(0, comma) : type).Trim();
        return name.StartsWith("DevExpress.", StringComparison.Ordinal) || name.StartsWith("System.Drawing.", StringComparison.Ordinal) || SystemValueTypes.Contains(name, StringComparer.Ordinal);
    }
}
