/*
 * Keeps a company's number templates in a SQL table chosen by mode, and calls a SOAP
 * reconciliation service. NumberTemplateStore reads all of the company's template rows, and locks
 * them when a transaction is given. Save, Delete and Defaults each open a serializable transaction
 * on the shared connection, then read, check, write, audit and commit in that order. The
 * connection must already be open, and it can hold only one of these transactions at a time.
 * OnlineMutabakatSoap wraps a method call with its credentials, an optional guid and an optional
 * payload in a SOAP envelope, posts it, and returns the method's Result element or throws.
 */
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using BrivoVel.Application;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml;
using System.Xml.Linq;
using JsonSerializer = System.Text.Json.JsonSerializer;

#pragma warning disable ASP0000

namespace BrivoVel.Server;
sealed class NumberTemplateStore(SqlConnection c, string company, int timeout)
{
    readonly SqlConnection connection = c;
    readonly string company = company;
    readonly int timeout = timeout;

    /// <summary>
    /// Returns every row of the company, ordered by module, operation and ID. The table name from
    /// NumberTemplateRules.Table is spliced into the text, while the company is a parameter. With a
    /// transaction, UPDLOCK and HOLDLOCK keep the read rows and range locked until commit, so no
    /// concurrent save can slip in between a check and the write that follows it.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> List(string mode, SqlTransaction? tx, CancellationToken ct)
        => SqlRowReader.Read(connection, tx, $"SELECT ID id,ModulNo,Islemtipi,Aciklama,Onek,No,Uzunluk,BolumKodu,KullaniciId FROM dbo.{NumberTemplateRules.Table(mode)} {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company ORDER BY ModulNo,Islemtipi,ID", timeout, ct, ("@company", company));
    internal async Task<Dictionary<string, object?>> Row(string mode, int id, SqlTransaction? tx, CancellationToken ct)
    {
        var rows = await List(mode, tx, ct);
        // An id that is not among this company's rows is reported as access denied, not as not
        // found.
        return rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == id) ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Optimistic concurrency check: the row's current version must equal the version the client
    /// last read, otherwise it fails with status 409.
    /// </summary>
    internal static void Version(Dictionary<string, object?> row, string expected)
    {
        if (CardRecordValues.Version(row) != expected)
        {
            throw new CardRuleException("Şablon veya sayacı değişti. Listeyi yenileyin.", 409);
        }
    }
    internal async Task<int> Save(NumberTemplateSave input, int user, string userName, CancellationToken ct)
    {
        var values = NumberTemplateRules.Values(input, company);
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var rows = await List(input.Mode, tx, ct);
        var current = rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == input.Id);
        // Id 0 means a new record. A positive Id must exist for this company and must still carry
        // the client's version.
        if (input.Id > 0)
        {
            if (current is null)
            {
                throw new ErpAccessDeniedException();
            }
            Version(current, input.Version);
        }
        // The duplicate check runs only in standard mode, and only on insert or when the operation
        // type changes. For an edit, any other row with the same module and operation conflicts.
        // For an insert, a row conflicts only if it has no department or the same one, with a null
        // input counted as empty. For example, adding module 3, operation 5, department "A" passes
        // beside a 3/5 row for "B", but fails beside a 3/5 row with no department.
        if (input.Mode == "standard" && (input.Id == 0 || Convert.ToInt32(current!["Islemtipi"]) != input.Operation)
            && rows.Any(r => Convert.ToInt32(r["id"]) != input.Id && Convert.ToInt32(r["ModulNo"]) == input.Module
                && Convert.ToInt32(r["Islemtipi"]) == input.Operation && (input.Id > 0 || r["BolumKodu"] is null or DBNull || Convert.ToString(r["BolumKodu"]) == (input.Department ?? ""))))
        {
            throw new CardRuleException("Bu işlem tipine ait kayıtlı bir şablon var. Lütfen kontrol edin.");
        }
        // Column metadata is read inside the same transaction. Validate checks the values against
        // it, and the last flag marks an insert.
        var schema = await SqlRecordSchema.Read(connection, tx, NumberTemplateRules.Table(input.Mode), timeout, ct);
        SqlRecordSchema.Validate(schema, values, input.Id == 0);
        // Inserts when Id is 0 and updates that ID otherwise. It returns the record's ID, which
        // the audit entry needs for a new row.
        var id = await SqlRecordWriter.Write(connection, tx, NumberTemplateRules.Table(input.Mode), "ID", input.Id, values, timeout, ct);
        await Audit(tx, id, user, userName, "Numara şablonu kaydet", input.Id == 0, ct);
        await tx.CommitAsync(ct);
        return id;
    }
    /// <summary>
    /// Logs in the caller's transaction, so the entry commits or rolls back together with the
    /// change. The added and deleted flags mark the kind of change.
    /// </summary>
    internal Task Audit(SqlTransaction tx, int id, int user, string name, string description, bool added, CancellationToken ct, bool deleted = false) => ErpBusinessLog.Write(connection, tx, timeout, company, user, name,
        99, 4, id, description, added, ct, deleted);
    internal async Task Delete(NumberTemplateCommand input, int user, string name, CancellationToken ct)
    {
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // The rows are read and locked, and the version checked, before anything is deleted.
        Version(await Row(input.Mode, input.Id, tx, ct), input.Version);
        using var q = new SqlCommand("DELETE dbo." + NumberTemplateRules.Table(input.Mode) + " WHERE ID=@id AND SirketKodu=@company", connection, tx)
        { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", input.Id); q.Parameters.AddWithValue("@company", company);
        // Exactly one row must be removed. If the throw happens, the transaction is disposed
        // without a commit, so nothing is kept.
        var changed = await q.ExecuteNonQueryAsync(ct); if (changed != 1) throw new CardRuleException("Şablon silinemedi.", 409);
        await Audit(tx, input.Id, user, name, "Numara şablonu sil", false, ct, true);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Seeds standard templates from a JSON array of objects with module, operation, description,
    /// prefix, number and length. A module and operation pair with no row is inserted. An existing
    /// pair is overwritten only when reset is true. Because the list is ordered by ID within each
    /// pair, only the pair's lowest-ID row is matched.
    /// </summary>
    internal async Task Defaults(JsonElement defaults, bool reset, int user, string name, CancellationToken ct)
    {
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var rows = await List("standard", tx, ct);
        foreach (var item in defaults.EnumerateArray())
        {
            var module = item.GetProperty("module").GetInt32();
            var operation = item.GetProperty("operation").GetInt32();
            var existing = rows.FirstOrDefault(r => Convert.ToInt32(r["ModulNo"]) == module && Convert.ToInt32(r["Islemtipi"]) == operation);
            if (existing is null || reset)
            {
                var id = existing is null ? 0 : Convert.ToInt32(existing["id"]);
                // A missing property or a value of the wrong JSON kind throws here, and the whole
                // batch is left uncommitted.
                id = await SqlRecordWriter.Write(connection, tx, "NumaraSablonu", "ID", id, new()
                {
                    ["SirketKodu"] = company, ["ModulNo"] = module, ["Islemtipi"] = operation, ["Aciklama"] = item.GetProperty("description").GetString(),
                    ["Onek"] = item.GetProperty("prefix").GetString(), ["No"] = item.GetProperty("number").GetInt32(), ["Uzunluk"] = item.GetProperty("length").GetInt32()
                }, timeout, ct);
                await Audit(tx, id, user, name, "Standart numara şablonu oluştur", existing is null, ct);
            }
        }
        await tx.CommitAsync(ct);
    }
}
/// <summary>Builds reconciliation SOAP requests, sends them and validates the supplier's SOAP responses.</summary>
static class OnlineMutabakatSoap
{
    internal static readonly XNamespace Ns = "http://tempuri.org/", Soap = "http://schemas.xmlsoap.org/soap/envelope/", Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    internal const string Endpoint = "https://licensing.vendor.example/ReconciliationService.asmx";

    /// <summary>
    /// Builds the mutabakat element in schema field order. A field that is absent or null is
    /// skipped unless it is required. A required nullable field becomes xsi:nil. Any other required
    /// field gets a type default: "false" for s:boolean, "0" for s:int or s:decimal, and empty text
    /// otherwise. Values are written in XML Schema form: bytes as base64, dates with no time zone,
    /// booleans in lowercase, and other values in invariant culture.
    /// </summary>
    internal static XElement Payload(IReadOnlyList<Field> fields, Dictionary<string, object?> values)
    {
        var payload = new XElement(Ns + "mutabakat");
        foreach (var field in fields)
        {
            if (!values.TryGetValue(field.Name, out var value) || value is null)
            {
                if (field.Required)
                {
                    if (field.Nullable)
                    {
                        payload.Add(new XElement(Ns + field.Name, new XAttribute(Xsi + "nil", "true")));
                        continue;
                    }
                    value = field.Type == "s:boolean" ? "false" : field.Type is "s:int" or "s:decimal" ? "0" : "";
                }
                else continue;
            }
            payload.Add(new XElement(Ns + field.Name, value is byte[] b ? Convert.ToBase64String(b) : value is DateTime d
                ? XmlConvert.ToString(d, XmlDateTimeSerializationMode.Unspecified) : value is bool bo ? XmlConvert.ToString(bo) : value is decimal dec
                    ? XmlConvert.ToString(dec) : Convert.ToString(value, CultureInfo.InvariantCulture)));
        }
        return payload;
    }
    internal delegate Task<XElement> Sender(string method, string customer, string password, string? guid, Dictionary<string, object?>? values, CancellationToken ct);
    internal static async Task<XElement> Send(string method, string customer, string password, string? guid, Dictionary<string, object?>? values, CancellationToken ct)
    {
        var action = new XElement(Ns + method, new XElement(Ns + "MussteriNo", customer), new XElement(Ns + "Parola", password));
        if (guid is not null)
        {
            action.Add(new XElement(Ns + "GuidId", guid));
        }
        if (values is not null)
        {
            // The field schema is read from the Configuration folder on each call that carries
            // values. A missing file or bad JSON throws before any request is sent.
            var fields = JsonSerializer.Deserialize<Field[]>(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "online-soap-schema.json"), ct))!;
            action.Add(Payload(fields, values));
        }
        // Redirects are not followed, so a 3xx response counts as failure and ends in the 502
        // below. Each request may take at most 60 seconds.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", action)))
                .ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        // SOAP 1.1 requires the SOAPAction header, and it carries the namespace plus the method
        // name in quotes.
        request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + method + "\"");
        using var response = await client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new CardRuleException("Web mutabakat servisi yanıtı doğrulanamadı.", 502);
        }
        var text = await response.Content.ReadAsStringAsync(ct);
        using var textReader = new StringReader(text);
        // The parser prohibits DTDs, resolves no external entities, and caps the document at
        // 50331648 characters.
        using var reader = XmlReader.Create(textReader, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 50331648 });
        var document = XDocument.Load(reader);
        var body = document.Root?.Element(Soap + "Body");
        // A SOAP Fault means the service answered but rejected the call, so it maps to 409 rather
        // than 502.
        if (body?.Element(Soap + "Fault") is not null)
        {
            throw new CardRuleException("Web mutabakat servisi işlemi reddetti.", 409);
        }
        // The result is expected at Body, then the method name plus Response, then the method name
        // plus Result. If any step is missing, the answer is treated as unreadable.
        var result = body?.Element(Ns + method + "Response")?.Element(Ns + method + "Result");
        return result ?? throw new CardRuleException("Web mutabakat yanıtı okunamadı.", 502);
    }
    /// <summary>
    /// Type holds XML Schema names such as s:int, which Payload matches to pick defaults for
    /// required fields.
    /// </summary>
    internal sealed record Field(string Name, string Type, bool Required, bool Nullable);
}
sealed record OnlineMode(string Key, string Program, string Title, string FormKey, string Table);
