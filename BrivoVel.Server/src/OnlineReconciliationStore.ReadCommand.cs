/*
 * Lists, opens, prepares, creates, sends and calls online reconciliation and survey records of one
 * company, keeping only what the caller's customer access allows. Every query goes through Rows,
 * using the connection and timeout held in fields, with an optional transaction. Writes go through
 * Write and Log in the other part of the class. Each change runs in one order: open a serializable
 * transaction, call authorize with it, re-read the record under update locks, and require that its
 * Version equals the one the client got from Open or Prepare. Only then are values written, the
 * step logged and the transaction committed. A Version is an HMAC over scope, company, access and
 * the value, keyed by a random key drawn once per process.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrivoVel.Server.Online;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class OnlineReconciliationStore {
    /// <summary>
    /// Every query and every transaction in the class runs on this one connection; the transactions
    /// are begun on it and passed back into Rows and Write.
    /// </summary>
    private readonly SqlConnection connection;
    private readonly string company;
    private readonly int userId;
    private readonly string userName;
    /// <summary>
    /// Compared with the Scope that each write or command input carries: a mismatch rejects the
    /// request, with 409 in Prepare, Send and Call and 400 in UpdateEmails and Create. It is also
    /// mixed into every Version.
    /// </summary>
    private readonly string scope;
    /// <summary>
    /// Customer filter used by CanCustomer and CanRecord: Unrestricted lets every row through,
    /// otherwise Codes, Departments and HiddenTypes decide.
    /// </summary>
    private readonly CustomerAccess access;
    /// <summary>
    /// Command timeout passed to every reader, schema read and writer.
    /// </summary>
    private readonly int timeout;

    /// <summary>
    /// The key is drawn once per process and never stored, so a version handed out before a restart
    /// no longer matches after it, and the client has to reopen the record.
    /// </summary>
    private static readonly byte[] versionKey = RandomNumberGenerator.GetBytes(32);

    public OnlineReconciliationStore(SqlConnection connection, string company, int user, string userName, string scope, CustomerAccess access, int timeout) {
        this.connection = connection;
        this.company = company;
        userId = user;
        this.userName = userName;
        this.scope = scope;
        this.access = access;
        this.timeout = timeout;
    }

    internal CustomerAccess Access => access;

    /// <summary>
    /// Runs sql with the given named parameters and returns the rows as column-name dictionaries; a
    /// null tx runs the statement outside any transaction. DELETE statements are sent through it as
    /// well, and their result is ignored.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, tx, sql, timeout, ct, args);

    /// <summary>
    /// Serializes an anonymous object of scope, company, access and value to JSON and hashes it
    /// with the process key. The same record read under another session or another access filter
    /// therefore yields another version. Callers must build value in the same shape at both ends,
    /// for example new { row, details } in Open and in Command.
    /// </summary>
    internal string Version(object value) =>
        Convert.ToHexString(HMACSHA256.HashData(versionKey, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { scope, company, access, value }))));

    /// <summary>
    /// A missing field or a null value gives "", so callers compare with "" instead of checking for
    /// null.
    /// </summary>
    internal static string Text(IReadOnlyDictionary<string, object?> row, string field) =>
        Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// A missing field or a null value counts as 0. A value that can't be converted, such as
    /// non-numeric text, throws.
    /// </summary>
    internal static decimal Number(IReadOnlyDictionary<string, object?> row, string field) =>
        Convert.ToDecimal(row.GetValueOrDefault(field) ?? 0, CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts a row dictionary or list into T by a Newtonsoft JSON round trip, so column names
    /// must match T's property names as Newtonsoft binds them.
    /// </summary>
    internal static T Dto<T>(object value) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(value))!;

    /// <summary>
    /// Formats with tr-TR culture and HTML-encodes; a null value gives "".
    /// </summary>
    internal static string Html(object? value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.GetCultureInfo("tr-TR"))) ?? "";

    /// <summary>
    /// A row passes when access is unrestricted, or when all of these hold: its YetkiKodu is empty
    /// or in Codes, its BolumKodu is empty or in Departments, and its Turu is not in HiddenTypes.
    /// Example: YetkiKodu "", BolumKodu "B1" with Departments {B1}, and Turu 2 with HiddenTypes {1}
    /// passes; the same row with Turu 1 fails. A missing Turu counts as 0.
    /// </summary>
    internal bool CanCustomer(Dictionary<string, object?> row) =>
        access.Unrestricted ||
        (Text(row, "YetkiKodu") == "" || access.Codes.Contains(Text(row, "YetkiKodu"))) &&
        (Text(row, "BolumKodu") == "" || access.Departments.Contains(Text(row, "BolumKodu"))) &&
        !access.HiddenTypes.Contains(Convert.ToInt16(row.GetValueOrDefault("Turu") ?? 0));

    /// <summary>
    /// Loads one customer of this company. Inside a transaction the row is held with UPDLOCK,
    /// HOLDLOCK until commit. A missing row and a row outside access raise the same access-denied
    /// error, so the caller can't tell the two apart.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Customer(int id, SqlTransaction? tx, CancellationToken ct) {
        var row = (await Rows(tx, "SELECT * FROM dbo.Cariler " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE CariId=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!CanCustomer(row)) throw new ErpAccessDeniedException();
        return row;
    }

    /// <summary>
    /// A reconciliation record is visible only when every customer row with its CariKodu in this
    /// company passes CanCustomer. A record with no CariKodu is hidden unless access is
    /// unrestricted. Inside a transaction HOLDLOCK keeps those customer rows unchanged until
    /// commit.
    /// </summary>
    private async Task<bool> CanRecord(Dictionary<string, object?> row, SqlTransaction? tx, CancellationToken ct) {
        if (access.Unrestricted) return true;
        if (string.IsNullOrEmpty(Text(row, "CariKodu"))) return false;
        var cards = await Rows(tx, "SELECT YetkiKodu,BolumKodu,Turu FROM dbo.Cariler " + (tx == null ? "" : "WITH(HOLDLOCK) ") + "WHERE Kodu=@code AND SirketKodu=@company", ct,
            ("@code", Text(row, "CariKodu")), ("@company", company));
        // All over an empty list is true, so the Count check is what hides a record whose code
        // matches no customer.
        return cards.Count > 0 && cards.All(CanCustomer);
    }

    /// <summary>
    /// Reads every record of the mode's table, selecting only columns that Public accepts, ordered
    /// by Id. For settings these are the Turu 0, 1 and 2 rows; for every other mode, the rows with
    /// this company's FirmaNo. Rows of modes other than settings and templates are dropped unless
    /// CanRecord passes. Each kept row is then given derived fields for its mode.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(string mode, CancellationToken ct) {
        var def = OnlineReconciliationCatalog.Mode(mode);
        var schema = await SqlRecordSchema.Read(connection, null, def.Table, timeout, ct);
        // An empty schema means the table does not exist, which is reported as 409 with the table
        // name.
        if (schema.Count == 0) {
            throw new CardRuleException("ERP E-Mutabakat tablosu bulunamadı: " + def.Table + ". ERP şema kurulumunu kontrol edin.", 409);
        }
        // Column names come from the live schema and are wrapped in brackets below. Columns that
        // Public rejects are not read here, so they can't appear in the list.
        var columns = schema.Select(c => Text(c, "name")).Where(OnlineReconciliationCatalog.Public).ToArray();
        var rows = await Rows(null, $"SELECT {string.Join(',', columns.Select(f => "[" + f + "]"))} FROM dbo.[{def.Table}] WHERE " +
            (mode == "settings" ? "Turu IN(0,1,2)" : "FirmaNo=@company") + " ORDER BY Id", ct, ("@company", company));
        var result = new List<Dictionary<string, object?>>();
        foreach (var row in rows) {
            // When access is restricted, CanRecord runs one customer query per row, so a list of n
            // rows costs n extra reads.
            if (mode is not ("settings" or "templates") && !await CanRecord(row, null, ct)) continue;
            if (mode == "survey") {
                // Copies the creation time under a second key. DurumKodu is derived from the
                // normalized TaskStatus together with DetailResult, YzDurumu and AramaQueryGuid,
                // through the shared survey rules.
                row["OlusturmaZamani"] = row.GetValueOrDefault("OlusturmaTarihi");
                row["DurumKodu"] = OnlineReconciliationRules.SurveyStatus(AramaMutabakatApiIstemcisi.TaskStatusNormalize(Text(row, "TaskStatus")),
                    Text(row, "DetailResult"), Text(row, "YzDurumu"), Text(row, "AramaQueryGuid"));
            }
            if (mode == "templates") {
                // One Questions query per template gives its question count.
                row["SoruSayisi"] = (await Questions(Convert.ToInt32(row["Id"]), null, ct)).Count;
            }
            if (mode is "customer" or "babs" or "other") {
                // OnayRedDurum -1 and 1 map to fixed captions, worded differently for other mode.
                // Null, 0 or any other value reads as Bekliyor.
                row["OnayRedDurumAciklama"] = Convert.ToInt32(row.GetValueOrDefault("OnayRedDurum") ?? 0) switch {
                    -1 => mode == "other" ? "Alacağı Bulunmaktadır.!" : "Mutabık Değiliz!",
                    1 => mode == "other" ? "Alacağı Bulunmamaktadır." : "Mutabıkız",
                    _ => "Bekliyor" };
            }
            foreach (var column in OnlineReconciliationCatalog.Columns(mode)) {
                if (column.Expression == null) continue;
                // Only an expression of the form [A] + [B] or [A] - [B] is evaluated; any other
                // expression leaves the field untouched. Example: "[Borc] - [Alacak]" with 150 and
                // 40 stores 110. If either column is null, the field becomes null instead of 0.
                var match = Regex.Match(column.Expression, @"^\s*\[([A-Za-z0-9_]+)\]\s*([-+])\s*\[([A-Za-z0-9_]+)\]\s*$");
                if (match.Success) {
                    row[column.Field] = row.GetValueOrDefault(match.Groups[1].Value) == null || row.GetValueOrDefault(match.Groups[3].Value) == null
                        ? null
                        : Number(row, match.Groups[1].Value) + (match.Groups[2].Value == "-" ? -1 : 1) * Number(row, match.Groups[3].Value);
                }
            }
            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Reads one record of the mode's table; inside a transaction it is held with UPDLOCK, HOLDLOCK
    /// until commit. For settings, a positive id is the row Id, and -1, -2 and 0 select the rows
    /// with Turu 0, 1 and 2. Every other mode needs a positive id and a row with this company's
    /// FirmaNo.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Record(string mode, int id, SqlTransaction? tx, CancellationToken ct) {
        if (mode == "settings" ? id < -2 : id <= 0) throw new CardRuleException("Kayıt kimliği geçersiz.", 400);
        var def = OnlineReconciliationCatalog.Mode(mode);
        // @type is sent with every query even when the WHERE clause does not use it. Id -1 gives
        // 0, -2 gives 1 and any other id gives 2, which is how id 0 reaches the Turu 2 row.
        var rows = await Rows(tx, "SELECT * FROM dbo.[" + def.Table + "] " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE " +
            (mode == "settings" ? (id > 0 ? "Id=@id" : "Turu=@type") : "Id=@id AND FirmaNo=@company"), ct,
            ("@id", id), ("@company", company), ("@type", id == -1 ? 0 : id == -2 ? 1 : 2));
        // For settings, more than one matching row is reported as 409 before SingleOrDefault would
        // throw.
        if (rows.Count > 1 && mode == "settings") throw new CardRuleException("Birden fazla Turu=2 parametre kaydı var; ERP tanımını düzeltin.", 409);
        // No row, including a row that belongs to another company, is 404.
        var row = rows.SingleOrDefault() ?? throw new CardRuleException("Kayıt bulunamadı veya kapsam dışında.", 404);
        // Settings and templates skip the customer check; every other mode must pass CanRecord
        // inside the same transaction.
        if (mode is not ("settings" or "templates") && !await CanRecord(row, tx, ct)) throw new ErpAccessDeniedException();
        return row;
    }

    /// <summary>
    /// Questions of a template, joined to the template so that only this company's templates yield
    /// rows, ordered by Sira and then Id.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Questions(int id, SqlTransaction? tx, CancellationToken ct) =>
        Rows(tx, "SELECT q.* FROM dbo.OnlineAnketSablonSoru q JOIN dbo.OnlineAnketSablon s ON s.Id=q.SablonId WHERE s.Id=@id AND s.FirmaNo=@company ORDER BY q.Sira,q.Id", ct,
            ("@id", id), ("@company", company));

    /// <summary>
    /// Child rows of a record for the given mode, each joined to its parent so that another
    /// company's id yields none. Modes without children get an empty list, which still becomes part
    /// of the Version.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Details(string mode, int id, SqlTransaction? tx, CancellationToken ct) => mode switch {
        "templates" => Questions(id, tx, ct),
        "survey" => Rows(tx, "SELECT a.* FROM dbo.OnlineAnketAramaCevap a JOIN dbo.OnlineAnketArama h ON h.Id=a.AramaId WHERE a.AramaId=@id AND h.FirmaNo=@company ORDER BY a.Id", ct,
            ("@id", id), ("@company", company)),
        "other" => Rows(tx, "SELECT d.* FROM dbo.OnlineButceHesapMutabakatiDetay d JOIN dbo.OnlineButceHesapMutabakati h ON h.Id=d.MutabakatId WHERE d.MutabakatId=@id AND h.FirmaNo=@company ORDER BY d.Id", ct,
            ("@id", id), ("@company", company)),
        _ => Task.FromResult(new List<Dictionary<string, object?>>()) };

    /// <summary>
    /// Returns the record's public values and its details, a version over both, and, for each
    /// secret field, only whether it holds a value. Save, Command, Send and Call later rebuild the
    /// same { row, details } shape and compare against this version.
    /// </summary>
    internal async Task<object> Open(string mode, int id, CancellationToken ct) {
        var row = await Record(mode, id, null, ct);
        // The details are read with the Id from the row. For settings this is the real row Id,
        // even when the caller passed -1, -2 or 0.
        var details = await Details(mode, Convert.ToInt32(row["Id"]), null, ct);
        return new {
            id = row["Id"], scope, version = Version(new { row, details }),
            values = row.Where(p => OnlineReconciliationCatalog.Public(p.Key)).ToDictionary(), details,
            secrets = OnlineReconciliationCatalog.Secrets.ToDictionary(k => k, k => !string.IsNullOrEmpty(Text(row, k))) };
    }

    /// <summary>
    /// Returns one stored file of a customer, babs or other record, after the access check in
    /// Record. kind selects the data column. Its name and type columns are that column plus Adi and
    /// Turu, except for approved, which has its own columns. The content type is application/pdf
    /// only when stored that way, otherwise application/octet-stream.
    /// </summary>
    internal async Task<(byte[] Data, string ContentType, string FileName)> File(string mode, int id, string kind, CancellationToken ct) {
        if (mode is not ("customer" or "babs" or "other")) throw new CardRuleException("Dosya modu geçersiz.", 400);
        var row = await Record(mode, id, null, ct);
        var column = kind switch {
            "statement" => "ExtreDosya",
            "approved" => "MutabakatDosyaOnayli",
            "document" => "MutabakatDosya",
            _ => throw new CardRuleException("Dosya türü geçersiz.", 400) };
        // A null, non-byte or empty column is 404.
        if (row.GetValueOrDefault(column) is not byte[] data || data.Length == 0) throw new CardRuleException("Kayıtlı dosya bulunmuyor.", 404);
        var nameColumn = kind == "approved" ? "MutabakatDosyaAdiOnayli" : column + "Adi";
        var typeColumn = kind == "approved" ? "MutabakatDosyaTuruOnayli" : column + "Turu";
        // Path.GetFileName keeps only the file part of the stored name; an empty result falls back
        // to Mutabakat.pdf.
        var fileName = Path.GetFileName(Text(row, nameColumn));
        return (data, Text(row, typeColumn) == "application/pdf" ? "application/pdf" : "application/octet-stream", fileName == "" ? "Mutabakat.pdf" : fileName);
    }

    /// <summary>
    /// Renders the reconciliation PDF for customer or babs; other modes are refused with 400. The
    /// table definitions are read from Configuration/online-report-schemas.json under
    /// online-&lt;mode&gt;. One row of fields is added to the member table, and the snapshot is
    /// rendered with the Configuration/Templates/online-&lt;mode&gt;.repx template.
    /// </summary>
    internal async Task<byte[]> Pdf(string mode, Dictionary<string, object?> row, SqlTransaction? tx, IReportRenderer renderer,
        CancellationToken ct) {
        if (mode is not ("customer" or "babs")) {
            throw new CardRuleException("Bu mutabakat türü için PDF tasarımı bulunmuyor.", 400);
        }
        var name = "online-" + mode;
        // A missing file, or a missing online-<mode> key in it, throws here before any field is
        // built.
        var schema = JsonSerializer.Deserialize<Dictionary<string, List<OnlineReportTable>>>(
            await System.IO.File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "online-report-schemas.json"), ct))![name];
        // Schema type Double becomes double, DateTime becomes dateTime and every other type
        // becomes string; every table starts with no rows.
        var tables = schema.Select(t => new ReportDataTable(t.Name,
            t.Columns.Select(c => new ReportDataColumn(c.Name, c.Type == "Double" ? "double" : c.Type == "DateTime" ? "dateTime" : "string")).ToArray(),
            new List<Dictionary<string, object?>>()))!.ToList();
        // The single fields row goes into DataTableBaBs for babs and into CariMutabakat for
        // customer.
        var member = mode == "babs" ? "DataTableBaBs" : "CariMutabakat";
        var fields = new Dictionary<string, object?>();
        if (mode == "babs") {
            // Ba and Bs amounts and counts come from the record's columns with the Mutabakat
            // prefix; for example, MutabakatBaTutar becomes field BaTutar.
            foreach (var n in new[] { "BaTutar", "BaAdet", "BsTutar", "BsAdet" }) {
                fields[n] = Number(row, "Mutabakat" + n);
            }
            fields["Vno"] = Text(row,"VergiNo"); fields["Tckno"] = Text(row,"TckNo"); fields["CariAdi"] = Text(row,"CariAdi");
            fields["ay"] = Text(row,"BaBsAy"); fields["Yil"] = Text(row,"BaBsYil");
            fields["MutabakatTarihi"] = row.GetValueOrDefault("MutabakatTarihi");
        } else {
            // Customer cards with the record's CariKodu. If any of them is outside access, the PDF
            // is refused. The first card by CariId supplies address, phones and codes; with no
            // card, the record's own address is used and the card fields are left blank.
            var cards = await Rows(tx, "SELECT * FROM dbo.Cariler WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariId", ct,("@company", company),("@code", Text(row, "CariKodu")));
            if (!cards.All(CanCustomer)) throw new ErpAccessDeniedException();
            var card = cards.FirstOrDefault();
            fields["CariKodu"] = Text(row,"CariKodu"); fields["CariAdi"] = Text(row,"CariAdi");
            fields["VNo"] = Text(row,"VergiNo"); fields["VDaire"] = Text(row,"VergiDairesi"); fields["TckNo"] = "";
            fields["Adres"] = card == null ? Text(row, "CariAdres") : Text(card, "Adres");
            // Bakiye is printed without sign; the direction goes into BorcAlacak below.
            fields["Bakiye"] = Math.Abs(Number(row, "MutabakatBakiye"));
            fields["Tarih"] = row.GetValueOrDefault("MutabakatTarihi"); fields["Plasiyer"] = "";
            fields["MutabakatId"] = Text(row,"Id"); fields["CariId"] = card == null ? "" : Text(card,"CariId");
            foreach (var n in new[] { "Il", "Ilce", "Tel1", "Tel2", "CepTel" }) fields[n] = card == null ? "" : Text(card, n);
            for (var i = 1; i <= 5; i++) fields["Kod" + i] = card == null ? "" : Text(card, "Ozelkod" + i);
            // Currency balance, in order of preference. First, a stored fixed-currency balance
            // with a three-letter code. Next, for a card whose DovizTuru is above 1, the code from
            // Dovizturleri and the summed foreign amounts of its movements. Otherwise fx stays the
            // TRY balance and the currency stays TRY.
            var fx = Number(row, "MutabakatBakiye"); var currency = "TRY";
            if (row.GetValueOrDefault("GuncelBakiyeDovizli") != null && Text(row, "GuncelBakiyeDovizTuru").Trim().Length == 3) {
                fx = Number(row, "GuncelBakiyeDovizli");
                currency = Text(row, "GuncelBakiyeDovizTuru").Trim().ToUpperInvariant();
            } else if (card != null && Number(card, "DovizTuru") > 1) {
                // Only a three-letter code switches the currency. Any other code leaves fx as the
                // TRY balance.
                var ids = await Rows(tx, "SELECT [MerkezBankasıKodu] Code FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct,("@id", card["DovizTuru"]));
                var code = ids.FirstOrDefault() is { } first ? Text(first, "Code").Trim().ToUpperInvariant() : "";
                if (code.Length == 3) {
                    currency = code;
                    // Debit movements add DovizTutar and credit movements subtract it, up to
                    // 23:59:59 on MutabakatTarihi, or on today when that is null. Example: debits
                    // of 500 and 200 with a credit of 300 give 400.
                    var balance = Rows(tx,
                        "SELECT SUM(CASE WHEN Borc>0 THEN ISNULL(DovizTutar,0) WHEN Alacak>0 THEN -ISNULL(DovizTutar,0) ELSE 0 END) Fx FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id AND Tarih<=@date", ct,
                        ("@company", company), ("@id", card["CariId"]),
                        ("@date", Convert.ToDateTime(row.GetValueOrDefault("MutabakatTarihi") ?? DateTime.Today).Date.AddHours(23).AddMinutes(59).AddSeconds(59)));
                    // An aggregate without GROUP BY always returns exactly one row, so Single
                    // holds.
                    fx = Number((await balance).Single(), "Fx");
                }
            }
            fields["DovizliBakiye"] = Math.Abs(fx);
            fields["DovizTuru"] = currency;
            // For TRY the sign of MutabakatBakiye decides, otherwise the sign of the foreign
            // balance: negative gives Alacak, zero or positive gives Borç.
            fields["BorcAlacak"] = ((currency == "TRY" ? Number(row, "MutabakatBakiye") : fx) < 0) ? "Alacak" : "Borç";
            // The per-currency table is added even when there is no card; it then has no rows.
            tables.Add(await CurrencyReport(row, card, tx, ct));
        }
        ((List<Dictionary<string, object?>>)tables.Single(t => t.Name == member).Rows).Add(fields);
        var snapshot = new ReportDataSnapshot("OnlineReconciliation", member, mode == "customer" ? "XtraReportHesapMutabakat" : "XtraReportMutabakat", tables);
        return await renderer.Render(await System.IO.File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", $"{name}.repx"), ct), snapshot, "pdf", 1, ct);
    }

    /// <summary>
    /// Builds the CariMutabakatDoviz table with one row per currency found in the card's movements
    /// up to BalanceEnd of the reconciliation date. Each row has foreign debit, credit and balance,
    /// the TRY sums, and the normal and hidden TRY balances. A null card gives an empty table with
    /// the same columns.
    /// </summary>
    private async Task<ReportDataTable> CurrencyReport(Dictionary<string, object?> row, Dictionary<string, object?>? card, SqlTransaction? tx, CancellationToken ct) {
        var columns = new List<ReportDataColumn> { new("CariKodu", "string"), new("DovizTuru", "string") };
        columns.AddRange(new[] { "DovizliBorc", "DovizliAlacak", "DovizliBakiye", "BorcTry", "AlacakTry", "BakiyeTry", "NormalBakiyeTry", "GizliBakiyeTry" }.Select(k => new ReportDataColumn(k, "double")));
        var items = new List<Dictionary<string, object?>>();
        if (card != null) {
            // A DovizTuru that is null or below 2 is grouped as currency 1. A credit row adds its
            // DovizTutar to FxCredit and subtracts it from FxBalance; any other row counts as a
            // debit. GizliBelge 0 or null goes to NormalBakiyeTry, and 1 to GizliBakiyeTry.
            var groups = await Rows(tx,
                "SELECT CASE WHEN ISNULL(h.DovizTuru,1)<2 THEN 1 ELSE h.DovizTuru END CurrencyId,\r\n" +
                "SUM(ISNULL(h.Borc,0)) BorcTry,SUM(ISNULL(h.Alacak,0)) AlacakTry,SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)) BakiyeTry,\r\n" +
                "SUM(CASE WHEN h.Alacak>0 THEN 0 ELSE ISNULL(h.DovizTutar,0) END) FxDebit,\r\n" +
                "SUM(CASE WHEN h.Alacak>0 THEN ISNULL(h.DovizTutar,0) ELSE 0 END) FxCredit,\r\n" +
                "SUM(CASE WHEN h.Alacak>0 THEN -ISNULL(h.DovizTutar,0) ELSE ISNULL(h.DovizTutar,0) END) FxBalance,\r\n" +
                "SUM(CASE WHEN ISNULL(h.GizliBelge,0)=0 THEN ISNULL(h.Borc,0)-ISNULL(h.Alacak,0) ELSE 0 END) NormalBakiyeTry,\r\n" +
                "SUM(CASE WHEN h.GizliBelge=1 THEN ISNULL(h.Borc,0)-ISNULL(h.Alacak,0) ELSE 0 END) GizliBakiyeTry\r\n" +
                "FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@id AND h.Tarih<=@end\r\n" +
                "GROUP BY CASE WHEN ISNULL(h.DovizTuru,1)<2 THEN 1 ELSE h.DovizTuru END ORDER BY CurrencyId", ct,
                ("@company", company), ("@id", card["CariId"]), ("@end", OnlineReconciliationRules.BalanceEnd(Convert.ToDateTime(row.GetValueOrDefault("MutabakatTarihi") ?? DateTime.Today))));
            var currencies = await Rows(tx, "SELECT DovizTuru,[MerkezBankasıKodu] Code FROM dbo.Dovizturleri", ct);
            foreach (var group in groups) {
                var id = Convert.ToInt32(group["CurrencyId"]);
                // Currency 1 prints as TRY, and its foreign columns repeat the TRY sums. Another
                // id takes its code from Dovizturleri; an id not found there, or an empty code,
                // prints as the number, so 7 shows as "7".
                var code = id < 2 ? "TRY" : Text(currencies.FirstOrDefault(c => Number(c, "DovizTuru") == id) ?? new(), "Code");
                if (code == "") code = id.ToString();
                var item = new Dictionary<string, object?> { ["CariKodu"] = Text(row, "CariKodu"), ["DovizTuru"] = code,
                    ["DovizliBorc"] = Number(group, id < 2 ? "BorcTry" : "FxDebit"),
                    ["DovizliAlacak"] = Number(group, id < 2 ? "AlacakTry" : "FxCredit"),
                    ["DovizliBakiye"] = Number(group, id < 2 ? "BakiyeTry" : "FxBalance") };
                foreach (var name in new[] { "BorcTry", "AlacakTry", "BakiyeTry", "NormalBakiyeTry", "GizliBakiyeTry" }) item[name] = Number(group, name);
                items.Add(item);
            }
        }
        return new("CariMutabakatDoviz", columns.ToArray(), items);
    }

    /// <summary>
    /// Lists the company's active customers that pass CanCustomer, with both e-mail fields and a
    /// Version per row. UpdateEmails re-reads the same column list under lock and compares the
    /// version, so the two SELECT lists must stay identical for versions to match.
    /// </summary>
    internal async Task<object> EmailBook(CancellationToken ct) {
        var rows = await Rows(null, "SELECT CariId,Kodu,Adi,Email,EmailBform,YetkiKodu,BolumKodu,Turu,Aktif FROM dbo.Cariler WHERE SirketKodu=@company AND Aktif=1 ORDER BY Kodu,CariId", ct, ("@company", company));
        return new { version = scope, rows = rows.Where(CanCustomer).Select(r => new { id = r["CariId"], code = r["Kodu"], name = r["Adi"], email = r["Email"], financial = r["EmailBform"], version = Version(r) }) };
    }

    /// <summary>
    /// Writes Email and EmailBform for the given customers in one serializable transaction. After
    /// authorize, each row is re-read with UPDLOCK, HOLDLOCK, access is checked, its Version is
    /// compared, and the values are written with audit columns and logged. A failure on any row
    /// disposes the transaction uncommitted, so either all rows change or none do.
    /// </summary>
    internal async Task UpdateEmails(string mode, OnlineEmailWrite input, Func<SqlTransaction, string, Task> authorize, CancellationToken ct) {
        // Rejected up front: a wrong scope, no rows, a null row, an Id of 0 or below, or the same
        // Id given twice.
        if (input.Scope != scope || input.Rows == null || input.Rows.Length == 0 || input.Rows.Any(r => r == null || r.Id <= 0)
            || input.Rows.Select(r => r.Id).Distinct().Count() != input.Rows.Length) {
            throw new CardRuleException("E-posta güncelleme isteği veya oturum geçersiz.", 400);
        }
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        await authorize(tx, "Duzenle");
        var schema = await SqlRecordSchema.Read(connection, tx, "Cariler", timeout, ct);
        foreach (var item in input.Rows) {
            var row = (await Rows(tx, "SELECT CariId,Kodu,Adi,Email,EmailBform,YetkiKodu,BolumKodu,Turu,Aktif FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct,
                ("@id", item.Id), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!CanCustomer(row)) throw new ErpAccessDeniedException();
            if (Version(row) != item.Version) throw new CardRuleException("Cari iletişim bilgileri değişti; listeyi yeniden açın.", 409);
            // A null e-mail is stored as empty text.
            var values = new Dictionary<string, object?> { ["Email"] = item.Email ?? "", ["EmailBform"] = item.EmailBform ?? "" };
            // The audit columns are added only when the Cariler schema has a column of that name.
            foreach (var a in new Dictionary<string, object?> { ["DuzeltenKullaniciId"] = userId, ["DuzeltenKullaniciAdiSoyadi"] = userName + " · Web App", ["DuzeltmeZamani"] = DateTime.Now }) {
                if (schema.Any(c => Text(c, "name") == a.Key)) values[a.Key] = a.Value;
            }
            SqlRecordSchema.Validate(schema, values, false);
            await SqlRecordWriter.Write(connection, tx, "Cariler", "CariId", item.Id, values, timeout, ct);
            // The log program number is the part after the first '-' of the mode's Program: a
            // Program of "X-12" logs 12, and a Program with no '-' or a non-numeric part throws.
            await ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 25, int.Parse(OnlineReconciliationCatalog.Mode(mode).Program.Split('-')[1]),
                item.Id, "E-Mutabakat cari e-posta adreslerini güncelle", false, ct, card: ErpBusinessLog.Card(row["Kodu"], row["Adi"]));
        }
        // Commits only after every row has been written and logged.
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Flattens other-mode records with their details. Each detail row is laid over a copy of its
    /// parent, with detail values winning on shared keys. Parents come from List, so access
    /// filtering applies, and a parent without details yields no rows.
    /// </summary>
    internal async Task<object> OtherDetails(CancellationToken ct) {
        var items = new List<Dictionary<string, object?>>();
        foreach (var parent in await List("other", ct)) {
            foreach (var detail in await Details("other", Convert.ToInt32(parent["Id"]), null, ct)) {
                var merged = new Dictionary<string, object?>(parent);
                foreach (var pair in detail) merged[pair.Key] = pair.Value;
                items.Add(merged);
            }
        }
        return new { version = scope, rows = items, columns = OnlineReconciliationCatalog.Columns("other-details") };
    }

    /// <summary>
    /// Reads a yyyy-MM-dd input value. A year before 1753, the SQL datetime lower bound, or the
    /// last day DateTime can hold is refused with 400 naming the key.
    /// </summary>
    private static DateTime Date(OnlineWrite input, string key) {
        if (!DateTime.TryParseExact(Value(input, key), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ||
            value.Year < 1753 || value.Date == DateTime.MaxValue.Date) {
            throw new CardRuleException("Geçerli " + key + " tarihi girin.", 400);
        }
        return value;
    }

    /// <summary>
    /// Computes the candidate targets outside any transaction and returns them with a Version over
    /// mode, input values and rows. Create rebuilds the candidates inside its own transaction from
    /// the same input and compares versions. Any change in balances, contacts or access between the
    /// two calls therefore fails with 409.
    /// </summary>
    internal async Task<object> Prepare(string mode, OnlineWrite input, CancellationToken ct) {
        if (input.Scope != scope) throw new CardRuleException("Oturum değişti.", 409);
        var rows = await Candidates(mode, input, null, ct);
        return new { scope, version = Version(new { mode, values = input.Values, rows }), rows, columns = OnlineReconciliationCatalog.TargetColumns(mode) };
    }

    /// <summary>
    /// Builds the rows a new record can be created for. The base is the company's customers that
    /// pass CanCustomer, active ones only except for babs. Contacts are loaded when the contacts
    /// flag is set, and always for survey. babs returns rows from the monthly Ba/Bs report. Other
    /// modes return one row per customer, plus one per sendable contact for customer and survey.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Candidates(string mode, OnlineWrite input, SqlTransaction? tx, CancellationToken ct) {
        if (mode is not ("customer" or "babs" or "other" or "survey")) throw new CardRuleException("Hedef seçim modu geçersiz.", 400);
        var rows = new List<Dictionary<string, object?>>();
        // Inside Create, HOLDLOCK keeps the rows read here from changing before commit, so the
        // compared version still describes what is written.
        var customers = await Rows(tx, "SELECT * FROM dbo.Cariler " + (tx == null ? "" : "WITH(HOLDLOCK) ") +
            "WHERE SirketKodu=@company " + (mode == "babs" ? "" : "AND Aktif=1 ") + "ORDER BY Kodu,CariId", ct, ("@company", company));
        customers = customers.Where(CanCustomer).ToList();
        var contacts = new List<Dictionary<string, object?>>();
        if (Flag(input, "contacts") || mode == "survey") {
            contacts = await Rows(tx, "SELECT RehberId,CariId,Kodu,Adi,Ilgili,Email,Tel1,CepTel,VarsayilanIletisim,OnlineMutabakatGonder,OnlineAnketGonder FROM dbo.Rehber " + (tx == null ? "" : "WITH(HOLDLOCK) ") + "WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY RehberId", ct, ("@company", company));
        }
        if (mode == "babs") {
            // month must be 1 to 12 and year 1753 to 9998. threshold is read with invariant
            // culture and is 0 when absent. Any other value is 400.
            if (!int.TryParse(Value(input, "month"), out var month) || month is < 1 or > 12 || !int.TryParse(Value(input, "year"), out var year) || year is < 1753 or > 9998 ||
                !decimal.TryParse(Value(input, "threshold", "0"), NumberStyles.Number, CultureInfo.InvariantCulture, out var threshold)) {
                throw new CardRuleException("Ay, yıl veya eşik geçersiz.", 400);
            }
            // A report row qualifies when BaTutar or BsTutar reaches the threshold. With threshold
            // 5000, Ba 6000 and Bs 0 qualifies, while Ba 4000 and Bs 3000 does not.
            var measures = await Rows(tx, "SELECT * FROM dbo.OnlineMutabakatReportBaBs WHERE SirketNo=@company AND Ay=@month AND Yil=@year AND (BaTutar>=@threshold OR BsTutar>=@threshold)", ct,
                ("@company", company), ("@month", month), ("@year", year), ("@threshold", threshold));
            foreach (var measure in measures) {
                // Two separate lookups among the accessible customers: one by Carikod, and one by
                // VergiNo together with TckNo. With restricted access both must be found, or the
                // report row is skipped. With unrestricted access the row is kept even without
                // them, then with CustomerId 0 and no e-mail or phone.
                var customer = customers.FirstOrDefault(c => Text(c, "Kodu") == Text(measure, "Carikod"));
                if (customer is null && !access.Unrestricted) continue;
                var code = customers.FirstOrDefault(c => Text(c, "VergiNo") == Text(measure, "VergiNo") && Text(c, "TckNo") == Text(measure, "TckNo"));
                if (code is null && !access.Unrestricted) continue;
                // CustomerId, e-mail and phone come from the tax-number match, which need not be
                // the same customer as the code match.
                rows.Add(new() { ["CustomerId"] = code?.GetValueOrDefault("CariId") ?? 0, ["ContactId"] = 0, ["CariKodu"] = Text(measure, "Carikod"), ["CariAdi"] = Text(measure, "CariAd"),
                    ["VergiNo"] = Text(measure, "VergiNo"), ["TckNo"] = Text(measure, "TckNo"), ["Email"] = code is null ? "" : Text(code, "EmailBform"),
                    ["Tel"] = code is null ? "" : Text(code, "Tel1"), ["BaTutar"] = Number(measure, "BaTutar"), ["BsTutar"] = Number(measure, "BsTutar"),
                    ["BaAdet"] = Number(measure, "BaAdet"), ["BsAdet"] = Number(measure, "BsAdet") });
            }
            // Adds the report's own key names as a second name for the same values.
            foreach (var row in rows) {
                row["Carikod"] = row["CariKodu"];
                row["CariAd"] = row["CariAdi"];
                row["CariId"] = row["CustomerId"];
            }
            foreach (var r in rows) { r["Carikod"] = r["CariKodu"]; r["CariAd"] = r["CariAdi"]; r["CariId"] = r["CustomerId"]; }
            return rows;
        }
        // Per-customer sums up to BalanceEnd of the date input. AllBalance covers every movement.
        // Balance and Fx cover only non-hidden movements when the normal flag is set, and all
        // movements otherwise. Fx adds DovizTutar of debit rows and subtracts it for credit rows.
        // Other modes skip the query, so their balances read as 0.
        var movements = mode == "customer" ? await Rows(tx,
            "SELECT CariId,SUM(ISNULL(Borc,0)-ISNULL(Alacak,0)) AllBalance,SUM(CASE WHEN @normal=0 OR ISNULL(GizliBelge,0)=0 THEN ISNULL(Borc,0)-ISNULL(Alacak,0) ELSE 0 END) Balance,SUM(CASE WHEN @normal=0 OR ISNULL(GizliBelge,0)=0 THEN CASE WHEN Borc>0 THEN ISNULL(DovizTutar,0) ELSE 0 END-CASE WHEN Alacak>0 THEN ISNULL(DovizTutar,0) ELSE 0 END ELSE 0 END) Fx FROM dbo.CariHareketleri " + (tx == null ? "" : "WITH(HOLDLOCK) ") +
            "WHERE SirketKodu=@company AND Tarih<=@end GROUP BY CariId", ct, ("@company", company), ("@end", OnlineReconciliationRules.BalanceEnd(Date(input, "date"))), ("@normal", Flag(input, "normal"))) : new();
        var currencies = mode == "customer" ? await Rows(tx, "SELECT DovizTuru,[MerkezBankasıKodu] Code FROM dbo.Dovizturleri", ct) : new();
        var reps = mode == "customer" ? await Rows(tx, "SELECT PlasiyerId,Kodu,Adi FROM dbo.Plasiyer WHERE SirketKodu=@company", ct, ("@company", company)) : new();
        foreach (var customer in customers) {
            var id = Convert.ToInt32(customer["CariId"]);
            // A customer without movements gets an empty dictionary, so its balances read as 0.
            // Grouping by CariId leaves at most one row per customer for SingleOrDefault.
            var m = movements.SingleOrDefault(r => Convert.ToInt32(r["CariId"]) == id) ?? new Dictionary<string, object?>();
            // The currency is matched on the DovizTuru text. A code that is not three letters,
            // including a missing one, shows as TRY.
            var currencyId = currencies.FirstOrDefault(r => Text(r, "DovizTuru") == Text(customer, "DovizTuru")) ?? new Dictionary<string, object?>();
            var currency = Text(currencyId, "Code").Trim().ToUpperInvariant();
            if (currency.Length != 3) currency = "TRY";
            // DovizliBakiye is the Fx sum only for a customer whose DovizTuru is above 1,
            // otherwise the TRY Balance. DovizTuruKilitli is true only for a stored true bool.
            var row = new Dictionary<string, object?> { ["CustomerId"] = id, ["ContactId"] = 0, ["Kaynak"] = "Cari",
                ["CariKodu"] = Text(customer, "Kodu"), ["CariAdi"] = Text(customer, "Adi"), ["Email"] = Text(customer, "Email"),
                ["Tel"] = Text(customer, "Tel1"), ["CepTel"] = Text(customer, "CepTel"), ["CariAdres"] = Text(customer, "Adres"), ["VergiNo"] = Text(customer, "VergiNo"),
                ["VergiDairesi"] = Text(customer, "VergiDaire"), ["TckNo"] = Text(customer, "TckNo"), ["Tutar"] = Number(m, "Balance"),
                ["DovizliBakiye"] = Number(customer, "DovizTuru") > 1 ? Number(m, "Fx") : Number(m, "Balance"),
                ["DovizTuruYazi"] = currency,
                ["DovizTuruKilitli"] = customer.GetValueOrDefault("DovizTuruKilitli") is bool b && b };
            // The same values are stored again under second key names, and Bakiye carries the
            // unfiltered AllBalance, unlike Tutar.
            row["CariId"] = id;
            row["RehberId"] = 0;
            row["CariAdresi"] = row["CariAdres"];
            row["CITY"] = Text(customer, "Il");
            row["TOWN"] = Text(customer, "Ilce");
            row["Bakiye"] = Number(m, "AllBalance");
            foreach (var name in new[] { "Aktif", "AltGrupKodu", "Fax", "GrupKodu", "IlceKodu", "Ilgili", "IlKodu", "Latide", "Not1", "Not2", "Risklimit", "SiparisRiskLimit", "Tel2", "Tel3", "Turu", "Twitter", "Facebook", "Efatura", "EfaturaGbEtiketi", "EfaturaPkEtiketi", "DovizTuru", "OdemeKodu", "EIrsaliye", "EIrsaliyeGbEtiketi", "EIrsaliyePkEtiketi" }) row[name] = customer.GetValueOrDefault(name);
            for (var i = 1; i <= 5; i++) row["Kod" + i] = Text(customer, "Ozelkod" + i);
            // Turu 0, 1 and 2 get their labels; any other value gives "".
            row["TurAdi"] = Number(customer, "Turu") switch { 0 => "Alıcı+Satıcı", 1 => "Alıcı", 2 => "Satıcı", _ => "" };
            var rep = reps.FirstOrDefault(p => Number(p, "PlasiyerId") == Number(customer, "PlasiyerId"));
            row["Plasiyeri"] = rep == null ? "" : Text(rep, "Kodu");
            row["SatisTemsilcisi"] = rep == null ? "" : Text(rep, "Adi");
            // Day numbers 1 to 7 map to the weekday names from Monday to Sunday. Any other number,
            // including 0 or a missing value, gives Belirsiz.
            foreach (var key in new[] { "RutGunu", "SevkGunu", "BildirimGunu" }) row[key] = Number(customer, key) switch { 1 => "Pazartesi", 2 => "Salı", 3 => "Çarşamba", 4 => "Perşembe", 5 => "Cuma", 6 => "Cumartesi", 7 => "Pazar", _ => "Belirsiz" };
            var all = contacts.Where(p => Convert.ToInt32(p.GetValueOrDefault("CariId") ?? 0) == id).ToArray();
            // The default contact is the first one flagged VarsayilanIletisim. In customer mode, a
            // non-blank e-mail on it replaces the customer's, and its name is appended to CariAdi.
            var main = all.FirstOrDefault(p => p.GetValueOrDefault("VarsayilanIletisim") is bool b && b);
            if (mode == "customer" && main != null && !string.IsNullOrWhiteSpace(Text(main, "Email"))) {
                row["Email"] = Text(main, "Email");
                row["CariAdi"] = Text(customer, "Adi") + " / " + Text(main, "Adi");
            }
            rows.Add(row);
            // Every contact whose send flag for the mode is not false (null counts as sendable)
            // becomes a copy of the customer row, with its own ContactId and RehberId and its name
            // after the customer's. Non-blank contact Email, CepTel and Tel1 replace the row's
            // values. A blank contact e-mail keeps the row's, which may already be the default
            // contact's.
            if (mode is "customer" or "survey") foreach (var contact in all.Where(p => p.GetValueOrDefault(mode == "survey" ? "OnlineAnketGonder" : "OnlineMutabakatGonder") is not bool sendable || sendable)) {
                var copy = new Dictionary<string, object?>(row) { ["KisiAdi"] = Text(contact, "Adi") };
                copy["ContactId"] = contact["RehberId"];
                copy["RehberId"] = contact["RehberId"];
                copy["Kaynak"] = "Kişi";
                copy["CariAdi"] = Text(customer, "Adi") + " / " + Text(contact, "Adi");
                foreach (var name in new[] { "Email", "CepTel" }) if (!string.IsNullOrWhiteSpace(Text(contact, name))) copy[name] = contact[name];
                if (!string.IsNullOrWhiteSpace(Text(contact, "Tel1"))) copy["Tel"] = contact["Tel1"];
                rows.Add(copy);
            }
        }
        return rows;
    }

    /// <summary>
    /// Creates one record per selected target in a serializable transaction. After authorize, the
    /// candidates are rebuilt under locks and their version must equal the one from Prepare. Each
    /// target must match exactly one candidate, or access is denied. Returns the new Ids in target
    /// order; any failure rolls back all of them.
    /// </summary>
    internal async Task<int[]> Create(string mode, OnlineWrite input, Func<SqlTransaction, string, Task> authorize, CancellationToken ct) {
        // Only new records: Id must be 0 and at least one target must be given.
        if (input.Id != 0 || input.Scope != scope || input.Targets == null || input.Targets.Length == 0) throw new CardRuleException("Cari veya kişi seçin.", 400);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        await authorize(tx, "Ekle");
        var rows = await Candidates(mode, input, tx, ct);
        if (Version(new { mode, values = input.Values, rows }) != input.Version) throw new CardRuleException("Hedefler veya bakiyeler değişti; listeyi yeniden hazırlayın.", 409);
        var ids = new List<int>(); var questions = Array.Empty<BrivoVel.Server.Online.OnlineAnketSoruDto>(); var template = 0;
        if (mode == "survey") {
            // A survey needs an active template whose questions pass validation, checked before
            // any record is written.
            if (!int.TryParse(Value(input, "template"), out template) || template <= 0) throw new CardRuleException("Anket şablonu seçin.", 400);
            var record = await Record("templates", template, tx, ct);
            if (record.GetValueOrDefault("Aktif") is not bool active || !active) throw new CardRuleException("Aktif şablon seçin.", 400);
            questions = Dto<BrivoVel.Server.Online.OnlineAnketSoruDto[]>(await Questions(template, tx, ct));
            var badQuestions = BrivoVel.Server.Online.OnlineAnketSema.SorulariDogrula(questions);
            if (badQuestions != null) throw new CardRuleException(badQuestions, 400);
        }
        foreach (var target in input.Targets) {
            // A target matches a candidate by CustomerId and ContactId, and by CariKodu when it
            // gives a code. No match is access denied, and two matches make SingleOrDefault throw.
            var row = rows.SingleOrDefault(r => Convert.ToInt32(r["CustomerId"]) == target.CustomerId && Convert.ToInt32(r["ContactId"]) == target.ContactId && (target.Code == null || Text(r, "CariKodu") == target.Code)) ?? throw new ErpAccessDeniedException();
            var values = new Dictionary<string, object?> { ["FirmaNo"] = company, ["CariKodu"] = Text(row, "CariKodu"), ["CariAdi"] = Text(row, "CariAdi") };
            if (mode == "survey") {
                // The phone is the target's, else the candidate's CepTel, else its Tel, converted
                // to E.164. An empty result is 400 naming the customer code.
                var phone = BrivoVel.Server.Online.AramaMutabakatApiIstemcisi.TelefonaE164(target.Phone ?? (!string.IsNullOrWhiteSpace(Text(row, "CepTel")) ? Text(row, "CepTel") : Text(row, "Tel")));
                if (string.IsNullOrEmpty(phone)) throw new CardRuleException(Text(row, "CariKodu") + ": geçerli telefon girin.", 400);
                values["CariId"] = target.CustomerId;
                values["SablonId"] = template;
                var templateRecord = await Record("templates", template, tx, ct);
                values["AnketAdi"] = Text(templateRecord, "Adi");
                values["Telefon"] = phone;
                // The normalized question list is stored as JSON on the call record, and Call
                // later reads the questions from there.
                values["SorularJson"] = Newtonsoft.Json.JsonConvert.SerializeObject(BrivoVel.Server.Online.OnlineAnketSema.SorulariNormalizeEt(questions));
                values["OlusturmaTarihi"] = DateTime.Now;
                values["Olusturan"] = userName + " · Web App";
                values["YzDurumu"] = "Taslak";
            } else {
                // babs records are dated today, and customer and other records take the date
                // input. expires is required in all three, so a bad value is 400.
                values["MutabakatTarihi"] = mode == "babs" ? DateTime.Today : Date(input, "date");
                values["SonYanitlamaZamani"] = Date(input, "expires");
                values["Email"] = target.Email ?? Text(row, "Email");
                values["VergiNo"] = mode == "other" ? "" : Text(row, "VergiNo");
                // A new record starts unlocked, with an empty mail key and OnayRedDurum 0, which
                // List shows as Bekliyor.
                values["Kilitlendi"] = false; values["MutabakatMailKey"] = ""; values["OnayRedDurum"] = (short)0; values["EmailAciklama"] = Value(input, "note");
                if (mode != "other") {
                    values["Tel"] = Text(row, "Tel"); values["MailIleMutabakatIste"] = Flag(input, "mailOnly");
                    values["MutabakatDosyaZorunlu"] = Flag(input, "requireFile"); values["MutabikDegilseExtreZorunlu"] = Flag(input, "requireStatement");
                }
                if (mode == "customer") {
                    values["MutabakatBakiye"] = Number(row, "Tutar");
                    values["CariAdres"] = Text(row, "CariAdres");
                    values["VergiDairesi"] = Text(row, "VergiDairesi");
                    values["MutabakatTelNo"] = target.Phone ?? (!string.IsNullOrWhiteSpace(Text(row,"CepTel")) ? Text(row,"CepTel") : Text(row,"Tel"));
                    // Only for a customer with a locked currency are the foreign balance and its
                    // code stored. Pdf and Call then use them in place of the TRY balance.
                    values["GuncelBakiyeDovizli"] = row["DovizTuruKilitli"] is bool fixedCurrency && fixedCurrency ? row["DovizliBakiye"] : null;
                    values["GuncelBakiyeDovizTuru"] = row["DovizTuruKilitli"] is bool lockedCurrency && lockedCurrency ? row["DovizTuruYazi"] : null;
                }
                if (mode == "babs") {
                    values["TckNo"] = Text(row, "TckNo");
                    // A record without VergiNo stores the TckNo there, with a TckNo: prefix.
                    if (Text(row, "VergiNo") == "") values["VergiNo"] = "TckNo:" + Text(row, "TckNo");
                    // Month name in tr-TR, upper-cased with Turkish casing rules; the check action
                    // in ApplyCommand turns it back into a number through
                    // OnlineReconciliationRules.Month.
                    values["BaBsAy"] = CultureInfo.GetCultureInfo("tr-TR").DateTimeFormat.GetMonthName(int.Parse(Value(input, "month")))
                        .ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
                    values["BaBsYil"] = Value(input, "year");
                    foreach (var n in new[] { "BaAdet", "BaTutar", "BsAdet", "BsTutar" }) values["Mutabakat" + n] = Number(row, n);
                }
            }
            // Id 0 makes Write insert and return the new Id.
            var id = await Write(tx, OnlineReconciliationCatalog.Mode(mode).Table, 0, values, ct);
            ids.Add(id);
            if (mode == "survey") {
                // The survey gets an ExternalReference built from company and the new Id, plus one
                // empty answer row per question.
                await Write(tx, "OnlineAnketArama", id, new Dictionary<string, object?> { ["ExternalReference"] = BrivoVel.Server.Online.AramaMutabakatApiIstemcisi.AnketExternalReferenceOlustur(company, id) }, ct);
                await SaveAnswers(id, new List<BrivoVel.Server.Online.AramaAnketCevabi>(), questions.ToList(), tx, ct);
            }
            // Each non-blank category becomes a detail row of the other record.
            if (mode == "other") foreach (var category in (input.Categories ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s))) {
                await Write(tx, "OnlineButceHesapMutabakatiDetay", 0, new Dictionary<string,object?>{["MutabakatId"]=id,["Kategori"]=category}, ct);
            }
            // Logged as added, without the row.
            await Log(tx, mode, id, "Yeni", true, false, null, ct);
        }
        await tx.CommitAsync(ct);
        return ids.ToArray();
    }

    /// <summary>
    /// The reconciliation and survey call settings stand in the Turu 2 row, which Record reads as
    /// id 0, as the settings test does.
    /// </summary>
    private async Task<OnlineMutabakatParametreleri> Parameters(SqlTransaction? tx, CancellationToken ct) => Dto<OnlineMutabakatParametreleri>(await Record("settings", 0, tx, ct));

    /// <summary>
    /// mail-send mails the record from the settings' mail server: customer and Ba/Bs with the
    /// reconciliation PDF, which is kept as the record's document, and the reply link unless the
    /// record asks for a reply by mail. web-send puts the record on the web reconciliation service
    /// and web-result reads its answer back. A failed send is noted in MailHatasi; one whose outcome
    /// is unknown goes through Uncertain, and the next send of that record needs ConfirmUncertain.
    /// </summary>
    internal async Task<object> Send(string mode, OnlineCommand input, IReportRenderer renderer, Func<SqlTransaction, string, Task> authorize, CancellationToken ct) {
        if (mode is not ("customer" or "babs" or "other")) throw new CardRuleException("Gönderim modu geçersiz.", 400);
        if (input.Id <= 0) throw new CardRuleException("Kayıt kimliği geçersiz.", 400);
        if (input.Scope != scope) throw new CardRuleException("Oturum değişti.", 409);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        await authorize(tx, "Duzenle");
        var row = await Record(mode, input.Id, tx, ct);
        var details = await Details(mode, input.Id, tx, ct);
        if (Version(new { row, details }) != input.Version) throw new CardRuleException("Kayıt değişti; yeniden açın.", 409);
        // A record whose MailHatasi starts with the text that Uncertain writes is only sent again
        // when ConfirmUncertain is set.
        if (Text(row, "MailHatasi").StartsWith("Gönderim sonucu belirsiz", StringComparison.Ordinal) && !input.ConfirmUncertain)
            throw new CardRuleException("Önceki gönderimin sonucu belirsiz. Yeniden göndermek için ayrıca onaylayın.", 409);
        var p = await Parameters(tx, ct);
        var table = OnlineReconciliationCatalog.Mode(mode).Table;
        // Only the columns the record's table holds are written, as the three tables differ.
        var values = new Dictionary<string, object?>(); void Set(string key, object? value) { if (row.ContainsKey(key)) values[key] = value; }
        // The PDF is rendered before anything is sent, for customer and babs except web-result;
        // other gets none. A render failure throws outside the try block, so the transaction is
        // not committed and nothing is noted on the record.
        var pdf = mode == "other" || input.Action == "web-result" ? null : await Pdf(mode, row, tx, renderer, ct);
        try {
            if (input.Action == "mail-send") {
                // Mail server, a numeric port and a sender address must all be set, or the send is
                // 400.
                if (string.IsNullOrWhiteSpace(p.MailServer) || !int.TryParse(p.MailPort, out var port) || string.IsNullOrWhiteSpace(p.MailAdresi))
                    throw new CardRuleException("E-posta sunucusu, portu ve adresi parametrelerde tanımlı olmalı.", 400);
                var recipients = ReportMailTransport.Parse(Text(row, "Email"));
                // An existing mail key is reused, so a repeated send carries the same key in its
                // link. Otherwise a new one is 16 random bytes in hex, 32 characters.
                var key = Text(row, "MutabakatMailKey"); if (key == "") key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                // The body holds the mode's base text, then the customer line, the balance or
                // Ba/Bs figures, the note, the reply deadline and the reply link.
                var body = new StringBuilder((mode == "customer" ? p.MailYaziAna : mode == "babs" ? p.MailYaziAnaBaBs : p.MailYaziButce) ?? "");
                body.AppendLine().AppendLine().AppendLine("Cari: " + Text(row, "CariKodu") + " - " + Text(row, "CariAdi"));
                // The balance prints unsigned in tr-TR format with its direction: MutabakatBakiye
                // -1234.5 prints as 1.234,50 TL Alacak.
                if (mode == "customer") body.AppendLine("Bakiye: " + Math.Abs(Number(row, "MutabakatBakiye")).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL " + (Number(row, "MutabakatBakiye") < 0 ? "Alacak" : "Borç"));
                if (mode == "babs") body.AppendLine(Text(row, "BaBsAy") + " " + Text(row, "BaBsYil") + " · Ba: " + Number(row, "MutabakatBaAdet") + " adet " + Number(row, "MutabakatBaTutar").ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL · Bs: " + Number(row, "MutabakatBsAdet") + " adet " + Number(row, "MutabakatBsTutar").ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL");
                if (Text(row, "EmailAciklama") != "") body.AppendLine(Text(row, "EmailAciklama"));
                if (row.GetValueOrDefault("SonYanitlamaZamani") is DateTime last) body.AppendLine("Son yanıtlama tarihi: " + last.ToString("dd.MM.yyyy"));
                // The link is left out when the record asks for a reply by mail or no
                // reconciliation address is set. key is appended with & when the address already
                // has a query string, else with ?.
                if (row.GetValueOrDefault("MailIleMutabakatIste") is not true && !string.IsNullOrWhiteSpace(p.MutabakatAdresi))
                    body.AppendLine("Mutabakat bağlantısı: " + p.MutabakatAdresi.Trim() + (p.MutabakatAdresi.Contains('?') ? "&" : "?") + "key=" + key);
                var smtp = new ReportSmtpSettings { Host = p.MailServer.Trim(), Port = port, Ssl = p.MailSsl == true, From = p.MailAdresi.Trim(), User = p.MailKullaniciAdi ?? "",
                    Password = p.MailParola ?? "", Bcc = p.MailBcc ?? "", DefaultCredentials = p.UseDefaultCreadential == true };
                var subject = (string.IsNullOrWhiteSpace(p.FirmaUnvani) ? "" : p.FirmaUnvani.Trim() + " · ") + OnlineReconciliationCatalog.Mode(mode).Title.Replace(" Online", "");
                var transport = new ReportMailTransport(null, null);
                // With a PDF, all recipients share one mail with the attachment. Without one, each
                // recipient gets a separate text mail.
                if (pdf != null) await transport.SendAttachments(smtp, recipients, subject, body.ToString(), [new ReportMailAttachment("Mutabakat.pdf", pdf, "pdf")], ct);
                else foreach (var recipient in recipients) await transport.SendText(smtp, recipient, subject, body.ToString(), ct);
                // Set keeps only columns that the record's row holds. The send counter goes up by
                // one from its stored value, with null counting as 0.
                Set("MutabakatMailKey", key); Set("MailgonderimSayisi", (int)Number(row, "MailgonderimSayisi") + 1); Set("MutabakatGonderimTuru", "E-posta");
            } else if (input.Action is "web-send" or "web-result") {
                if (string.IsNullOrWhiteSpace(p.WebKullaniciAdi)) throw new CardRuleException("Web mutabakat kullanıcı bilgileri parametrelerde tanımlı olmalı.", 400);
                if (input.Action == "web-send") {
                    // The web payload is the whole row plus the company title, with the new PDF,
                    // or for other the stored document, as MutabakatDosya.
                    var payload = new Dictionary<string, object?>(row) { ["MutabakatDosya"] = pdf ?? row.GetValueOrDefault("MutabakatDosya"), ["FirmaUnvani"] = p.FirmaUnvani };
                    // An empty id from the service is a 502, which the catch below records as a
                    // failed send.
                    var guid = (await OnlineMutabakatSoap.Send("MutabakatGonder", p.WebKullaniciAdi, p.WebParola ?? "", null, payload, ct)).Value.Trim();
                    if (guid == "") throw new CardRuleException("Web mutabakat yanıtı okunamadı.", 502);
                    Set("WebGlobalId", guid); Set("WebeGonderildi", true); Set("MutabakatGonderimTuru", "Web");
                } else {
                    if (Text(row, "WebGlobalId") == "") throw new CardRuleException("Kayıt web'e gönderilmemiş.", 400);
                    var answer = await OnlineMutabakatSoap.Send("MutabakatSorgula", p.WebKullaniciAdi, p.WebParola ?? "", Text(row, "WebGlobalId"), null, ct);
                    // Only non-empty answer elements are copied. Each present field is parsed with
                    // XML rules, and a malformed value throws.
                    string? Field(string name) => answer.Element(OnlineMutabakatSoap.Ns + name) is { IsEmpty: false } e ? e.Value.Trim() : null;
                    if (Field("OnayRedDurum") is { } status) Set("OnayRedDurum", short.Parse(status, CultureInfo.InvariantCulture));
                    if (Field("OnayRedZamani") is { } answered) Set("OnayRedZamani", System.Xml.XmlConvert.ToDateTime(answered, System.Xml.XmlDateTimeSerializationMode.Local));
                    if (Field("OnayRedAciklamasi") is { } note) Set("OnayRedAciklamasi", note);
                    if (Field("LinkTiklandi") is { } clicked) Set("LinkTiklandi", System.Xml.XmlConvert.ToBoolean(clicked));
                    if (Field("LinkTiklamaZamani") is { } clickedAt) Set("LinkTiklamaZamani", System.Xml.XmlConvert.ToDateTime(clickedAt, System.Xml.XmlDateTimeSerializationMode.Local));
                }
            } else throw new CardRuleException("Gönderim komutu geçersiz.", 400);
        } catch (Exception ex) when (ex is System.Net.Mail.SmtpException || ex is CardRuleException { Status: 409 or 502 }) {
            // The service refused or failed: nothing went out, so the error is kept on the record.
            await Write(tx, table, input.Id, new() { ["MailHatasi"] = ex.Message }, ct);
            // The error is logged and committed before being rethrown as 502, so the note on the
            // record outlives the failed request.
            await Log(tx, mode, input.Id, input.Action + " · " + ex.Message, false, false, null, ct); await tx.CommitAsync(ct);
            throw new CardRuleException(ex.Message, 502);
        } catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException) {
            // Cancellation, HTTP and IO errors leave the outcome unknown. Uncertain marks the
            // record and commits, then the original exception continues.
            await Uncertain(mode, input.Id, tx, ct); throw;
        }
        // Apart from web-result, a successful send records the send time and clears MailHatasi,
        // and a rendered PDF replaces the stored document.
        if (input.Action != "web-result") {
            Set("GonderimZamani", DateTime.Now); Set("MailHatasi", "");
            if (pdf != null) { Set("MutabakatDosya", pdf); Set("MutabakatDosyaAdi", "Mutabakat.pdf"); Set("MutabakatDosyaTuru", "application/pdf"); }
        }
        if (values.Count > 0) await Write(tx, table, input.Id, values, ct);
        await Log(tx, mode, input.Id, input.Action, false, false, null, ct); await tx.CommitAsync(ct);
        // Only public columns of what was written are returned.
        return new { ok = true, values = values.Where(v => OnlineReconciliationCatalog.Public(v.Key)).ToDictionary() };
    }

    /// <summary>
    /// call-start queues the AI call (a reconciliation call for a customer record, a survey call for
    /// a survey record), call-result reads its outcome, transcript and survey answers back, and
    /// call-cancel and call-retry hand on to the service. The external reference keeps a repeated
    /// start of one record a single call on the service side.
    /// </summary>
    internal async Task<object> Call(string mode, OnlineCommand input, string sourceSystem, Func<SqlTransaction, string, Task> authorize, CancellationToken ct) {
        if (mode is not ("customer" or "survey")) throw new CardRuleException("Arama modu geçersiz.", 400);
        if (input.Id <= 0) throw new CardRuleException("Kayıt kimliği geçersiz.", 400);
        if (input.Scope != scope) throw new CardRuleException("Oturum değişti.", 409);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        await authorize(tx, "Duzenle");
        var row = await Record(mode, input.Id, tx, ct);
        var details = await Details(mode, input.Id, tx, ct);
        if (Version(new { row, details }) != input.Version) throw new CardRuleException("Kayıt değişti; yeniden açın.", 409);
        var p = await Parameters(tx, ct);
        // Call settings are checked by the API client's rule; a returned message means they can't
        // be used, which is 400.
        var error = AramaMutabakatApiIstemcisi.ParametreHataMesaji(p);
        if (error != null) throw new CardRuleException(error, 400);
        var survey = mode == "survey"; var guid = Text(row, "AramaQueryGuid");
        // Every action except call-start needs the AramaQueryGuid stored by an earlier start.
        if (input.Action != "call-start" && guid == "") throw new CardRuleException("Kayıt için arama başlatılmamış.", 400);
        var values = new Dictionary<string, object?>(); void Set(string key, object? value) { if (row.ContainsKey(key)) values[key] = value; }
        // The writer-key client is disposed when the method returns.
        using var api = new AramaMutabakatApiIstemcisi(p.AramaApiAdresi, p.AramaTenantId, p.AramaWriterKey);
        try {
            switch (input.Action) {
                case "call-start": {
                    // A survey still waiting for its call result can't be started again.
                    if (survey && OnlineAnketSema.AramaSonucuBekliyor(Dto<OnlineAnketArama>(row))) throw new CardRuleException("Bu kaydın araması sürüyor; sonucu bekleyin.", 409);
                    // A survey uses Telefon. A customer record uses MutabakatTelNo, or Tel when
                    // that is empty.
                    var phone = AramaMutabakatApiIstemcisi.TelefonaE164(survey ? Text(row, "Telefon") : Text(row, "MutabakatTelNo") != "" ? Text(row, "MutabakatTelNo") : Text(row, "Tel"));
                    if (string.IsNullOrEmpty(phone)) throw new CardRuleException("Geçerli telefon girin.", 400);
                    var call = new AramaMutabakatOlusturIstek { TenantId = p.AramaTenantId.Trim(), SourceSystem = sourceSystem, CallingCompanyName = p.FirmaUnvani.Trim(),
                        CallPurpose = survey ? AramaMutabakatApiIstemcisi.CallPurposeSurvey : AramaMutabakatApiIstemcisi.CallPurposeReconciliation,
                        ExternalReference = survey && Text(row, "ExternalReference") != "" ? Text(row, "ExternalReference")
                            : survey ? AramaMutabakatApiIstemcisi.AnketExternalReferenceOlustur(company, input.Id) : AramaMutabakatApiIstemcisi.ExternalReferenceOlustur(company, input.Id),
                        CustomerCode = Text(row, "CariKodu"), CustomerName = Text(row, "CariAdi"), PhoneNumber = phone };
                    if (survey) call.SurveyQuestions = OnlineAnketSema.ApiSorularinaCevir(OnlineAnketSema.SorulariJsonDan(Text(row, "SorularJson")));
                    else {
                        // The fixed currency balance goes when the record holds one, else the TRY balance.
                        var fx = row.GetValueOrDefault("GuncelBakiyeDovizli") != null && Text(row, "GuncelBakiyeDovizTuru").Trim().Length == 3;
                        var balance = fx ? Number(row, "GuncelBakiyeDovizli") : Number(row, "MutabakatBakiye");
                        call.ReconciliationDate = row.GetValueOrDefault("MutabakatTarihi") is DateTime date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
                        call.Balance = Math.Abs(balance); call.Currency = fx ? Text(row, "GuncelBakiyeDovizTuru").Trim().ToUpperInvariant() : "TRY"; call.BalanceDirection = balance < 0 ? "Credit" : "Debit";
                    }
                    var created = api.Olustur(call);
                    var text = AramaMutabakatApiIstemcisi.GorevDurumuYazi(created.Status, null, created.AttemptCount, null, null, null);
                    // An empty status text falls back to Kuyrukta.
                    Set("AramaQueryGuid", created.QueryGuid.ToString()); Set("YzDurumu", text == "" ? "Kuyrukta" : text); Set("TaskStatus", created.Status);
                    Set("AttemptCount", created.AttemptCount); Set("GonderimZamani", DateTime.Now); Set("MutabakatGonderimTuru", "Arama");
                    break;
                }
                case "call-result": {
                    var result = api.SonucGetir(guid);
                    Set("YzDurumu", AramaMutabakatApiIstemcisi.GorevDurumuYazi(result)); Set("TaskStatus", result.TaskStatus); Set("DetailResult", result.DetailResult); Set("AttemptCount", result.AttemptCount);
                    // Only a terminal task fetches the transcript. SonucZamani is set on the first
                    // terminal result only. For a survey, SaveAnswers replaces the answer rows
                    // with the answers chosen from the service result or the transcript.
                    if (AramaMutabakatApiIstemcisi.TerminalGorev(result.TaskStatus)) {
                        var transcript = AramaMutabakatApiIstemcisi.TranskriptMetni(api.Transkript(guid));
                        Set("AramaTranskript", transcript);
                        if (row.GetValueOrDefault("SonucZamani") == null) Set("SonucZamani", DateTime.Now);
                        if (survey) {
                            var questions = OnlineAnketSema.SorulariJsonDan(Text(row, "SorularJson"));
                            await SaveAnswers(input.Id, OnlineAnketSema.CevaplariKaynaktanSec(result.SurveyAnswers, transcript, questions), questions, tx, ct);
                        }
                    }
                    break;
                }
                // Cancel and retry set fixed local statuses once the service call returns without
                // throwing.
                case "call-cancel": api.Iptal(guid); Set("YzDurumu", "İptal"); Set("TaskStatus", "Cancelled"); break;
                case "call-retry": api.TekrarDene(guid); Set("YzDurumu", "Tekrar zamanlandı"); Set("TaskStatus", "RetryScheduled"); break;
                default: throw new CardRuleException("Arama komutu geçersiz.", 400);
            }
        } catch (InvalidOperationException ex) {
            // The client's messages carry the service's status and text, with the key masked.
            throw new CardRuleException(ex.Message, 502);
        }
        // Writes only columns the row holds, then logs and commits.
        if (values.Count > 0) await Write(tx, OnlineReconciliationCatalog.Mode(mode).Table, input.Id, values, ct);
        await Log(tx, mode, input.Id, input.Action, false, false, null, ct); await tx.CommitAsync(ct);
        return new { ok = true, values };
    }

    /// <summary>
    /// The transcript document of a customer or survey call. The service's parts, result and record
    /// are read when the call settings are usable; when the service can't be read the document is
    /// built from the transcript stored on the record, with a note saying so.
    /// </summary>
    internal async Task<object> Transcript(string mode, int id, CancellationToken ct, string sourceSystem) {
        if (mode is not ("customer" or "survey")) throw new CardRuleException("Transkript modu geçersiz.", 400);
        var row = await Record(mode, id, null, ct);
        var p = await Parameters(null, ct);
        var guid = Text(row, "AramaQueryGuid");
        List<AramaMutabakatTranskriptParca>? parts = null; AramaMutabakatSonuc? result = null; AramaMutabakatKayit? record = null; string? note = null;
        // The service is read only when a call exists and the settings pass. An InvalidOperation,
        // HTTP or cancellation error leaves the parts, result and record null and sets the note,
        // so the stored transcript is used.
        if (guid != "" && AramaMutabakatApiIstemcisi.ParametreHataMesaji(p) == null) {
            using var api = new AramaMutabakatApiIstemcisi(p.AramaApiAdresi, p.AramaTenantId, p.AramaWriterKey);
            try { record = api.KayitGetir(guid); result = api.SonucGetir(guid); parts = api.Transkript(guid); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { note = "Arama servisi okunamadı; kayıtlı transkript gösteriliyor. " + ex.Message; }
        }
        // Survey and customer records go to different document builders, each given the row
        // converted to its own DTO type.
        var text = mode == "survey"
            ? OnlineAnketSema.TranskriptBelgesiOlustur(Dto<OnlineAnketArama>(row), parts, result, record, p.AramaTenantId, p.AramaApiAdresi, p.FirmaUnvani, DateTimeOffset.Now, note, sourceSystem)
            : AramaMutabakatApiIstemcisi.TranskriptBelgesiOlustur(Dto<OnlineCariHesapMutabakati>(row), parts, result, record, p.AramaTenantId, p.AramaApiAdresi, p.FirmaUnvani, DateTimeOffset.Now, note, sourceSystem);
        return new { id, text };
    }

    /// <summary>
    /// The call's recording, read with the admin (reader) key: the service refuses it to the writer key.
    /// </summary>
    internal async Task<byte[]> Recording(string mode, int id, CancellationToken ct) {
        if (mode is not ("customer" or "survey")) throw new CardRuleException("Ses kaydı modu geçersiz.", 400);
        var row = await Record(mode, id, null, ct);
        // A record without a call is 404.
        if (Text(row, "AramaQueryGuid") == "") throw new CardRuleException("Kayıt için arama yapılmamış.", 404);
        var p = await Parameters(null, ct);
        // The admin key must be set; the writer key is not used here.
        if (string.IsNullOrWhiteSpace(p.AramaAdminKey)) throw new CardRuleException("Ses kaydı için parametrelerde Admin anahtarı tanımlı olmalı.", 400);
        using var api = new AramaMutabakatApiIstemcisi(p.AramaApiAdresi, p.AramaTenantId, p.AramaAdminKey);
        // Service errors surface as 502 with the client's message.
        try { return api.SesKaydiIndir(Text(row, "AramaQueryGuid")); }
        catch (InvalidOperationException ex) { throw new CardRuleException(ex.Message, 502); }
    }

    /// <summary>
    /// Writes the uncertain marker, logs it and commits, all with CancellationToken.None, so a
    /// cancelled request still records the marker. Send then refuses the next send of the record
    /// unless ConfirmUncertain is set.
    /// </summary>
    private async Task Uncertain(string mode, int id, SqlTransaction tx, CancellationToken ct) {
        await Write(tx, OnlineReconciliationCatalog.Mode(mode).Table, id, new() { ["MailHatasi"] = "Gönderim sonucu belirsiz; sunucu/servis kayıtlarını kontrol edin." }, CancellationToken.None);
        await Log(tx, mode, id, "Gönderim sonucu belirsiz", false, false, null, CancellationToken.None); await tx.CommitAsync(CancellationToken.None);
    }

    /// <summary>
    /// One table entry of online-report-schemas.json: its name and its columns.
    /// </summary>
    internal sealed record OnlineReportTable(string Name, OnlineReportColumn[] Columns);

    /// <summary>
    /// Column name and type text. Pdf maps Double and DateTime specially, and every other type to
    /// string.
    /// </summary>
    internal sealed record OnlineReportColumn(string Name, string Type);
}
