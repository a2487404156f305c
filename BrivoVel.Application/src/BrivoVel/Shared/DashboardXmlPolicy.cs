/*
 * Reads, checks and rewrites dashboard XML so that it can be served on the web without the
 * connection details stored in the file. Read limits the input size and blocks DTDs, then calls
 * Sanitize. Sanitize strips or overwrites connection data and credential attributes, rejects data
 * source kinds it cannot handle, and ends with Presentation, which sets number formats and
 * captions. Normalize and PrepareForWeb build on Read or Sanitize. CustomerPresentation separately
 * copies data sources and parameters from a template into a draft. Every method changes the
 * XDocument in place and signals bad input with ArgumentException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Shared
{
    public static class DashboardXmlPolicy
    {
        /// <summary>
        /// Used both as the byte limit in Read and as the parser's character limit, so neither the
        /// raw input nor the parsed text can exceed 5,000,000.
        /// </summary>
        public const int MaximumBytes = 5000000;

        private static XElement Connection(XNamespace ns)
        {
            // Each pair is a parameter name followed by its value.
            var parametreler = new[]
            {
                new[] { "server", "" },
                new[] { "database", "" },
                new[] { "useIntegratedSecurity", "False" },
                new[] { "read only", "1" },
                new[] { "generateConnectionHelper", "false" },
                new[] { "userid", "" },
                new[] { "password", "" }
            };

            return new XElement(ns + "Connection",
                new XAttribute("Name", "QuantumCompany"),
                new XAttribute("ProviderKey", "MSSqlServer"),
                new XElement(ns + "Parameters",
                    parametreler.Select(p => new XElement(ns + "Parameter",
                        new XAttribute("Name", p[0]),
                        new XAttribute("Value", p[1])))));
        }

        public static XDocument Read(byte[] bytes)
        {
            // Size is checked before any parsing, so a 5,000,001-byte input is rejected without
            // being read.
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumBytes)
                throw new ArgumentException("Dashboard XML boyutu 1–5.000.000 bayt olmalıdır.");

            using (var stream = new MemoryStream(bytes))
            {
                // A document that contains a DOCTYPE makes the parser throw, and with a null
                // resolver no external resource is fetched. Parse errors come out as XmlException,
                // not ArgumentException.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumBytes
                };

                using (var reader = XmlReader.Create(stream, settings))
                {
                    var document = XDocument.Load(reader);
                    // Sanitize may throw after the document has loaded, so a well-formed but
                    // unsupported dashboard still fails here.
                    Sanitize(document);
                    return document;
                }
            }
        }

        public static byte[] Normalize(byte[] bytes)
        {
            // The document is written without indentation and encoded as UTF-8; XDocument.ToString
            // leaves out the XML declaration.
            return Encoding.UTF8.GetBytes(Read(bytes).ToString(SaveOptions.DisableFormatting));
        }

        public static void PrepareForWeb(XDocument document)
        {
            Sanitize(document);

            // The matches are copied with ToArray because ReplaceWith changes the tree being
            // enumerated. Each Connection that Sanitize has just replaced is reduced again to a
            // name plus FromAppConfig=true.
            foreach (var connection in document.Descendants().Where(x => x.Name.LocalName == "Connection").ToArray())
            {
                connection.ReplaceWith(new XElement(connection.Name,
                    new XAttribute("Name", "QuantumCompany"),
                    new XAttribute("FromAppConfig", true)));
            }
        }

        /// <summary>
        /// Both roots must have content, and the template root must have direct DataSources and
        /// Parameters children. These names are matched without a namespace.
        /// </summary>
        public static void CustomerPresentation(XDocument draft, XDocument template)
        {
            var draftRoot = draft.Root;
            var templateRoot = template.Root;
            if (draftRoot == null || templateRoot == null)
                throw new ArgumentException("Cari dashboard kökü bulunamadı.");

            var templateDataSources = templateRoot.Element("DataSources");
            var templateParameters = templateRoot.Element("Parameters");
            if (templateDataSources == null || templateParameters == null)
                throw new ArgumentException("Cari dashboard kaynak alanları bulunamadı.");

            // The template's data sources are deep-copied, so the template document stays
            // unchanged.
            var yeniDataSources = new XElement(templateDataSources);
            var draftDataSources = draftRoot.Element("DataSources");

            foreach (var kaynak in yeniDataSources.Elements("SqlDataSource"))
            {
                var component = kaynak.Attribute("ComponentName");
                // SingleOrDefault throws if two draft SqlDataSource elements share a
                // ComponentName. Convert.ToString on an XAttribute gives name="value", and both
                // sides have the same name, so this compares the values.
                var eslesen = draftDataSources == null
                    ? null
                    : draftDataSources.Elements("SqlDataSource").SingleOrDefault(x =>
                        component != null
                        && x.Attribute("ComponentName") != null
                        && Convert.ToString(x.Attribute("ComponentName")) == Convert.ToString(component));
                var hesaplananAlanlar = eslesen == null ? null : eslesen.Element("CalculatedFields");

                // When a draft source matches, its CalculatedFields take the place of the
                // template's, or remove them if the draft has none. When nothing matches, the
                // template's fields stay.
                if (eslesen != null)
                {
                    kaynak.Elements("CalculatedFields").Remove();
                    if (hesaplananAlanlar != null)
                        kaynak.Add(new XElement(hesaplananAlanlar));
                }
            }

            // The draft's DataSources and Parameters are swapped for the template's versions and
            // appended at the end of the root. A draft with no DataSources still receives the
            // copy.
            draftRoot.Elements("DataSources").Remove();
            draftRoot.Add(yeniDataSources);
            draftRoot.Elements("Parameters").Remove();
            draftRoot.Add(new XElement(templateParameters));
        }

        public static void Sanitize(XDocument document)
        {
            // Only the root's local name is checked, so a Dashboard root in any namespace passes.
            if (document.Root == null || document.Root.Name.LocalName != "Dashboard")
                throw new ArgumentException("Geçerli bir DevExpress Dashboard XML seçin.");

            document.Root.Elements().Where(x => x.Name.LocalName == "DataConnections").Remove();

            // Under DataSources only SqlDataSource, FederationDataSource, or a DataSource whose
            // single child element is DataProvider is allowed. For example, a DataSource that
            // holds a DataProvider and one more child is rejected.
            bool desteklenmeyenKaynakVar = document.Root.Elements()
                .Where(x => x.Name.LocalName == "DataSources")
                .SelectMany(x => x.Elements())
                .Any(x => x.Name.LocalName != "SqlDataSource"
                    && x.Name.LocalName != "FederationDataSource"
                    && !(x.Name.LocalName == "DataSource"
                        && x.Elements().Count() == 1
                        && x.Elements().First().Name.LocalName == "DataProvider"));
            if (desteklenmeyenKaynakVar)
                throw new ArgumentException("Bu dashboard veri kaynağı için webde güvenli veri kaynağı adaptörü bulunmuyor.");

            foreach (var provider in document.Descendants().Where(x => x.Name.LocalName == "DataProvider"))
            {
                // Whatever connection string the file held is overwritten with this fixed local
                // string, which has a 1-second timeout.
                provider.SetAttributeValue("DataConnection",
                    "XpoProvider=MSSqlServer;Data Source=127.0.0.1,1;Initial Catalog=not-connected;User ID=;Password=;Connect Timeout=1");
            }

            // These kinds are searched for across the whole tree, not only under DataSources. The
            // changes made before this throw remain in the document.
            var hariciKaynaklar = new[] { "ObjectDataSource", "JsonDataSource", "ExcelDataSource", "OlapDataSource" };
            if (document.Descendants().Any(x => hariciKaynaklar.Contains(x.Name.LocalName)))
                throw new ArgumentException("Bu dashboard harici/nesne veri kaynağı kullanıyor; webde güvenli veri kaynağı adaptörü bulunmuyor.");

            if (document.Descendants().Any(x => x.Name.LocalName == "Query"
                && x.Attributes("Type").Any(a => a.Value == "StoredProcQuery")))
                throw new ArgumentException("Dashboard stored procedure sorgusunun salt okuma davranışı doğrulanmadan çalıştırılamaz.");

            foreach (var connection in document.Descendants().Where(x => x.Name.LocalName == "Connection").ToArray())
            {
                connection.ReplaceWith(Connection(connection.Name.Namespace));
            }

            foreach (var kaynak in document.Descendants().Where(x => x.Name.LocalName == "SqlDataSource"))
            {
                if (!kaynak.Elements().Any(x => x.Name.LocalName == "Connection"))
                    kaynak.Add(Connection(kaynak.Name.Namespace));
            }

            foreach (var kaynak in document.Descendants().Where(x => x.Name.LocalName == "SqlDataSource"))
            {
                var secenekler = kaynak.Elements().FirstOrDefault(x => x.Name.LocalName == "ConnectionOptions");
                if (secenekler == null)
                {
                    secenekler = new XElement(kaynak.Name.Namespace + "ConnectionOptions");
                    kaynak.Add(secenekler);
                }
                // The 600-second timeout overrides any value already in the file.
                secenekler.SetAttributeValue("DbCommandTimeout", 600);
            }

            foreach (var parametre in document.Root.Elements()
                .Where(x => x.Name.LocalName == "Parameters")
                .SelectMany(x => x.Elements()))
            {
                // The name is compared with spaces removed and in lower case. "Sirket Kodu"
                // becomes "sirketkodu" and is hidden, and "Company" is hidden. "Company Code"
                // becomes "companycode" and is not hidden, and a parameter without a Name is not
                // hidden.
                string ad = parametre.Attributes("Name")
                    .Select(a => a.Value.Replace(" ", "").ToLowerInvariant())
                    .FirstOrDefault() ?? "";
                if (ad.Contains("sirket") || ad == "company")
                    parametre.SetAttributeValue("Visible", false);
            }

            // These attributes are removed from any element at any depth. They are collected first
            // because Remove changes the tree.
            var gizliAlanlar = new[] { "ConnectionString", "Password", "UserName", "ServerName", "DatabaseName" };
            foreach (var attribute in document.Descendants().Attributes()
                .Where(a => gizliAlanlar.Contains(a.Name.LocalName)).ToArray())
            {
                attribute.Remove();
            }

            Presentation(document);
        }

        public static string Caption(string text)
        {
            // Matches are exact and case-sensitive, and any other text is returned unchanged. No
            // output appears in any input list, so applying the method again gives the same text.
            if (new[] { "Plasiyer", "S.Tems (Plasiyer)", "Satış Temsilcisi (Plasiyer)", "Satış Temsilcisi" }.Contains(text))
                return "Satış Tems(Plasiyer)";
            if (new[] { "Plasiyer Adı", "PlasiyerAdi", "Plasiyer Adi" }.Contains(text))
                return "Satış Tems(Plasiyer) Adı";
            if (new[] { "Plasiyer Kodu", "PlasiyerKodu" }.Contains(text))
                return "Satış Tems(Plasiyer) Kodu";
            if (text == "CariPlasiyer")
                return "Cari Satış Tems(Plasiyer) Adı";
            if (text == "BelgePlasiyer")
                return "Belge Satış Tems(Plasiyer) Adı";
            return text;
        }

        public static void Presentation(XDocument document)
        {
            // Presentation reads document.Root without checking it; Sanitize has already checked
            // the root before calling it.
            document.Root.SetAttributeValue("CurrencyCulture", "tr-TR");

            foreach (var item in document.Descendants().Where(x => x.Parent != null
                && x.Parent.Name.LocalName == "DataItems"
                && (x.Name.LocalName == "Measure" || x.Name.LocalName == "Dimension")))
            {
                // Measures and dimensions directly under DataItems get a NumericFormat if they
                // lack one. The FormatType of an existing format is kept, and only precision and
                // grouping are forced.
                var format = item.Elements().FirstOrDefault(x => x.Name.LocalName == "NumericFormat");
                if (format == null)
                {
                    format = new XElement(item.Name.Namespace + "NumericFormat",
                        new XAttribute("FormatType", "Number"),
                        new XAttribute("Unit", "Ones"));
                    item.Add(format);
                }
                format.SetAttributeValue("Precision", 2);
                format.SetAttributeValue("IncludeGroupSeparator", true);
            }

            // Covers every element whose name ends in NumericFormat, including those just added.
            // Only the AbsoluteVariation kind also has its type and unit forced.
            foreach (var format in document.Descendants().Where(x => x.Name.LocalName.EndsWith("NumericFormat", StringComparison.Ordinal)))
            {
                format.SetAttributeValue("Precision", 2);
                format.SetAttributeValue("IncludeGroupSeparator", true);
                if (format.Name.LocalName == "AbsoluteVariationNumericFormat")
                {
                    format.SetAttributeValue("FormatType", "Number");
                    format.SetAttributeValue("Unit", "Ones");
                }
            }

            // Caption and Title attributes are mapped anywhere, but Name only on direct children
            // of DataItems. For example, Name="Plasiyer Kodu" becomes "Satış Tems(Plasiyer) Kodu".
            foreach (var attribute in document.Descendants().Attributes().Where(a =>
                a.Name.LocalName == "Caption"
                || a.Name.LocalName == "Title"
                || (a.Parent != null && a.Parent.Parent != null
                    && a.Parent.Parent.Name.LocalName == "DataItems"
                    && a.Name.LocalName == "Name")).ToArray())
            {
                attribute.Value = Caption(attribute.Value);
            }
        }
    }
}
