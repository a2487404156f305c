/*
 * Prepares outgoing e-invoice and e-archive documents for sending, and stores the company's PDF
 * attachment for e-documents. Prepare checks the options, authorizes the user, then reads a
 * snapshot of the document inside a serializable transaction. It commits before the external UBL
 * builder runs, then cross-checks the built XML against the ERP header, company and customer
 * values. AuthorizedDocument locks and loads the header and the customer cards that Prepare's
 * snapshot relies on. Both public paths share the active company connection from menu and the
 * settings.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed partial class OutgoingInvoiceService
{
    internal async Task<object> UploadAttachment(string kind, byte[] bytes, CancellationToken ct)
    {
        // Authorization runs before any connection is opened; its result is not needed for the
        // upload.
        _ = await Authorize(kind, ct);
        // Accepts 5 to 20,000,000 bytes that begin with the "%PDF-" signature, so a 4-byte "%PDF"
        // is rejected.
        if (bytes.Length is < 5 or > 20_000_000 || !bytes.AsSpan().StartsWith("%PDF-"u8)) throw new ArgumentException("En fazla 20 MB geçerli PDF seçin.");
        using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        SqlConnectionStringBuilder company = new(settings.SystemConnectionString);
        // The update below reaches the system database through the company connection, which works
        // only when both connection strings name the same data source.
        if (!new SqlConnectionStringBuilder(c.ConnectionString).DataSource.Equals(company.DataSource, StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Şirket eki için SistemDB ve şirket veritabanı aynı SQL sunucusunda olmalıdır.", 409);
        // Brackets the catalog name and doubles any ']' so the name stays a single quoted
        // identifier.
        string database = "[" + company.InitialCatalog.Replace("]", "]]") + "]";
        using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using SqlCommand q = new("UPDATE " + database + ".dbo.Sirketler SET EfaturaEkiDokumanPdf=@data WHERE ID=@id", c, t);
        q.Parameters.AddWithValue("@data", bytes); q.Parameters.AddWithValue("@id", menu.AktifSirket.Id);
        // Anything other than exactly one updated row for the active company is treated as denied
        // access, and the transaction is not committed.
        if (await q.ExecuteNonQueryAsync(ct) != 1) throw new ErpAccessDeniedException();
        await OutgoingAudit(c, t, 0, "Şirket e-belge PDF eki güncellendi", 0, ct);
        await t.CommitAsync(ct);
        return new { ok = true };
    }
    /// <summary>
    /// Missing or null values become "", and other values are trimmed.
    /// </summary>
    static string S(IReadOnlyDictionary<string, object> row, string field) => Convert.ToString(row.GetValueOrDefault(field))?.Trim() ?? "";
    /// <summary>
    /// A missing field counts as 0.
    /// </summary>
    static int N(IReadOnlyDictionary<string, object> row, string field) => Convert.ToInt32(row.GetValueOrDefault(field) ?? 0);
    /// <summary>
    /// Only a stored boolean true counts; 1 or the string "true" give false.
    /// </summary>
    static bool B(IReadOnlyDictionary<string, object> row, string field) => row.GetValueOrDefault(field) is true;

    /// <summary>
    /// With no injected builder, a new ErpOutgoingUblBuilder is created on each access.
    /// </summary>
    private IOutgoingUblBuilder Builder => ublBuilder ?? new ErpOutgoingUblBuilder("QuantumOutgoingUbl.exe");

    internal async Task<Work> Prepare(string kind, OutgoingDocumentInput input, CancellationToken ct, bool build = true)
    {
        // With no options given, defaults are used, including one copy.
        OutgoingOptions options = input.Options ?? new(false, true, false, true, false, null, 1);
        ValidateOptions(options);
        CustomerAccess access = await Authorize(kind, ct);
        if (Demo) throw new CardRuleException("Örnek ortamda gönderilecek belge yok.", 409);
        using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        Work work = await Snapshot(c, t, kind, input.Id, input.Asset, options, access, ct);
        // Committing here releases the locks before the external builder runs.
        await t.CommitAsync(ct);
        // An empty Version skips the check; a different one means the data changed since the
        // preview.
        if (input.Version.Length > 0 && input.Version != work.Version) throw new CardRuleException("Belge, kalem veya ilişkili kartlar değişmiş. Önizlemeyi yenileyin.", 409);
        // With build set to false, the result carries no Xml.
        if (!build) return work;
        byte[] xml = await Builder.Build(work.Snapshot, ct);
        ValidateUbl(work, xml);
        return work with { Xml = xml };
    }
    private static void ValidateOptions(OutgoingOptions options)
    {
        // Copies must be 1 to 100. A null XSLT passes, because the length comparison is then
        // false.
        if (options.Copies is < 1 or > 100 || options.CustomXslt?.Length > 5_000_000) throw new ArgumentException("Nüsha sayısı veya özel XSLT boyutu geçersiz.");
        if (options.CustomXslt is { Length: > 0 }) {
            using MemoryStream source = new(Encoding.UTF8.GetBytes(options.CustomXslt));
            using XmlReader reader = IncomingInvoiceUbl.Reader(source);
            // Loading throws if the custom XSLT is not well-formed XML.
            _ = System.Xml.Linq.XDocument.Load(reader);
        }
    }
    private async Task<(Dictionary<string, object> Header, List<Dictionary<string, object>> Customers, Dictionary<string, object> Customer)>
        AuthorizedDocument(SqlConnection c, SqlTransaction t, string kind, int id, bool asset, CustomerAccess access, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Bir fatura seçin.");
        string table = asset ? "DemirbasBelgeleri" : "Belgeler";
        // The table name is one of two fixed names. UPDLOCK and HOLDLOCK keep the header row
        // locked until the transaction ends.
        List<Dictionary<string, object>> rows = await ErpRows("SELECT * FROM dbo.[" + table + "] WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",
            ("@id", id), ("@company", menu.SirketNo));
        // More than one row makes SingleOrDefault throw; no row is reported as denied access.
        Dictionary<string, object> header = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!OutgoingInvoiceRules.Eligible(kind == "archive", N(header, "Turu"), asset, N(header, "Durumu"), B(header, "GizliBelge"), B(header, "Efatura"), B(header, "Earsivfatura"), B(header, "GibeGonderildi"), true)) throw new CardRuleException("Belge bu e-belge gönderim listesine uygun değil.", 409);
        // A restricted user needs the document's department, and also its authorization code when
        // one is set.
        if (!access.Unrestricted && (!access.Departments.Contains(S(header, "BolumKodu")) || S(header, "YetkiKodu") != "" && !access.Codes.Contains(S(header, "YetkiKodu")))) throw new ErpAccessDeniedException();
        // Loads the account card and, if the invoice uses a different official account, that card
        // too; otherwise @official is 0.
        List<Dictionary<string, object>> customers = await ErpRows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId IN(@id,@official)", ("@company", menu.SirketNo),
            ("@id", N(header, "CariId")), ("@official", B(header, "ResmiFaturaFarkli") ? N(header, "ResmiFaturaCariId") : 0));
        Dictionary<string, object> customer = customers
            .SingleOrDefault(card => N(card, "CariId") == (B(header, "ResmiFaturaFarkli") ? N(header, "ResmiFaturaCariId") : N(header, "CariId"))) ?? throw new CardRuleException("Fatura carisi veya resmi cari bulunamadı.", 409);
        // For restricted users, every loaded card's code must be among the allowed codes.
        if (!access.Unrestricted && customers.Any(card => !access.Codes.Contains(S(card, "YetkiKodu")))) throw new ErpAccessDeniedException();
        return (header, customers, customer);
        // Shares the connection, transaction, timeout and token with every query.
        Task<List<Dictionary<string, object>>> ErpRows(string sql, params (string, object)[] parameters) => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, parameters);
    }
    private static void ValidateUbl(Work work, byte[] xml)
    {
        decimal Value(string field) => Convert.ToDecimal(work.Header.GetValueOrDefault(field) ?? 0);
        IncomingInvoiceDocument d = IncomingInvoiceUbl.Parse(xml);
        // The IHRACAT scenario uses a fixed receiver number. Otherwise SirketTuru 0 selects TckNo,
        // and any other value selects VergiNo.
        string receiver = work.Scenario == "IHRACAT" ? "1460415308" : N(work.Customer, "SirketTuru") == 0 ? S(work.Customer, "TckNo") : S(work.Customer, "VergiNo");
        if (d.Number != work.Number || d.Uuid != work.Uuid || d.Profile != work.Scenario || d.SupplierTaxId != S(work.Company, "VNo") ||
            d.ReceiverTaxId != receiver) throw new CardRuleException("Üretilen UBL kimliği ERP belge/şirket/carisi ile uyuşmuyor.", 409);
        if (d.Lines.Length == 0) throw new CardRuleException("UBL içinde fatura kalemi bulunmuyor.", 409);
        // A currency above 1 converts with DovizKuru unless the company sends foreign-currency
        // invoices in TL.
        decimal rate = N(work.Header, "DovizTuru") > 1 && !B(work.Company, "DovizliEfaturaTLCinsindenGonder") ? Value("DovizKuru") : 1;
        // A zero or negative rate falls back to 1, which avoids dividing by zero.
        if (rate <= 0) rate = 1;
        decimal net = work.Asset && work.Header.GetValueOrDefault("Net") is null ? Value("Brut") : Value("Net");
        // Math.Round rounds half to even. For example, GenelToplam 1180 less IhracKayitliKdv 180
        // at rate 1 must match a Total of 1000.00.
        if (d.Net != Math.Round(net / rate, 2) || d.Total != Math.Round((Value("GenelToplam") - Value("IhracKayitliKdv")) / rate, 2))
            throw new CardRuleException("UBL net/ödenecek toplamı ERP kaynak tutarlarıyla uyuşmuyor; gönderim durduruldu.", 409);
    }
    /// <summary>
    /// Xml stays unset until Prepare builds it. MatchesVersion accepts a non-empty value equal to
    /// Version or LegacyVersion.
    /// </summary>
    internal sealed record Work(Dictionary<string, object> Header, Dictionary<string, object> Company, Dictionary<string, object> Customer,
        Dictionary<string, object> Snapshot, string Version, string Number, string Uuid, string Scenario, string Receiver, string Sender, bool Asset, int Id, string Kind, byte[] Xml)
    { internal string LegacyVersion { get; init; } = ""; internal bool MatchesVersion(string version) => version.Length > 0 && (version == Version || version == LegacyVersion); }
}
