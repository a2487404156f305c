/*
 * Keeps custom Excel report functions and their parameter rows in SQL Server, and moves them to
 * and from an XML file. Visible rows belong to one company or have a blank company code. Read
 * builds a version string from the header row and all its parameter rows. Change compares that
 * version with the caller's inside a serializable transaction and rejects a stale edit with 409.
 * Save writes the header, replaces all parameter rows and logs, all in the caller's transaction.
 * The XML class exports the tuples Read returns and parses an export back into drafts for Import.
 */
using System.Collections;
using System.Data;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ExcelFunctionStore(Microsoft.Data.SqlClient.SqlConnection connection, string company,
	ErpIdentity actor, int timeout)
{
	const string Table = "ExcelReportEngineOzelFonksiyonlar";
	const string ParameterTable = "ExcelReportEngineOzelFonksiyonParametre";
	/// <summary>
	/// Matches rows for this company and rows whose SirketKodu is null, empty or only spaces, so
	/// shared functions appear for every company.
	/// </summary>
	const string Scope = "(SirketKodu=@company OR NULLIF(LTRIM(RTRIM(SirketKodu)),N'') IS NULL)";

	internal Task<List<Dictionary<string, object?>>> List(CancellationToken ct) => SqlRowReader.Read(connection, null,
		$"SELECT Id,Adi,Aciklama,Sorgu,Ekleyen,EklemeTarihi,Duzenleyen,DuzenlemeTarihi,SirketKodu,ListelemeFonksiyonu FROM dbo.{Table} WHERE {Scope} ORDER BY Id",
		timeout, ct, ("@company", company));

	/// <summary>
	/// When a transaction is given, UPDLOCK and HOLDLOCK keep the rows locked until commit, so no
	/// other writer can slip in between the version check and the write. A missing row and a row
	/// outside the company scope both raise ErpAccessDeniedException.
	/// </summary>
	internal async Task<(Dictionary<string, object?> Row,List<Dictionary<string, object?>> Parameters,string Version)>
		Read(int id,Microsoft.Data.SqlClient.SqlTransaction? transaction,CancellationToken ct)
	{
		var hint = transaction == null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
		var rows = await SqlRowReader.Read(connection, transaction,
			$"SELECT * FROM dbo.{Table}{hint} WHERE Id=@id AND {Scope}", timeout, ct, ("@id", id), ("@company", company));
		var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
		var parameters = await SqlRowReader.Read(connection, transaction,
			$"SELECT * FROM dbo.{ParameterTable}{hint} WHERE ExcelReportEngineOzelFonksiyonId=@id ORDER BY Id", timeout, ct,
			("@id", id));
		// Each parameter row's version is joined with "|" under an extra key before the header is
		// versioned, so the parameters feed into the one version string.
		var versions = new Dictionary<string, object?>(row) { ["__parameters"] =
			string.Join("|", parameters.Select(CardRecordValues.Version)) };
		var version = CardRecordValues.Version(versions);
		return (row, parameters, version);
	}

	internal async Task<int> Change(ExcelFunctionChange change, bool delete, CancellationToken ct)
	{
		// Id 0 means a new function and a negative id is always rejected. A delete needs an
		// existing id.
		if (change.Id < 0 || delete && change.Id == 0) throw new ArgumentException("Fonksiyon seçin.");
		using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(
			IsolationLevel.Serializable, ct);
		// Only existing ids are checked. On a mismatch the throw disposes the transaction before
		// commit, so nothing is written.
		if (change.Id > 0 && (await Read(change.Id, transaction, ct)).Version != change.Version)
			throw new CardRuleException("Fonksiyon değişti. Yeniden açın.", 409);
		// A delete skips Save entirely and reuses the given id.
		var saved = delete ? change.Id : await Save(change.Id, change.Draft, transaction, ct);
		if (delete)
		{
			// Child parameter rows are removed before their header row.
			await DeleteParameters(saved, transaction, ct);
			using (var command = new Microsoft.Data.SqlClient.SqlCommand(
				$"DELETE dbo.{Table} WHERE Id=@id", connection, transaction) { CommandTimeout = timeout })
			{
				command.Parameters.AddWithValue("@id", saved);
				await command.ExecuteNonQueryAsync(ct);
				await Log(saved, false, true, transaction, ct);
			}
		}
		await transaction.CommitAsync(ct);
		return saved;
	}

	/// <summary>
	/// Every draft is inserted as new, with its name kept as given rather than passed through
	/// ExcelFunctionRules.Name. One failing draft leaves the transaction uncommitted, so none of
	/// the drafts is kept.
	/// </summary>
	internal async Task<int> Import(IReadOnlyList<ExcelFunctionDraft> drafts, CancellationToken ct)
	{
		using var transaction = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(
			IsolationLevel.Serializable, ct);
		foreach (var draft in drafts) await Save(0, draft, transaction, ct, true);
		await transaction.CommitAsync(ct);
		return drafts.Count;
	}

	async Task<int> Save(int id, ExcelFunctionDraft draft,Microsoft.Data.SqlClient.SqlTransaction transaction,CancellationToken ct,
		bool preserveName = false)
	{
		if (draft == null) throw new ArgumentException("Fonksiyon bilgisi eksik.");
		var name = preserveName ? draft.Adi ?? "" : ExcelFunctionRules.Name(draft.Adi ?? "");
		var parameters = draft.Parameters ?? [];
		// The 500 limit counts every entry, including the unnamed ones that are dropped further
		// down.
		if (parameters.Length > 500 || parameters.Any(p => p == null)) throw new ArgumentException("Fonksiyon parametreleri geçersiz.");
		var values = new Dictionary<string, object?> {
			["Adi"] = name, ["Aciklama"] = draft.Aciklama, ["Sorgu"] = draft.Sorgu, ["Sorgu2"] = draft.Sorgu2,
			["Sorgu3"] = draft.Sorgu3, ["VeriTipi"] = draft.VeriTipi, ["DataMember"] = draft.DataMember,
			["ListelemeFonksiyonu"] = draft.ListelemeFonksiyonu };
		// Inserts fill the creator fields and edits fill the editor fields. DateTime.Now gives the
		// server's local time.
		values[id == 0 ? "Ekleyen" : "Duzenleyen"] = $"{actor.DisplayName} · Web App";
		values[id == 0 ? "EklemeTarihi" : "DuzenlemeTarihi"] = DateTime.Now;
		// The company code is set only on insert, so an edit never moves a function into another
		// company or out of shared scope.
		if (id == 0) values["SirketKodu"] = company;
		SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, transaction, Table, timeout, ct), values,
			id == 0);
		// This is captured before Write replaces id with the new key, because id is no longer 0
		// after an insert.
		var added = id == 0;
		id = await SqlRecordWriter.Write(connection, transaction, Table, "Id", id, values, timeout, ct);
		// The parameters are replaced in full: on an edit the old rows are deleted and every named
		// parameter is inserted again with a new Id.
		if (!added) await DeleteParameters(id, transaction, ct);
		var parameterSchema = await SqlRecordSchema.Read(connection, transaction, ParameterTable, timeout, ct);
		// Parameters with a null or empty Name are left out silently.
		foreach (var parameter in parameters.Where(p => p.Name != null && p.Name.Length > 0))
		{
			var parameterValues = new Dictionary<string, object?> {
				["ExcelReportEngineOzelFonksiyonId"] = id, ["Name"] = parameter.Name, ["Caption"] = parameter.Caption,
				["Type"] = parameter.Type, ["Deger"] = parameter.Deger, ["Zorunlu"] = parameter.Zorunlu,
				["SqlIcParametre"] = parameter.SqlIcParametre,
				["YardimAciklamasi"] = parameter.YardimAciklamasi };
			SqlRecordSchema.Validate(parameterSchema, parameterValues, true);
			await SqlRecordWriter.Write(connection, transaction, ParameterTable, "Id", 0, parameterValues, timeout, ct);
		}
		await Log(id, added, false, transaction, ct);
		return id;
	}

	async Task DeleteParameters(int id,Microsoft.Data.SqlClient.SqlTransaction transaction,CancellationToken ct)
	{
		using var command = new Microsoft.Data.SqlClient.SqlCommand(
			$"DELETE dbo.{ParameterTable} WHERE ExcelReportEngineOzelFonksiyonId=@id",
			connection, transaction) { CommandTimeout = timeout };
		command.Parameters.AddWithValue("@id", id);
		await command.ExecuteNonQueryAsync(ct);
	}

	/// <summary>
	/// The message depends on deleted. The numeric arguments are passed through as they are.
	/// </summary>
	Task Log(int id, bool added, bool deleted,Microsoft.Data.SqlClient.SqlTransaction transaction,CancellationToken ct) =>
		ErpBusinessLog.Write(connection, transaction, timeout, company, actor.Id, actor.DisplayName, 37, 2, id,
			deleted ? "Excel özel fonksiyonu silindi" : "Excel özel fonksiyonu kaydedildi", added, ct, deleted);
}

internal static class ExcelFunctionXml
{
	static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
	static readonly string[] HeaderFields = ["Id", "Adi", "Aciklama", "Sorgu", "Ekleyen", "EklemeTarihi", "Duzenleyen",
		"DuzenlemeTarihi", "DataMember", "Sorgu2", "Sorgu3", "VeriTipi", "SirketKodu", "ListelemeFonksiyonu"];
	static readonly string[] ParameterFields = ["Id", "ExcelReportEngineOzelFonksiyonId", "Name", "Caption", "YardimAciklamasi",
		"Type", "Deger", "Zorunlu", "SqlIcParametre"];
	const string Root = "ArrayOfExcelFonksiyonlarim";

	/// <summary>
	/// Each entry becomes an ExcelFonksiyonlarim element holding the header fields and a
	/// Parametreleri list; Version is not written. Entitize writes line breaks in text such as
	/// Sorgu as character references, so they are not normalized on reload. The stream is read only
	/// after the writer's using block, which flushes it.
	/// </summary>
	internal static byte[] Write(IEnumerable<(Dictionary<string, object?> Row,List<Dictionary<string, object?>> Parameters,string Version)> entries)
	{
		var document = new XDocument(new XElement(Root, new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
			entries.Select(e => new XElement("ExcelFonksiyonlarim",
				new XElement("ExcelFonksiyonu", Fields(e.Row, HeaderFields)),
				new XElement("Parametreleri", e.Parameters.Select(p =>
					new XElement("ExcelReportEngineOzelFonksiyonParametre", Fields(p, ParameterFields))))))));
		using var stream = new MemoryStream();
		using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true,
			NewLineHandling = NewLineHandling.Entitize })) document.Save(writer);
		return stream.ToArray();
	}

	/// <summary>
	/// Fields come out in the fixed order of the given array. A missing or null value is left out,
	/// except for the listed fields, which are written as empty elements with xsi:nil="true".
	/// </summary>
	static IEnumerable<XElement> Fields(Dictionary<string, object?> row, IEnumerable<string> fields)
	{
		foreach (var field in fields)
		{
			if (row.GetValueOrDefault(field) is { } value) yield return new XElement(field, value);
			else if (field is "EklemeTarihi" or "DuzenlemeTarihi" or "DataMember" or "ListelemeFonksiyonu"
				or "ExcelReportEngineOzelFonksiyonId" or "Zorunlu" or "SqlIcParametre")
				yield return new XElement(field, new XAttribute(Xsi + "nil", true));
		}
	}

	internal static ExcelFunctionDraft[] Read(string input)
	{
		// The input is refused before any parsing if it is blank or longer than 5,000,000
		// characters.
		if (string.IsNullOrWhiteSpace(input) || input.Length > 5_000_000) throw new ArgumentException(
			"Excel fonksiyon XML dosyası boş veya 5 MB sınırını aşıyor.");
		// DTDs are refused and no resolver is set, so no external entity or schema is fetched
		// while parsing.
		using var reader = XmlReader.Create(new StringReader(input), new XmlReaderSettings {
			DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5_000_000 });
		var root = XDocument.Load(reader).Root;
		// Root and entry names are compared without a namespace, so a namespaced root or any other
		// child element rejects the whole file.
		if (root?.Name != Root || root.Elements().Any(e => e.Name != "ExcelFonksiyonlarim"))
			throw new ArgumentException("Excel fonksiyon XML biçimi geçersiz.");
		// Taking 501 is enough to tell that the 500-entry limit is exceeded.
		var entries = root.Elements().Take(501).ToArray();
		if (entries.Length > 500) throw new ArgumentException("Bir XML dosyası en fazla 500 fonksiyon içerebilir.");
		return entries.Select(ReadEntry).ToArray();
	}

	static ExcelFunctionDraft ReadEntry(XElement entry)
	{
		var header = entry.Element("ExcelFonksiyonu") ?? throw new ArgumentException("XML fonksiyon başlığı eksik.");
		// A missing Parametreleri element gives null here, and Save treats null as an empty list.
		var parameters = entry.Element("Parametreleri")?.Elements().Select(p =>
		{
			if (p.Name != "ExcelReportEngineOzelFonksiyonParametre")
				throw new ArgumentException("XML parametre biçimi geçersiz.");
			return new ExcelFunctionParameter(Text(p, "Name"), Text(p, "Caption"), Text(p, "Type"),
				Text(p, "Deger"), Flag(p, "Zorunlu"), Flag(p, "SqlIcParametre"), Text(p, "YardimAciklamasi"));
		}).ToArray();
		// Header fields such as Id, SirketKodu and Ekleyen are ignored, so an import never carries
		// them over. DataMember and ListelemeFonksiyonu are read as flags.
		return new ExcelFunctionDraft(Text(header, "Adi"), Text(header, "Aciklama"), Text(header, "Sorgu"),
			Text(header, "Sorgu2"), Text(header, "Sorgu3"), Text(header, "VeriTipi"), Flag(header, "DataMember"),
			Flag(header, "ListelemeFonksiyonu"), parameters!);
	}

	/// <summary>
	/// Gives null when the element is missing or its xsi:nil is "true" or "1". Otherwise it gives
	/// the text, so an empty element such as &lt;Deger/&gt; gives "".
	/// </summary>
	static string? Text(XElement node, string field) =>
		node.Element(field) is { } element && (string?)element.Attribute(Xsi + "nil") is not "true" and not "1"
			? element.Value : null;
	/// <summary>
	/// Matching is exact and case-sensitive, so "True" and an empty element like &lt;Zorunlu/&gt;
	/// both throw. A missing or nil element gives null.
	/// </summary>
	static bool? Flag(XElement node, string field) => Text(node, field) switch { "true" or "1" => true,
		"false" or "0" => false, null => null, _ => throw new ArgumentException("XML onay alanı geçersiz.") };
}

internal sealed record ExcelReportNode(string Name,string Path,bool Folder,ExcelReportNode[]? Children);
internal sealed record ExcelReportOpen(string Scope,string Path,bool Calculate,int? Id=null,int? FolderId=null);
