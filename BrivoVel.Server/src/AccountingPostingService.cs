/*
 * Serves the accounting-posting screen: it loads the screen definition and saved settings,
 * previews which unposted source documents in a date range can be posted, and posts a chosen list.
 * The client first calls Open, then preview, then execute. Preview returns a scope hash and the
 * settings version, and execute accepts only those values unchanged. Candidates builds per-module
 * SQL from the JSON contract and the PostingSources table. ExecuteSource then sends each document
 * either to its module's service with no input (dry run) or with the scope and version saved from
 * preview (real posting).
 */
using System.Text.Json;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;


/// <summary>Previews and executes accounting posting for the enabled document types.</summary>
internal sealed class AccountingPostingService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,
    DocumentAccountingCodeService documents,
    MaterialVoucherEditorService? materials = null, FixedAssetService? assets = null, DekontService? dekont = null, CollateralService? collateral = null)
{
    /// <summary>
    /// Maps a contract module code to the posting kind, the source table and that table's id
    /// column. The kind picks the branch in ExecuteSource; Invoice, Bank and Customer fall through
    /// to documents.PostDocument. AKREDITIF is listed so CanExecute accepts it, but Candidates
    /// reads its rows through CreditCandidates instead of this table.
    /// </summary>
    private static readonly Dictionary<string, (string Kind, string Source, string Key)> PostingSources = new()
    {
        ["SATIS"] = ("Invoice", "Belgeler", "BelgeId"), ["ALIS"] = ("Invoice", "Belgeler", "BelgeId"),
        ["KASA"] = ("Cash", "KasaFisleri", "ID"), ["BANKA"] = ("Bank", "BankaFisleri", "ID"),
        ["CEKSENET"] = ("Cheque", "CekSenetBordrolari", "ID"), ["CARI"] = ("Customer", "CariHareketFisleri", "ID"),
        ["MALZEME"] = ("Material", "MalzemeFisleri", "Id"), ["DEMIRBAS_ALISSATIS"] = ("FixedAsset", "DemirbasBelgeleri", "BelgeId"),
        ["DEMIRBAS_AMORT"] = ("Depreciation", "DemirbasAmortisman", "Id"), ["DEKONT"] = ("Dekont", "DekontFisleri", "Id"),
        ["AKREDITIF"] = ("LetterCredit", "Akreditifler", "Id")
    };
    /// <summary>
    /// Inverse of CreditKind: the four letter-of-credit kinds map to stages 1 to 4, and any other
    /// text throws ArgumentException, which Result turns into a 400.
    /// </summary>
    internal static int CreditStage(string kind) => kind switch { "LetterCreditOpening" => 1, "LetterCreditFinalization" => 2, "LetterCreditCustoms" => 3, "LetterCreditPayment" => 4, _ => throw new ArgumentException("Akreditif aşaması geçersiz.") };
    internal static string CreditKind(int stage) => stage switch { 1 => "LetterCreditOpening", 2 => "LetterCreditFinalization", 3 => "LetterCreditCustoms", 4 => "LetterCreditPayment", _ => throw new ArgumentException("Akreditif aşaması geçersiz.") };

    /// <summary>
    /// Letter-of-credit candidates come from CollateralStore for one stage. The kind text is
    /// rebuilt from the stage so ExecuteSource can map it back with CreditStage.
    /// </summary>
    private async Task<IEnumerable<AccountingPostingItem>> CreditCandidates(string key, int stage, AccountingPostingFilter filter, BankContext context, SqlConnection c, CancellationToken ct)
    {
        var rows = await CollateralStore.PostingCandidates(c, context.Company, stage, filter.From, filter.To, settings.CommandTimeoutSeconds, ct);
        return rows.Select(r => new AccountingPostingItem(key, Convert.ToInt32(r["Id"]), Convert.ToString(r["No"]) ?? "", CreditKind(stage), "", ""));
    }
    /// <summary>
    /// Demo holds when database settings are missing or Platform:ForceDemo is true; Access then
    /// refuses every database operation.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The contract is reread from disk on each call. Read or parse failures surface as IOException
    /// or JsonException, which Result maps to 503.
    /// </summary>
    private JsonDocument Contract() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "accounting-posting.json")));
    private const string Program = "13-2-4";
    private const string Notice = "Belge türlerini ve tarih aralığını seçin. Önizlemede doğrulanan belgeler kendi kayıt ve işlem loglarıyla birlikte muhasebeleştirilir.";
    /// <summary>
    /// Shared gate for every database path. Reading always needs Oku; when save is true, Duzenle is
    /// also required, since &amp;&amp; binds tighter than ||. The returned context carries the
    /// customer access lists used later for row filtering.
    /// </summary>
    private async Task<BankContext> Access(bool save, CancellationToken ct)
    {
        if (Demo) { throw new CardRuleException("Örnek ortamda muhasebeleştirme ayarları kaydedilemez.", 409); }
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, Program) || save && !await identities.CustomerPermission(user, "Duzenle", ct, Program)) { throw new ErpAccessDeniedException(); }
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, await identities.CustomersAsync(user, menu.SirketNo, ct, Program));
    }
    internal async Task<object> Open(CancellationToken ct)
    {
        using var contract = Contract();
        BankContext? context = null;
        AccountingPostingSnapshot snapshot;
        bool save = false;
        // Demo mode never calls Access, which would throw, and shows a default snapshot with no
        // connection.
        if (Demo) { snapshot = new("", "demo", AccountingPostingOptions.Default()); }
        else
        {
            context = await Access(false, ct);
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            snapshot = await new AccountingPostingStore(c, null, context, settings.CommandTimeoutSeconds).Read(ct);
            // CanSave reflects Duzenle even though loading the screen only needed Oku; CanExecute
            // further requires a non-demo environment.
            save = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, Program);
        }
        var root = contract.RootElement;
        // Groups and descriptionOptions are cloned because the JsonDocument is disposed when this
        // method returns, before the anonymous result is serialized.
        return new { Title = "Muhasebeleştirme", Program, Demo, Company = context?.Company, CanSave = save, CanExecute = !Demo && save, Notice, Groups = root.GetProperty("groups").Clone(), Types = root.GetProperty("types").EnumerateArray().Select(t => new { Key = t.GetProperty("key").GetString(), Title = t.GetProperty("title").GetString(), Module = t.GetProperty("module").GetString(), CanExecute = CanExecute(t), NoPosting = SourceNoPosting(t) }).ToArray(), DescriptionOptions = root.GetProperty("descriptionOptions").Clone(), Snapshot = snapshot };
    }
    internal async Task<object> Save(AccountingPostingSave input, CancellationToken ct)
    {
        var context = await Access(true, ct);
        using var contract = Contract();
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Settings are written under Serializable isolation. Concurrent saves can hit deadlock or
        // lock timeouts, which Result reports as 409.
        using var transaction = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Rollback runs only while the transaction still has a connection. Rollback errors are
        // swallowed so that the original exception is rethrown.
        try { var result = await new AccountingPostingStore(c, transaction, context, settings.CommandTimeoutSeconds).Save(input, ct); await transaction.CommitAsync(ct); return result; }
        catch { try { if (transaction.Connection is not null) { await transaction.RollbackAsync(CancellationToken.None); } } catch (Exception ex) when (ex is SqlException or InvalidOperationException) { /* Preserve the original failure. */ } throw; }
    }

    /// <summary>
    /// The four endpoints match the client flow: load the screen, preview, execute the previewed
    /// items, save settings. All errors go through Result.
    /// </summary>
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/accounting-posting", (AccountingPostingService s, CancellationToken ct) => Result(() => s.Open(ct)));
        app.MapPost("/api/accounting-posting/preview", (AccountingPostingFilter input, AccountingPostingService s, CancellationToken ct) => Result(() => s.ExecutionPreview(input, ct)));
        app.MapPost("/api/accounting-posting/execute", (AccountingPostingRun input, AccountingPostingService s, CancellationToken ct) => Result(() => s.Execute(input, ct)));
        app.MapPost("/api/accounting-posting/settings", (AccountingPostingSave input, AccountingPostingService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
    }
    /// <summary>
    /// Turns domain and SQL failures into problem responses. SQL error 1205 (deadlock victim) and
    /// 1222 (lock request timeout) become 409; other SQL errors become 503. Exceptions not listed
    /// here propagate unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Muhasebeleştirme ekranı için işlem yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ArgumentException ex) { return Results.Problem(title: ex.Message, statusCode: 400); }
        catch (SqlException ex) when (ex.Number is 1205 or 1222) { return Results.Problem(title: "Muhasebeleştirme ayarları başka bir işlem tarafından kullanılıyor. Yeniden deneyin.", statusCode: 409); }
        catch (SqlException) { return Results.Problem(title: "Muhasebeleştirme ayarları okunamadı veya kaydedilemedi. ERP ayar tablosunu kontrol edin.", statusCode: 503); }
        catch (Exception ex) when (ex is IOException or JsonException) { return Results.Problem(title: "Muhasebeleştirme ekran tanımı okunamadı.", statusCode: 503); }
    }

    /// <summary>
    /// Contract types with a message here are shown on screen but never executable, even though
    /// their module is in PostingSources.
    /// </summary>
    private static string? SourceNoPosting(JsonElement definition) => definition.GetProperty("key").GetString() switch
    {
        "MALZEME:20" => "Ambarlar arası transfer fişi kaynak ERP'de muhasebe fişi üretmez.",
        "BANKA:90" or "CARI:90" => "Devir fişi kaynak ERP'de bu muhasebeleştirme yordamıyla fiş üretmez.",
        _ => null
    };
    /// <summary>
    /// A type can be executed only if its module has a posting source and it has no no-posting
    /// message.
    /// </summary>
    private static bool CanExecute(JsonElement definition) => PostingSources.ContainsKey(definition.GetProperty("module").GetString()!) && SourceNoPosting(definition) is null;
    /// <summary>
    /// Hex SHA-256 of company, branch, user id and program. A preview scope therefore matches
    /// Execute only for the same user in the same company and branch.
    /// </summary>
    private string ExecutionScope => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
        new { Company = menu.SirketNo, Branch = menu.AktifSirket.Id, User = menu.AktifKullanici.Id, Program })));

    /// <summary>
    /// Builds one candidate list for all requested types. Every query keeps company, not-yet-posted
    /// and date filters, plus type, status and access filters where they apply.
    /// </summary>
    private async Task<List<AccountingPostingItem>> Candidates(AccountingPostingFilter filter, BankContext context, SqlConnection c, CancellationToken ct)
    {
        // Year 1753 is the lowest year SQL Server datetime accepts. Rejecting year 9999 keeps
        // To.AddDays(1) from overflowing. Empty or duplicated type keys are rejected.
        if (filter.From > filter.To || filter.From.Year < 1753 || filter.To.Year >= 9999 || filter.Types is not { Length: > 0 } || filter.Types.Distinct().Count() != filter.Types.Length) { throw new ArgumentException("Tarih aralığını ve muhasebeleştirilecek belge türlerini seçin."); }
        using var contract = Contract();
        var types = contract.RootElement.GetProperty("types").EnumerateArray().ToDictionary(t => t.GetProperty("key").GetString()!, StringComparer.Ordinal);
        // Every requested key must exist in the contract and pass CanExecute; one bad key rejects
        // the whole request.
        if (filter.Types.Any(k => !types.TryGetValue(k, out var definition) || !CanExecute(definition))) { throw new ArgumentException("Muhasebeleştirme türü geçersiz veya bu yürütücüye bağlı değil."); }
        var items = new List<AccountingPostingItem>();
        foreach (var key in filter.Types)
        {
            var definition = types[key];
            var module = definition.GetProperty("module").GetString()!;
            // Letter-of-credit types skip the table path; the contract subtype is turned into a
            // stage by CollateralService.PostingStage.
            if (module == "AKREDITIF") { items.AddRange(await CreditCandidates(key, CollateralService.PostingStage(definition.GetProperty("subtype").GetString()!), filter, context, c, ct)); continue; }
            var (kind, table, idColumn) = PostingSources[module];
            // The CARI:FIRMAKK key reads card spending rows instead of the customer voucher table,
            // with kind CompanyCard and fixed type 11.
            bool card = key == "CARI:FIRMAKK"; if (card) { (kind, table, idColumn) = ("CompanyCard", "KrediKartHarcama", "HarcamaId"); }
            // Depreciation uses type 0 and card uses 11. Neither adds the Turu predicate, so @type
            // is bound but unused for them.
            bool amort = kind == "Depreciation"; var type = !card ? amort ? 0 : definition.GetProperty("type").GetInt32() : 11;
            var schema = await SqlRecordSchema.Read(c, null, table, settings.CommandTimeoutSeconds, ct);
            var columns = schema.Select(r => Convert.ToString(r["name"])).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The date range is half-open: a To of day D gives @until at midnight of D+1, so all
            // of day D is included. The Durumu filter applies only to invoice, material,
            // fixed-asset and dekont tables.
            var predicates = new List<string> { "h.SirketKodu=@company", "ISNULL(h.Muhasebelesti,0)=0", "h.Tarih>=@from", "h.Tarih<@until" }; if (!card && !amort) { predicates.Add("h.Turu=@type"); } if (kind is "Invoice" or "Material" or "FixedAsset" or "Dekont") { predicates.Add("ISNULL(h.Durumu,0)=0"); }
            var parameters = new List<(string, object?)> { ("@company", context.Company), ("@type", type), ("@from", filter.From.ToDateTime(TimeOnly.MinValue)), ("@until", filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue)) };
            if (!context.Access.Unrestricted)
            {
                // Restricted users see rows whose BolumKodu or YetkiKodu is empty or in their
                // lists. Each filter is added only when the schema shows the table has that
                // column.
                if (columns.Contains("BolumKodu")) { predicates.Add("(NULLIF(h.BolumKodu,N'') IS NULL OR h.BolumKodu IN(SELECT value FROM " + SqlXmlList.Rows("@departments") + "))"); parameters.Add(("@departments", SqlXmlList.Serialize(context.Access.Departments))); }
                if (columns.Contains("YetkiKodu")) { predicates.Add("(NULLIF(h.YetkiKodu,N'') IS NULL OR h.YetkiKodu IN(SELECT value FROM " + SqlXmlList.Rows("@codes") + "))"); parameters.Add(("@codes", SqlXmlList.Serialize(context.Access.Codes))); }
            }
            // Depreciation rows are grouped per DemirBasId and Yil. MIN(h.Id) becomes the item id,
            // and the number reads as "Yil / DemirBasId".
            var columnsSql = amort ? "MIN(h.Id) Id,CONVERT(nvarchar(10),h.Yil)+N' / '+CONVERT(nvarchar(20),h.DemirBasId) No" : $"h.[{idColumn}] Id,h.No"; var order = amort ? " GROUP BY h.DemirBasId,h.Yil ORDER BY MIN(h.Id)" : $" ORDER BY h.Tarih,h.[{idColumn}]";
            var rows = await SqlRowReader.Read(c, null, $"SELECT {columnsSql} FROM dbo.[{table}] h WHERE {string.Join(" AND ", predicates)}{order}", settings.CommandTimeoutSeconds, ct, [.. parameters]);
            items.AddRange(rows.Select(r => new AccountingPostingItem(key, Convert.ToInt32(r["Id"]), Convert.ToString(r["No"]) ?? "", kind, "", "")));
        }
        // Candidates sharing kind and id collapse to the first one, so two type keys over the same
        // table list each document once.
        return items.GroupBy(i => (i.Kind, i.Id)).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// A null input is a dry run that returns the preview with scope and version; a non-null input
    /// posts using the scope and version from that preview. A module service that was not injected
    /// yields a 503 rule error.
    /// </summary>
    private async Task<object> ExecuteSource(string kind, int id, FinancePostingSave? input, CancellationToken ct) => kind switch
    {
        "Cash" => await documents.PostCash(id, input is null ? null : new(input.Scope, input.Version), ct),
        "Cheque" => await documents.PostCheque(id, input is null ? null : new(input.Scope, input.Version), ct),
        "Material" => materials is null ? throw new CardRuleException("Malzeme muhasebeleştirme servisi yapılandırılmamış.", 503) : await materials.PostAccounting(id, input is null ? null : new(input.Version, input.Scope, true), ct, true),
        "FixedAsset" => await ExecuteAsset(id, input, ct),
        "Depreciation" => assets is null ? throw new CardRuleException("Demirbaş muhasebeleştirme servisi yapılandırılmamış.", 503) : await assets.PostDepreciation(new(id, "12-2-5", input?.Scope ?? $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:fixed-assets", input?.Version ?? ""), input is not null, ct),
        "Dekont" => dekont is null ? throw new CardRuleException("Dekont muhasebeleştirme servisi yapılandırılmamış.", 503) : await dekont.PostAccounting(id, input, ct),
        "LetterCreditOpening" or "LetterCreditCustoms" or "LetterCreditPayment" or "LetterCreditFinalization" => collateral is null ? throw new CardRuleException("Akreditif muhasebeleştirme servisi yapılandırılmamış.", 503) : await collateral.Posting(CreditStage(kind), id, input is null ? null : new(input.Scope, input.Version), ct),
        _ => await documents.PostDocument(kind, id, input, ct)
    };
    /// <summary>
    /// Fixed-asset documents pick their program code from the stored Turu value: 1 becomes 12-2-1
    /// and 5 becomes 12-2-2; any other value is refused.
    /// </summary>
    private async Task<object> ExecuteAsset(int id, FinancePostingSave? input, CancellationToken ct)
    {
        if (assets is null) { throw new CardRuleException("Demirbaş muhasebeleştirme servisi yapılandırılmamış.", 503); }
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var selected = await SqlRowReader.Read(c, null, "SELECT Turu FROM dbo.DemirbasBelgeleri WHERE BelgeId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo));
        // A missing id, or one belonging to another company, is treated as an access denial rather
        // than as not found.
        if (selected.Count != 1) { throw new ErpAccessDeniedException(); }
        string code = Convert.ToInt32(selected[0]["Turu"]) switch { 1 => "12-2-1", 5 => "12-2-2", _ => throw new ArgumentException("Demirbaş alım veya satış belgesi seçin.") };
        return await assets.PostDocument(new(id, code, input?.Scope ?? $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:fixed-assets", input?.Version ?? ""), input is not null, ct);
    }
    /// <summary>
    /// Dry-runs every candidate. Items that pass are returned with their scope and version;
    /// failures become result rows, and the loop goes on to the next item.
    /// </summary>
    internal async Task<object> ExecutionPreview(AccountingPostingFilter filter, CancellationToken ct)
    {
        var context = await Access(false, ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var snapshot = await new AccountingPostingStore(c, null, context, settings.CommandTimeoutSeconds).Read(ct);
        var ready = await Candidates(filter, context, c, ct);
        var results = new List<object>();
        var enriched = new List<AccountingPostingItem>();
        foreach (var item in ready)
        {
            try
            {
                // The service result is serialized to JSON only so that its scope and version
                // properties can be read generically across all kinds.
                var preview = System.Text.Json.JsonSerializer.SerializeToElement(await ExecuteSource(item.Kind, item.Id, null, ct));
                enriched.Add(item with { Scope = preview.GetProperty("scope").GetString()!, Version = preview.GetProperty("version").GetString()! });
            }
            catch (Exception ex) when (ex is CardRuleException or ArgumentException or ErpAccessDeniedException or DocumentAccountingPostedException or DocumentAccountingRedirectException or CompanySelectionRequiredException or UnauthorizedAccessException)
            { results.Add(new { item.Type, Id = ex is ErpAccessDeniedException or CompanySelectionRequiredException or UnauthorizedAccessException ? 0 : item.Id, Number = ex is ErpAccessDeniedException or CompanySelectionRequiredException or UnauthorizedAccessException ? "" : item.Number, Message = ex is ErpAccessDeniedException or CompanySelectionRequiredException or UnauthorizedAccessException ? "Kaynak belge için işlem yetkiniz bulunmuyor." : ex is DocumentAccountingRedirectException ? "Belgeye bağlı fatura muhasebeleştirilmelidir." : ex.Message }); }
        }
        // Resolved counts every candidate found, including those that failed and appear only in
        // Results.
        return new { Scope = ExecutionScope, SettingsVersion = snapshot.Version, Items = enriched, Results = results, Resolved = ready.Count };
    }

    /// <summary>
    /// Posts exactly the previewed items. It rechecks scope, settings version and candidate
    /// membership before posting anything.
    /// </summary>
    internal async Task<object> Execute(AccountingPostingRun input, CancellationToken ct)
    {
        var context = await Access(true, ct);
        // Empty lists, duplicate kind-id pairs or a scope from another user, company or branch are
        // all refused as access denials.
        if (input.Scope != ExecutionScope || input.Items is not { Length: > 0 } || input.Items.Select(i => (i.Kind, i.Id)).Distinct().Count() != input.Items.Length) { throw new ErpAccessDeniedException(); }
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var snapshot = await new AccountingPostingStore(c, null, context, settings.CommandTimeoutSeconds).Read(ct);
        if (snapshot.Version != input.SettingsVersion) { throw new CardRuleException("Muhasebeleştirme ayarları değişti. Önizlemeyi yeniden hazırlayın.", 409); }
        // The filter is run again so that items posted or changed since the preview drop out.
        // Membership is checked on type key, kind and id together.
        var ready = await Candidates(input.Filter, context, c, ct);
        var allowed = ready.Select(i => (i.Type, i.Kind, i.Id)).ToHashSet();
        if (input.Items.Any(i => !allowed.Contains((i.Type, i.Kind, i.Id)) || string.IsNullOrWhiteSpace(i.Scope) || string.IsNullOrWhiteSpace(i.Version))) { throw new CardRuleException("Seçili belge listesi veya kapsamı değişti. Önizlemeyi yeniden hazırlayın.", 409); }
        var results = new List<object>();
        foreach (var item in input.Items)
        {
            // Each item is posted separately with no enclosing transaction here. A listed
            // exception records a failure and continues; any other exception ends the run and
            // reaches Result.
            try { var posted = await ExecuteSource(item.Kind, item.Id, new(item.Scope, item.Version), ct); results.Add(new { item.Type, item.Id, item.Number, Success = true, Result = (object?)posted, Message = (string?)null }); }
            catch (Exception ex) when (ex is CardRuleException or ArgumentException or ErpAccessDeniedException or DocumentAccountingPostedException)
            { results.Add(new { item.Type, item.Id, item.Number, Success = false, Result = (object?)null, Message = (string?)(ex is ErpAccessDeniedException ? "Kaynak belge için işlem yetkiniz bulunmuyor." : ex.Message) }); }
        }
        // Each result row keeps the item's type, id and number so the client can match it to its
        // preview row.
        return new { Results = results };
    }
}
