/*
 * Loads an order with its lines, attached documents, linked quote lines and related records inside
 * a caller-supplied SQL transaction, and checks the user's company, department, authorization-code
 * and visibility rights along the way. It builds a SHA-256 version token from the loaded graph so
 * that a later save can detect concurrent changes, and it checks currencies, locked periods and
 * downstream links before an edit is allowed. Most reads use UPDLOCK/HOLDLOCK, so the rows stay
 * locked until the caller's transaction ends.
 */
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace BrivoVel.Server;

internal sealed partial class OrderSaveStore
{
    /// <summary>
    /// Caches column metadata per table name in the shared schemas map. The first call queries
    /// sys.columns for dbo.&lt;table&gt;, and later calls return the same list without querying
    /// again.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Schema(SqlTransaction t, string table, CancellationToken ct)
    {
        if (schemas.TryGetValue(table, out List<Dictionary<string, object?>>? cached)) return cached;
        List<Dictionary<string, object?>> rows = await Rows(t, "SELECT name,scale,precision,max_length,system_type_id FROM sys.columns WHERE object_id=OBJECT_ID(@table)", ct, ("@table", "dbo." + table));
        return schemas[table] = rows;
    }

    /// <summary>
    /// A missing DovizTuru defaults to type 1. A missing DovizKuru becomes 1 for type 1 and 0
    /// otherwise, so DovizTuru=2 with a null rate yields (2, 0).
    /// </summary>
    private static InvoiceCurrency CurrencyOf(IReadOnlyDictionary<string, object?> row)
    {
        int type = row.GetValueOrDefault("DovizTuru") is null or DBNull ? 1 : (int)N(row, "DovizTuru");
        decimal rate = row.GetValueOrDefault("DovizKuru") is null or DBNull ? type == 1 ? 1m : 0m : N(row, "DovizKuru");
        return new(type, rate);
    }

    /// <summary>
    /// The header currency comes from the input, else from the stored header, else (1, 1). Any line
    /// without its own currency inherits the header currency, and the result is a new input built
    /// with `with`.
    /// </summary>
    private static OrderSaveInput ResolveCurrencies(OrderSaveInput input, OrderGraph? graph)
    {
        InvoiceCurrency header = input.Currency ?? (graph is null ? new(1, 1m) : CurrencyOf(graph.Header));
        return input with { Currency = header, Lines = input.Lines.Select(l => l with { Currency = l.Currency ?? header }).ToArray() };
    }

    private async Task ValidateCurrencies(SqlTransaction t, OrderSaveInput input, CancellationToken ct)
    {
        // Line currencies and the header currency are combined and de-duplicated, so each distinct
        // currency is checked once.
        foreach (InvoiceCurrency currency in input.Lines.Select(l => l.Currency).Append(input.Currency).Distinct())
        {
            InvoiceCurrencyRules.Validate(currency);
            // Type 1 needs no lookup. Any higher type must match exactly one row, so zero or
            // several rows both throw, and HOLDLOCK keeps that row range stable until commit.
            if (currency.Type > 1 && await Rows(t, "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", ct, ("@id", currency.Type)) is not [_])
                throw new CardRuleException("Sipariş döviz tanımı bulunamadı veya birden fazla.");
        }
    }

    /// <summary>
    /// Hashes the user/company scope, the header, then the lines, documents and quotes in list
    /// order, then related groups sorted by ordinal key. A reordered line list or a scope change
    /// therefore produces a different token.
    /// </summary>
    internal string Version(OrderGraph graph) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(context.Scope, "|", CardRecordValues.Version(graph.Header), "|", string.Join('|', graph.Lines.Concat(graph.Documents).Concat(graph.Quotes).Select(CardRecordValues.Version)), "|", string.Join("|", graph.Related?.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + string.Join(',', p.Value.Select(CardRecordValues.Version))) ?? Array.Empty<string>())))));

    /// <summary>
    /// Compares the freshly loaded graph's token with the one the client held. Any mismatch rejects
    /// the operation and asks the user to reopen the form.
    /// </summary>
    private void DemandVersion(OrderGraph graph, string expected) { if (Version(graph) != expected) throw new CardRuleException("Sipariş, bağlı kayıtlar veya kullanıcı/şirket kapsamı değişti. Formu ya da önizlemeyi yeniden açın."); }

    /// <summary>
    /// Runs verifySource first, then reads the header filtered by id, company and document type. A
    /// missing row is reported as access denied, the same as a forbidden one.
    /// </summary>
    internal async Task<Dictionary<string, object?>> ReadHeader(SqlTransaction t, string kind, int id, CancellationToken ct)
    {
        verifySource();
        OrderMode mode = OrderDocumentTypes.Get(kind);
        List<Dictionary<string, object?>> rows = await Rows(t, "SELECT * FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company AND Turu=@type", ct, ("@id", id), ("@company", context.Company), ("@type", mode.Type));
        Dictionary<string, object?> header = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Unless access is unrestricted, the header's department must be allowed and a non-empty
        // authorization code must be allowed. When the company option is on, the record's creator
        // must also be the current user.
        if (!context.Access.Unrestricted && (!context.Access.Departments.Contains(S(header, "BolumKodu")) || S(header, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(header, "YetkiKodu")) || context.CompanyOptions.GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true && header.GetValueOrDefault("EkleyenKullaniciId") is not null && N(header,"EkleyenKullaniciId") != context.UserId)) throw new ErpAccessDeniedException();
        // Hidden documents are visible only to admins or to users whose option enables
        // hidden-document use.
        if (!context.Admin && context.UserOptions.GetValueOrDefault("GizliBelgeKullanimi") is not true && header.GetValueOrDefault("GizliBelge") is bool hidden && hidden) throw new ErpAccessDeniedException();
        // For sales orders, an unapproved mobile order is hidden when the company option is on,
        // unless mobileApprovalWorkflow is set.
        if (!mobileApprovalWorkflow && kind == "sales" && context.CompanyOptions.GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true && header.GetValueOrDefault("MobilSiparis") is bool mobileOrder && mobileOrder && header.GetValueOrDefault("Onaylandi") is not true) throw new ErpAccessDeniedException();
        // A linked account card must exist in the same company and pass the same code and
        // department checks, and its type must not be among the hidden types.
        if (N(header, "CariId") > 0)
        {
            List<Dictionary<string, object?>> cari = await Rows(t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", (int)N(header, "CariId")), ("@company", context.Company));
            Dictionary<string, object?> card = cari.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!context.Access.Unrestricted && (S(card, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(card, "YetkiKodu")) || S(card, "BolumKodu") != "" && !context.Access.Departments.Contains(S(card, "BolumKodu")) || context.Access.HiddenTypes.Contains((short)N(card, "Turu")))) throw new ErpAccessDeniedException();
        }
        return header;
    }

    /// <summary>
    /// Lines are read ordered by ID so the version hash is stable. More than 99999 lines, or any
    /// line whose company or type differs from the header, rejects the load.
    /// </summary>
    internal async Task<OrderGraph> LoadGraph(SqlTransaction t, string kind, int id, CancellationToken ct)
    {
        OrderMode mode = OrderDocumentTypes.Get(kind);
        Dictionary<string, object?> header = await ReadHeader(t, kind, id, ct);
        List<Dictionary<string, object?>> lines = await Rows(t, "SELECT * FROM dbo.SiparisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id ORDER BY ID", ct, ("@id", id));
        if (lines.Count > 99999) throw new CardRuleException("Sipariş kaynak ERP kalem sınırını aşıyor.");
        if (lines.Any(l => S(l, "SirketKodu") != context.Company || N(l, "Turu") != mode.Type)) throw new CardRuleException("Sipariş kalemlerinin şirket/tür ilişkisi tutarsız; işlem yapılmadı.");
        List<Dictionary<string, object?>> documents = await Rows(t, "SELECT * FROM dbo.SiparisDokuman WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY Id", ct, ("@id", id));
        List<Dictionary<string, object?>> quotes = [];
        // Linked quote lines are fetched one by one in ascending distinct id order. A missing
        // quote line is a rule error, while one from another company is access denied.
        foreach (int quoteLineId in lines.Select(l => (int)N(l, "TeklifDetayId")).Where(i => i > 0).Distinct().Order())
        {
            List<Dictionary<string, object?>> quote = await Rows(t, "SELECT * FROM dbo.TeklifDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", ct, ("@id", quoteLineId));
            Dictionary<string, object?> q = quote.SingleOrDefault() ?? throw new CardRuleException("Bağlı teklif kalemi bulunamadı.");
            if (S(q, "SirketKodu") != context.Company) throw new ErpAccessDeniedException(); quotes.Add(q);
        }
        // Ordinal sorting here matches the ordering used by Version.
        SortedDictionary<string, List<Dictionary<string, object?>>> related = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, List<Dictionary<string, object?>>> p in await RelatedRecords(t, id, ct)) related[p.Key] = p.Value;
        List<Dictionary<string, object?>> serials = await LoadOrderSerials(t, header, lines, ct);
        // Serials are added only when some exist, so an order without serials gets no extra key in
        // its hash.
        if (serials.Count > 0) related["OrderSerials"] = serials;
        return new(header, lines, documents, quotes, related);
    }

    /// <summary>
    /// Fetching 10001 rows detects overflow: a 10001st row proves there are more than 10000, and
    /// the call then fails instead of returning a partial list. The result carries no documents or
    /// quotes.
    /// </summary>
    internal async Task<OrderGraph> MaterialMovements(SqlTransaction t, string kind, int id, int material, CancellationToken ct)
    {
        Dictionary<string, object?> header = await ReadHeader(t, kind, id, ct);
        OrderMode mode = OrderDocumentTypes.Get(kind);
        List<Dictionary<string, object?>> rows = await Rows(t, "SELECT TOP(10001) * FROM dbo.SiparisDetaylari WITH(HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company AND Turu=@type AND MalzemeId=@material ORDER BY ID", ct, ("@id", id), ("@company", context.Company), ("@type", mode.Type), ("@material", material));
        if (rows.Count > 10000) throw new CardRuleException("Sipariş hareketleri 10.000 satır sınırını aşıyor; kısmi liste verilmedi.");
        return new(header, rows, [], []);
    }

    /// <summary>
    /// Any lock range for module -1 or 5 that contains the date, inclusive at both ends, rejects
    /// it.
    /// </summary>
    private async Task LockedDate(SqlTransaction t,DateTime date,CancellationToken ct){if((await Rows(t,"SELECT KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,5) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",context.Company),("@date",date))).Count>0)throw new CardRuleException("Sipariş tarihi kilitli dönemdedir.");}

    /// <summary>
    /// Null, DBNull, false, blank strings, empty byte arrays and numeric zero count as absent.
    /// Other values go through Convert.ToDecimal, so 0.00m is absent and 3 is present.
    /// </summary>
    private static bool Present(object? value) => value switch { null or DBNull => false, bool b => b, string s => !string.IsNullOrWhiteSpace(s), byte[] bytes => bytes.Length > 0, _ => Convert.ToDecimal(value) != 0 };

    /// <summary>
    /// Copies skip the locked-date check and the loading-reference check. A missing Tarih throws
    /// ArgumentException before any lookup.
    /// </summary>
    internal async Task ValidateEditable(SqlTransaction t, OrderGraph graph, bool copy, CancellationToken ct, bool deleting = false)
    {
        Dictionary<string, object?> h = graph.Header;
        if (!copy) await LockedDate(t, (DateTime)(h.GetValueOrDefault("Tarih") ?? throw new ArgumentException("Sipariş tarihi eksik.")), ct);
        foreach (string column in new[]{"ProformaInvoice","CommercialInvoice","Birlestirilmis","TicariProgramAktarildi","Masraf","EkKdv","GenelIsk1","GenelIsk2","GenelIsk3","GenelIndirimOran","GenelIndirimTutar","SigortaTutari","NavlunTutar"}) if (Present(h.GetValueOrDefault(column))) throw new CardRuleException("Siparişin özel bağlı akışı bu formda değiştirilemez: " + column);
        // A line with a serial GUID must carry an int[] under WebSerialIds, or the load is
        // rejected.
        foreach (Dictionary<string,object?> line in graph.Lines) if (S(line,"MalzemeSeriGuid") != "" && line.GetValueOrDefault("WebSerialIds") is not int[]) throw new CardRuleException("Siparişin seri grubu bulunamadı. Seri bağlantısını kontrol edin.");
        foreach (Dictionary<string,object?> line in graph.Lines) foreach (string column in new[]{"Isk7","Isk8","Masraf","EkKdv"}) if (Present(line.GetValueOrDefault(column))) { if (!deleting || column != "IsTanimId") throw new CardRuleException("Sipariş kaleminin özel bağlı akışı desteklenmiyor: " + column); }
        if (!copy) await LoadingReferences(t, (int)N(h, "SiparisId"), ct);
    }

    /// <summary>
    /// Any row in either table that refers to this order with BelgeTuru 2 or 3 blocks the change.
    /// TOP(1) suffices because one row is enough to block it.
    /// </summary>
    private async Task LoadingReferences(SqlTransaction t, int id, CancellationToken ct)
    {
        foreach (string table in new[]{"YuklemeemirBelgeleri","DepoYuklemeFis"})
        {
            List<Dictionary<string,object?>> rows = await Rows(t, "SELECT TOP(1) BelgeId FROM dbo."+table+" WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND BelgeTuru IN(2,3)", ct, ("@id", id));
            if (rows.Count > 0) throw new CardRuleException("Siparişin depo/yükleme bağlantısı var. Bağlı işlem çözülmeden değiştirilemez.");
        }
    }

    private async Task LineReferences(SqlTransaction t, Dictionary<string,object?> line, CancellationToken ct)
    {
        // A line counts as fulfilled when either fulfilled quantity is non-zero or a document
        // detail row points to its ID.
        bool fulfilled = N(line, "GerceklesenMiktar") != 0 || N(line, "GerceklesenAnaMiktar") != 0 || await Rows(t, "SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id", ct, ("@id", (int)N(line, "ID"))) is [_];
        if (fulfilled) throw new CardRuleException("Kalemin sevk/fatura bağlantısı var; silinemez veya kimliği değiştirilemez.");
        // Runs after the fulfillment check and asks the reference guard to confirm that no other
        // table refers to this line through SiparisDetayId or SiparisDetayiId.
        await SqlRecordReferenceGuard.DemandNone(connection,t,timeout,"SiparisDetaylari","ID",(int)N(line,"ID"),new[]{"SiparisDetayId","SiparisDetayiId"},(_,_,_)=>false,ct);
    }

}
