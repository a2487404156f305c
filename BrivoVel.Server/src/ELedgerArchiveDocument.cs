/*
 * Validates an uploaded e-ledger ZIP against its own file name and the selected company, keeps the
 * raw bytes with a SHA-256 hash, and later extracts and renders the main XML as HTML. Read parses
 * the archive name with ParseName and checks every entry's path and name against it. It then
 * streams each XML entry through ValidateXml, using the restricted reader from Reader. Xml reopens
 * the stored Content to pull out the entry recorded in XmlName. Render runs that XML through the
 * XSLT template named by Name.Template and injects page styles into the result.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace BrivoVel.Server;

internal sealed record ELedgerArchiveDocument(ELedgerArchiveName Name, string FileName, string XmlName, string Hash, byte[] Content)
{
	/// <summary>
	/// Limit on the compressed ZIP; the summed uncompressed entry lengths may reach eight times
	/// this, 512 MiB.
	/// </summary>
	internal const long MaxZip = 64L * 1024 * 1024;
	/// <summary>
	/// Per-entry uncompressed limit, also passed to the reader as MaxCharactersInDocument.
	/// </summary>
	internal const long MaxXml = 256L * 1024 * 1024;
	private const string Edefter = "http://www.edefter.gov.tr";
	private const string Cor = "http://www.xbrl.org/int/gl/cor/2006-10-25";
	private const string Xbrli = "http://www.xbrl.org/2003/instance";
	internal static ELedgerArchiveName ParseName(string name, string extension = "zip")
	{
		// Captures an optional GIB- prefix, a 10- or 11-digit tax number, a six-digit period, a
		// kind code and a part number with an optional four-digit suffix, so
		// "1234567890-202401-Y-000001.zip" matches with no prefix; the extension is spliced into
		// the pattern unescaped.
		var match = Regex.Match(name, $"^(?<gib>GIB-)?(?<tax>[0-9]{{10,11}})-(?<period>[0-9]{{6}})-(?<kind>Y|K|DR|YB|KB)-(?<part>[0-9]{{6}}(?:-[0-9]{{4}})?)\\.{extension}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		// The length cap is checked after matching, so a well-formed name over 240 characters is
		// still rejected.
		if (!match.Success || name.Length > 240) throw new ArgumentException("Dosya adı desteklenen e-Defter biçiminde değil: " + name);
		var value = match.Groups["period"].Value;
		// Appending a day turns the period into a full date, so "202402" passes while "202413"
		// fails.
		if (!DateOnly.TryParseExact(value + "01", "yyyyMMdd", out _)) throw new ArgumentException("Dosya dönem bilgisi geçersiz.");
		var kind = match.Groups["kind"].Value.ToUpperInvariant();
		var balance = match.Groups["gib"].Success;
		// The prefix flag is only accepted together with the YB or KB kinds.
		if (balance && kind is not "YB" and not "KB") throw new ArgumentException("GIB- öneki yalnız berat dosyalarında kullanılabilir.");
		return new(match.Groups["tax"].Value, value, match.Groups["part"].Value, kind, balance, Path.GetFileNameWithoutExtension(name).ToUpperInvariant());
	}
	internal static XmlReader Reader(Stream stream) => XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXml, IgnoreWhitespace = true });
	internal static ELedgerArchiveDocument Read(string fileName, byte[] bytes, string companyTax, bool allowForeignCompany = false)
	{
		var name = ParseName(fileName);
		// The trimmed company tax number must equal the one in the file name unless
		// allowForeignCompany is set.
		if (!allowForeignCompany && companyTax.Trim() != name.TaxNumber) throw new ArgumentException("Dosyanın VKN/TCKN bilgisi seçili şirkete ait değil.");
		if (bytes.Length == 0 || bytes.Length > MaxZip) throw new ArgumentException("ZIP dosyası boş veya 64 MiB sınırını aşıyor.");
		try
		{
			using var stream = new MemoryStream(bytes, false);
			using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
			// Requires between 1 and 32 entries and sums the declared uncompressed lengths before
			// anything is opened.
			if (zip.Entries.Count is > 32 or 0 || zip.Entries.Sum(e => e.Length) > MaxZip * 8) throw new ArgumentException("ZIP açılmış içerik sınırını aşıyor.");
			// Name of the main XML, e.g. "...-Y-000001.zip" becomes "...-Y-000001.xml"; it is
			// compared against each entry's bare name.
			var expected = Path.ChangeExtension(fileName, "xml"); ZipArchiveEntry? selected = null;
			// Bare names are compared case-insensitively, so "a/X.xml" and "b/x.XML" count as
			// duplicates.
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var entry in zip.Entries)
			{
				if (entry.FullName.EndsWith('/')) continue;
				// Empty, "." or ".." segments are all rejected, which also rules out a leading
				// slash or "a//b".
				if (entry.FullName.Contains('\\') || entry.FullName.Split('/').Any(p => p is ".." or "." or "") || !names.Add(entry.Name)) throw new ArgumentException("ZIP içindeki dosya yolu veya tekrarlanan dosya adı geçersiz.");
				// XSLT entries are allowed through without being parsed.
				if (entry.Name.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase)) continue;
				if (!entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("ZIP içinde desteklenmeyen dosya var: " + entry.Name);
				var document = ParseName(entry.Name, "xml");
				// Tax number, period, part and prefix flag must match exactly. The kind may differ
				// only when the prefix flag is off and the pairing is YB archive with Y document
				// or KB with K, so "-YB-" may contain "-Y-" XML.
				if (document.TaxNumber != name.TaxNumber || document.Period != name.Period || document.Part != name.Part || document.Approved != name.Approved || (document.Kind != name.Kind && (name.Approved || (name.Kind != "YB" || document.Kind != "Y") && (name.Kind != "KB" || document.Kind != "K")))) throw new ArgumentException("ZIP içeriği dosya adıyla aynı belge kümesine ait değil.");
				if (entry.Length > MaxXml) throw new ArgumentException("XML 256 MiB sınırını aşıyor.");
				// Every XML entry is fully validated, not only the one later selected.
				using var xml = entry.Open(); ValidateXml(xml, document);
				if (entry.Name.Equals(expected, StringComparison.OrdinalIgnoreCase)) selected = entry;
			}
			if (selected == null) throw new ArgumentException("ZIP içinde dosya adıyla eşleşen esas XML bulunamadı.");
			// The hash covers the whole ZIP and is uppercase hex; XmlName keeps the entry's full
			// path for GetEntry.
			return new(name, fileName, selected.FullName, Convert.ToHexString(SHA256.HashData(bytes)), bytes);
		}
		catch (InvalidDataException) { throw new ArgumentException("ZIP dosyasının sıkıştırması geçersiz."); }
		catch (XmlException) { throw new ArgumentException("XML geçersiz veya dış kaynak/DTD içeriyor."); }
	}
	private static void ValidateXml(Stream stream, ELedgerArchiveName name)
	{
		using var reader = Reader(stream);
		reader.MoveToContent();
		// YB and KB use a "berat" root, DR uses "defterraporu", and all other kinds use "defter".
		var root = name.Kind is "YB" or "KB" ? "berat" : name.Kind == "DR" ? "defterraporu" : "defter";
		if (reader.NamespaceURI != Edefter || reader.LocalName != root) throw new ArgumentException("XML kökü dosya türüyle eşleşmiyor.");
		XElement? info = null; var identifiers = new List<string>();
		while (reader.Read())
		{
			if (reader.NodeType != XmlNodeType.Element) continue;
			// The subtree is loaded before the duplicate check, so a second documentInfo is fully
			// read and then rejected.
			if (reader.NamespaceURI == Cor && reader.LocalName == "documentInfo") { using var sub = reader.ReadSubtree(); var element = XElement.Load(sub); if (info != null) throw new ArgumentException("XML birden fazla belge bilgisi içeriyor."); info = element; continue; }
			// Every identifier is collected so that a single mismatching one fails the document.
			if (reader.NamespaceURI == Xbrli && reader.LocalName == "identifier") { using var sub = reader.ReadSubtree(); identifiers.Add(XElement.Load(sub).Value.Trim()); }
		}
		XNamespace cor = Cor;
		var kind = name.Kind switch { "Y" or "YB" => "journal", "K" or "KB" => "ledger", _ => "trialbalance" };
		// A missing documentInfo makes the comparison fail here, so info is non-null in the loop
		// below.
		if (info?.Element(cor + "entriesType")?.Value != kind || identifiers.Count == 0 || identifiers.Any(t => t != name.TaxNumber)) throw new ArgumentException("XML belge türü veya VKN/TCKN dosya adıyla eşleşmiyor.");
		// Both start and end dates must fall in the period's month, e.g. 2024-01-01 and 2024-01-31
		// for "202401".
		foreach (var tag in new[] { "periodCoveredStart", "periodCoveredEnd" }) { if (!DateOnly.TryParseExact(info.Element(cor + tag)?.Value, "yyyy-MM-dd", out var date) || date.ToString("yyyyMM") != name.Period) throw new ArgumentException("XML dönemi dosya adıyla eşleşmiyor."); }
	}
	internal byte[] Xml()
	{
		using var stream = new MemoryStream(Content, false);
		using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
		// Relies on Read having confirmed that this entry exists.
		using var entry = zip.GetEntry(XmlName)!.Open();
		using var output = new MemoryStream();
		entry.CopyTo(output);
		return output.ToArray();
	}
	internal string Render(string templateRoot)
	{
		var transform = new XslCompiledTransform();
		using var template = File.OpenRead(Path.Combine(templateRoot, Name.Template));
		using var templateReader = Reader(template);
		// The template goes through the same restricted reader, and these settings turn off the
		// document() function and embedded scripts.
		transform.Load(templateReader, new XsltSettings(false, false), null);
		using var inputStream = new MemoryStream(Xml(), false);
		using var input = Reader(inputStream);
		using var output = new StringWriter();
		// The writer is disposed before the text is read, so all output is flushed.
		using (var writer = XmlWriter.Create(output, transform.OutputSettings)) transform.Transform(input, null, writer);
		// Every "</head>" in the output, matched case-insensitively, is replaced with this style
		// block; output without one is returned unchanged. The block fits the page to A4 and, for
		// printing, drops the on-screen sheet framing.
		return output.ToString().Replace("</head>", """
				<style data-quantum-ledger-page>
				@page { size: A4 portrait; margin: 8mm; }
				html { background: #e6e9ed; }
				body { box-sizing: border-box; width: 210mm !important; min-height: 297mm; margin: 12px auto !important; padding: 8mm; background: white; box-shadow: 0 1px 6px #0003; overflow-wrap: anywhere; }
				table { max-width: 100%; } td, th { overflow-wrap: anywhere; }
				table[cellpadding="5"] th, table[cellpadding="5"] td { padding: 3px; }
				table[cellpadding="5"] th:first-child { width: 85px !important; white-space: nowrap; }
				table[cellpadding="5"] td[style*="text-align:right"] { white-space: nowrap; }
				table[cellpadding="5"]:has(tr > td:nth-child(6)) { table-layout: fixed; }
				table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(1), table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(4) { width: 18%; }
				table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(2), table[cellpadding="5"]:has(tr > td:nth-child(6)) tr > td:nth-child(5) { width: 2%; }
				table[style*="font-size:12pt"] { font-size: 8pt !important; }
				table[style*="font-size:12pt"] td { padding: 3px !important; }
				table[style*="font-size:12pt"] tr:nth-child(n+3) > td:not(:nth-child(2)) { white-space: nowrap; }
				body > div > div > div[style*="margin-bottom:50px"] { margin-bottom: 18px !important; }
				img { max-width: 100%; }
				@media print {
				 html { background: white; }
				 body { width: auto !important; min-height: 0; margin: 0 !important; padding: 0; box-shadow: none; }
				 thead { display: table-header-group; } tr { break-inside: avoid; }
				 div[style*="border-color:#aca899"] { font-size: 8pt; break-inside: avoid; overflow: visible !important; }
				 div[style*="text-align:center"]:has(+ p + div[style*="border-color:#aca899"]), div[style*="text-align:center"]:has(+ div[style*="border-color:#aca899"]) { break-after: avoid; }
				}
				</style></head>
				""", StringComparison.OrdinalIgnoreCase);
	}
}
