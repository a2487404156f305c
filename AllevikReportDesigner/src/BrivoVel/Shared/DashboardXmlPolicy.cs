/*
 * Checks and rewrites DevExpress dashboard XML. Read parses the bytes with DTDs and external
 * resolution disabled, then hands the tree to Sanitize. Sanitize rejects unsupported data source
 * kinds and stored procedure queries, replaces every connection with a fixed one, strips
 * credential attributes and finally calls Presentation for number formats and captions. Normalize
 * and PrepareForWeb build on that pass, while CustomerPresentation moves a draft's calculated
 * fields onto a template's data sources and parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Shared;

public static class DashboardXmlPolicy
{
    public const int MaximumBytes = 5_000_000;

    /// <summary>
    /// Builds the replacement connection: an MSSqlServer provider with integrated security off, the
    /// read-only flag set, and empty server, database, user and password values, all in the given
    /// namespace so it matches the element it replaces.
    /// </summary>
    static XElement Connection(XNamespace ns) => new XElement(ns + "Connection", new XAttribute("Name", "QuantumCompany"), new XAttribute("ProviderKey", "MSSqlServer"), new XElement(ns + "Parameters", new[] { new[] { "server", "" }, new[] { "database", "" }, new[] { "useIntegratedSecurity", "False" }, new[] { "read only", "1" }, new[] { "generateConnectionHelper", "false" }, new[] { "userid", "" }, new[] { "password", "" } }.Select(p => new XElement(ns + "Parameter", new XAttribute("Name", p[0]), new XAttribute("Value", p[1])))));

    public static XDocument Read(byte[] bytes)
    {
        // Lengths outside 1 to MaximumBytes are rejected before parsing, and the same number caps
        // the characters the reader accepts.
        if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumBytes) throw new ArgumentException("Dashboard XML boyutu 1–5.000.000 bayt olmalıdır.");
        using var stream = new MemoryStream(bytes);
        // A document that declares a DTD fails with XmlException, and with no resolver, external
        // references are not fetched.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes });
        var xml = XDocument.Load(reader);
        Sanitize(xml);
        return xml;
    }

    /// <summary>
    /// The stored bytes are the sanitized tree, written unindented as UTF-8.
    /// </summary>
    public static byte[] Normalize(byte[] bytes) => System.Text.Encoding.UTF8.GetBytes(Read(bytes).ToString(SaveOptions.DisableFormatting));
    public static void PrepareForWeb(XDocument document)
    {
        Sanitize(document);
        // Runs after Sanitize, so each connection here is the fixed one, reduced to a bare element
        // marked as coming from application configuration. ToArray is needed because ReplaceWith
        // changes the tree being enumerated.
        foreach (var dataSource in document.Descendants().Where(x => x.Name.LocalName == "Connection").ToArray())
            dataSource.ReplaceWith(new XElement(dataSource.Name, new XAttribute("Name", "QuantumCompany"), new XAttribute("FromAppConfig", true)));
    }


    /// <summary>
    /// Lookups use names without a namespace, so only unqualified elements match.
    /// </summary>
    public static void CustomerPresentation(XDocument draft, XDocument template)
    {
        var root = draft.Root; var templateRoot = template.Root;
        if (root == null || templateRoot == null) throw new ArgumentException("Cari dashboard kökü bulunamadı.");
        var templateSources = templateRoot.Element("DataSources"); var templateParameters = templateRoot.Element("Parameters");
        if (templateSources == null || templateParameters == null) throw new ArgumentException("Cari dashboard kaynak alanları bulunamadı.");
        var sources = new XElement(templateSources);
        var draftSources = root.Element("DataSources");
        foreach (var item in sources.Elements("SqlDataSource"))
        {
            var component = item.Attribute("ComponentName");
            // Convert.ToString on an attribute yields its name="value" text, so equal text means
            // equal values. SingleOrDefault throws if two draft sources share a ComponentName.
            var original = draftSources?.Elements("SqlDataSource").SingleOrDefault(x => component != null && x.Attribute("ComponentName") != null && Convert.ToString(x.Attribute("ComponentName")) == Convert.ToString(component));
            var calculated = original?.Element("CalculatedFields");
            // A matched source takes a copy of the draft's calculated fields, or ends with none if
            // the draft has none. Unmatched sources keep the template's.
            if (original != null) { item.Elements("CalculatedFields").Remove(); if (calculated != null) item.Add(new XElement(calculated)); }
        }
        // Copies of the template's sections are appended after the root's other children.
        root.Elements("DataSources").Remove(); root.Add(sources);
        root.Elements("Parameters").Remove(); root.Add(new XElement(templateParameters));
    }
    public static void Sanitize(XDocument document)
    {
        if (document.Root == null || document.Root.Name.LocalName != "Dashboard") throw new ArgumentException("Geçerli bir DevExpress Dashboard XML seçin.");
        document.Root.Elements().Where(x => x.Name.LocalName == "DataConnections").Remove();
        // Each direct child of DataSources must be a SQL or federation source, or a DataSource
        // whose only child is a DataProvider. This check runs before the provider connection is
        // overwritten.
        if (document.Root.Elements().Where(x => x.Name.LocalName == "DataSources").Elements().Any(x => x.Name.LocalName != "SqlDataSource" && x.Name.LocalName != "FederationDataSource" && !(x.Name.LocalName == "DataSource" && x.Elements().Count() == 1 && x.Elements().First().Name.LocalName == "DataProvider"))) throw new ArgumentException("Bu dashboard veri kaynağı için webde güvenli veri kaynağı adaptörü bulunmuyor.");
        // Every DataProvider gets the same fixed connection string with empty credentials and a
        // one-second timeout.
        foreach (var provider in document.Descendants().Where(x => x.Name.LocalName == "DataProvider")) provider.SetAttributeValue("DataConnection", "XpoProvider=MSSqlServer;Data Source=127.0.0.1,1;Initial Catalog=not-connected;User ID=;Password=;Connect Timeout=1");
        // The whole tree is scanned, so these kinds are rejected even when nested inside a
        // federation source.
        if (document.Descendants().Any(x => new[] { "ObjectDataSource", "JsonDataSource", "ExcelDataSource", "OlapDataSource" }.Contains(x.Name.LocalName))) throw new ArgumentException("Bu dashboard harici/nesne veri kaynağı kullanıyor; webde güvenli veri kaynağı adaptörü bulunmuyor.");
        if (document.Descendants().Any(x => x.Name.LocalName == "Query" && x.Attributes("Type").Any(a => a.Value == "StoredProcQuery"))) throw new ArgumentException("Dashboard stored procedure sorgusunun salt okuma davranışı doğrulanmadan çalıştırılamaz.");
        foreach (var connection in document.Descendants().Where(x => x.Name.LocalName == "Connection").ToArray()) connection.ReplaceWith(Connection(connection.Name.Namespace));
        // SqlDataSource elements lacking a connection child get one.
        foreach (var source in document.Descendants().Where(x => x.Name.LocalName == "SqlDataSource"))
            if (!source.Elements().Any(x => x.Name.LocalName == "Connection")) source.Add(Connection(source.Name.Namespace));
        foreach (var source in document.Descendants().Where(x => x.Name.LocalName == "SqlDataSource"))
        {
            var options = source.Elements().FirstOrDefault(x => x.Name.LocalName == "ConnectionOptions");
            if (options == null) { options = new XElement(source.Name.Namespace + "ConnectionOptions"); source.Add(options); }
            // An existing ConnectionOptions keeps its other attributes. Only the timeout is set.
            options.SetAttributeValue("DbCommandTimeout", 600);
        }
        // The first Name attribute is stripped of spaces and lowercased. "Sirket Kodu" becomes
        // "sirketkodu" and is hidden, and "Company" is hidden, but "CompanyId" stays visible.
        foreach (var parameter in document.Root.Elements().Where(x => x.Name.LocalName == "Parameters").SelectMany(x => x.Elements()))
        { var name = parameter.Attributes("Name").Select(a => a.Value.Replace(" ", "").ToLowerInvariant()).FirstOrDefault() ?? ""; if (name.Contains("sirket") || name == "company") parameter.SetAttributeValue("Visible", false); }
        // The rebuilt connections hold password and userid as Name values rather than as attribute
        // names, so they survive this removal.
        foreach (var secret in document.Descendants().Attributes().Where(a => new[] { "ConnectionString", "Password", "UserName", "ServerName", "DatabaseName" }.Contains(a.Name.LocalName)).ToArray()) secret.Remove();
        Presentation(document);
    }
    /// <summary>
    /// Maps exact captions to new wording, for example "PlasiyerKodu" to "Satış Tems(Plasiyer)
    /// Kodu". Any other text is returned unchanged.
    /// </summary>
    public static string Caption(string text) => new[] { "Plasiyer", "S.Tems (Plasiyer)", "Satış Temsilcisi (Plasiyer)", "Satış Temsilcisi" }.Contains(text) ? "Satış Tems(Plasiyer)" : new[] { "Plasiyer Adı", "PlasiyerAdi", "Plasiyer Adi" }.Contains(text) ? "Satış Tems(Plasiyer) Adı" : new[] { "Plasiyer Kodu", "PlasiyerKodu" }.Contains(text) ? "Satış Tems(Plasiyer) Kodu" : text == "CariPlasiyer" ? "Cari Satış Tems(Plasiyer) Adı" : text == "BelgePlasiyer" ? "Belge Satış Tems(Plasiyer) Adı" : text;
    public static void Presentation(XDocument document)
    {
        document.Root.SetAttributeValue("CurrencyCulture", "tr-TR");
        // Measures and dimensions without a NumericFormat get one of type Number in ones. Existing
        // formats keep their type and unit.
        foreach (var item in document.Descendants().Where(x => x.Parent != null && x.Parent.Name.LocalName == "DataItems" && (x.Name.LocalName == "Measure" || x.Name.LocalName == "Dimension")))
        {
            var format = item.Elements().FirstOrDefault(x => x.Name.LocalName == "NumericFormat");
            if (format == null) { format = new XElement(item.Name.Namespace + "NumericFormat", new XAttribute("FormatType", "Number"), new XAttribute("Unit", "Ones")); item.Add(format); }
            format.SetAttributeValue("Precision", 2); format.SetAttributeValue("IncludeGroupSeparator", true);
        }
        // This pass covers every element whose name ends in NumericFormat, including those just
        // added.
        foreach (var format in document.Descendants().Where(x => x.Name.LocalName.EndsWith("NumericFormat", StringComparison.Ordinal)))
        {
            format.SetAttributeValue("Precision", 2); format.SetAttributeValue("IncludeGroupSeparator", true);
            if (format.Name.LocalName == "AbsoluteVariationNumericFormat") { format.SetAttributeValue("FormatType", "Number"); format.SetAttributeValue("Unit", "Ones"); }
        }
        // Caption and Title attributes, plus the Name attribute of each DataItems child, go
        // through Caption. ToArray fixes the set before any value changes.
        foreach (var title in document.Descendants().Attributes().Where(a => a.Name.LocalName == "Caption" || a.Name.LocalName == "Title" || (a.Parent != null && a.Parent.Parent != null && a.Parent.Parent.Name.LocalName == "DataItems" && a.Name.LocalName == "Name")).ToArray()) title.Value = Caption(title.Value);
    }
}
