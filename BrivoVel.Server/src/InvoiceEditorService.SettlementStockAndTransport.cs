/*
 * Supplies the settlement, stock and transport parts of the invoice editor: listing the cash
 * boxes, cards and POS accounts a user may pick, checking settlement dates against locks, drawing
 * a free settlement number, rechecking a stored invoice header's scope, serial/variant lookups,
 * stock-level checks and carrier/driver snapshots. Most methods take an open SqlConnection and,
 * during a save, a SqlTransaction. Queries run under that transaction use HOLDLOCK or UPDLOCK, so
 * the rows they read stay locked until commit. Access rules come from identities.CustomersAsync
 * for the current user and the program derived from kind.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns a dictionary with the keys "cash", "card" and "pos", each holding an array of {id,
    /// code, name}. Each tuple gives the table, id column, code column and name column read for
    /// that kind.
    /// </summary>
    async Task<object> SettlementOptions(SqlConnection c, string kind, int type, CancellationToken ct)
    {
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program(kind));
        var result = new Dictionary<string, object>(); (string K, string T, string I, string C, string N) cash = ("cash", "KasaKartlari", "ID", "KasaKodu", "Adi"); (string K, string T, string I, string C, string N) card = ("card", "KrediKartlari", "Id", "KartSon4No", "KartAdi");
        (string K, string T, string I, string C, string N) pos = ("pos", "VisaPoslar", "PosId", "Kodu", "Adi");
        foreach (var definition in new[] { cash, card, pos })
        {
            // Cards are offered only for types 1 and 4, and POS accounts only for sales types.
            // Otherwise the key gets an empty array, so the caller still receives all three keys.
            if (definition.K == "card" && !(type == 1 || type == 4) || definition.K == "pos" && !InvoiceDocumentTypes.Sales(type)) { result[definition.K] = Array.Empty<object>(); continue; }
            var rows = await Rows(c, null, $"SELECT * FROM dbo.[{definition.T}] WHERE SirketKodu=@company ORDER BY [{definition.I}]", ct, ("@company", menu.SirketNo));
            // A row is kept when Aktif is absent, not a bool, or true. Cards and POS rows must
            // also have DovizTuru at most 1, while cash boxes skip that test. Unless access is
            // unrestricted, a non-empty YetkiKodu or BolumKodu must be among the user's codes or
            // departments. For example, a card with BolumKodu "B2" is dropped for a user whose
            // only department is "B1".
            result[definition.K] = rows.Where(r => r.GetValueOrDefault("Aktif") is not bool a || a).Where(r => definition.K == "cash" || N(r, "DovizTuru") <= 1).Where(r => access.Unrestricted || ((string.IsNullOrEmpty(S(r, "YetkiKodu")) || access.Codes.Contains(S(r, "YetkiKodu"))) && (string.IsNullOrEmpty(S(r, "BolumKodu")) || access.Departments.Contains(S(r, "BolumKodu"))))).Select(r => new { id = (int)N(r, definition.I), code = S(r, definition.C), name = S(r, definition.N) }).ToArray();
        }
        return result;
    }

    async Task CheckSettlementDates(SqlConnection c, SqlTransaction t, InvoiceSettlementInput input, Dictionary<string, object> account, IEnumerable<DateTime> dates, CancellationToken ct)
    {
        // Cash checks lock module 4, card checks modules 8 and 5, and any other mode checks
        // modules 2 and 5. Lock rows with module -1 match in every case.
        int[] modules = input.Mode == "cash" ? new[] { 4 } : input.Mode == "card" ? new[] { 8, 5 } : new[] { 2, 5 };
        foreach (var date in dates.Distinct())
        {
            // For cash, the account's own KilitTarihi also applies. A date on or before that day
            // fails, and only dates are compared, so the time of day is ignored.
            if (input.Mode == "cash" && account.GetValueOrDefault("KilitTarihi") is DateTime locked && date.Date <= locked.Date) throw new CardRuleException("Kasa geçmişi bu tarihe kadar kilitli.");
            // The IN list is built from integers alone. HOLDLOCK keeps the lock rows read
            // unchanged until the transaction ends.
            var locks = await Rows(c, t, "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1," + string.Join(',', modules) + ") AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", menu.SirketNo), ("@date", date));
            if (locks.Count > 0) throw new CardRuleException("Bağlı ödeme modülü bu tarihte kilitli.");
        }
    }

    /// <summary>
    /// Draws numbers from the template for this company, user, department, module and operation
    /// until one is not yet used in the given table. It gives up after 1000 tries.
    /// </summary>
    async Task<string> SettlementNumber(SqlConnection c, SqlTransaction t, int module, int operation, string department, string table, string key, CancellationToken ct)
    {
        var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, department, module, operation);
        for (var attempt = 0; attempt < 1000; attempt++)
        {
            var options = await ErpNumbering.Read(c, t, scope, ct, true);
            // The user's own dynamic template is preferred, and the standard template is the
            // fallback.
            var option = options.FirstOrDefault(x => x.Mode == "dynamic" && x.UserId == scope.UserId) ?? options.FirstOrDefault(x => x.Mode == "standard");
            if (option == null || string.IsNullOrEmpty(option.Preview)) throw new CardRuleException($"Kapalı ödeme için {module}/{operation} numara şablonu tanımlayın.");
            // The previewed number is consumed before it is checked. A taken number therefore
            // still advances the counter, and the next loop reads the following number.
            await ErpNumbering.Consume(c, t, scope, option.Mode, option.Id, option.Preview, ct, false);
            // For module 4, a number only clashes with rows of the same Turu, so it may repeat
            // under another operation.
            var typeFilter = module == 4 ? " AND Turu=@operation" : "";
            // UPDLOCK,HOLDLOCK keep the looked-up key range locked until commit, even when no row
            // is found.
            var rows = await Rows(c, t, $"SELECT TOP(1) [{key}] FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no{typeFilter}", ct, ("@company", menu.SirketNo), ("@no", option.Preview), ("@operation", operation));
            if (rows.Count == 0) return option.Preview;
        }
        throw new CardRuleException("Kapalı ödeme numara şablonundaki sıradaki 1000 numara kullanımda. Şablon sayacını kontrol edin.");
    }

    /// <summary>
    /// Rechecks a stored header against the current user. The company must match, the document type
    /// must be allowed for kind, and the department must exist in this company. Returns null when
    /// there is no customer; otherwise returns a log name built from the customer's code and name.
    /// </summary>
    async Task<string?> ValidateInvoiceSnapshotScope(SqlConnection c, SqlTransaction t, string kind, Dictionary<string, object?> header, CancellationToken ct)
    {
        if (S(header, "SirketKodu") != menu.SirketNo) throw new ErpAccessDeniedException();
        await ValidateDocumentList(kind, (int)N(header, "Turu"), ct);
        var rows = await Rows(c, t, "SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@department AND SirketKodu=@company", ct, ("@department", S(header, "BolumKodu")), ("@company", menu.SirketNo));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // The user is reloaded by Id, so access reflects the stored identity; a missing user is
        // denied.
        var actor = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(actor, menu.SirketNo, ct, Program(kind));
        // An empty header YetkiKodu passes this check, but the header department must always be
        // held.
        if (!access.Unrestricted && (!access.Departments.Contains(S(header, "BolumKodu")) || (S(header, "YetkiKodu").Length > 0 && !access.Codes.Contains(S(header, "YetkiKodu"))))) throw new ErpAccessDeniedException();
        if (N(header, "CariId") <= 0)
        {
            return null;
        }
        var customers = await Rows(c, t, "SELECT YetkiKodu,BolumKodu,Turu,Kodu,Adi FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", (int)N(header, "CariId")), ("@company", menu.SirketNo));
        var customer = customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // With a customer, both the header's and the customer's non-empty authority codes must be
        // held. The customer's department, if set, must be held too, and its Turu must not be
        // hidden.
        if (!access.Unrestricted && (!access.Departments.Contains(S(header, "BolumKodu")) || (!string.IsNullOrEmpty(S(customer, "BolumKodu")) && !access.Departments.Contains(S(customer, "BolumKodu"))) || new[] { S(header, "YetkiKodu"), S(customer, "YetkiKodu") }.Any(code => code.Length > 0 && !access.Codes.Contains(code)) || access.HiddenTypes.Contains((short)N(customer, "Turu")))) throw new ErpAccessDeniedException();
        return ErpBusinessLog.RecordName(customer["Kodu"], customer["Adi"]);
    }

    internal async Task<object> SpecialLineLookup(string kind, string target, int material, string? search, CancellationToken ct, bool dispatch = false)
    {
        // Input is validated before authorization: a positive material, a target of serials or
        // variants, and a search of at most 100 characters.
        if (material <= 0 || target is not ("serials" or "variants") || search?.Length > 100) throw new ArgumentException("Seri/varyant seçim türü veya malzemesi geçersiz.");
        if (dispatch) await DispatchAuthorize(kind, "lookup", ct); else await AuthorizeLookup(kind, ct);
        if (Demo) return new { rows = Array.Empty<object>() };
        // The dispatch flag switches both the authorization call and the program used for access.
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, dispatch ? DispatchDocumentTypes.Program(kind) : Program(kind));
        using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var materials = await Rows(c, null, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", material), ("@company", menu.SirketNo));
        var m = materials.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The material must exist in this company and fall within the user's record scope before
        // any references are read.
        if (!RecordInScope(access, m)) throw new ErpAccessDeniedException();
        var rows = await MaterialSpecialReferenceReader.Read(c, null, settings.CommandTimeoutSeconds, menu.SirketNo, target, material, search ?? "", ct);
        return new { rows };
    }

    async Task<Dictionary<string, object?>> StockBalance(SqlConnection c, SqlTransaction t, int material, string warehouse, DateTime date, int excludingInvoice, CancellationToken ct, int excludingType = 0) => (await Rows(c, t, @"SELECT
              (SELECT ISNULL(SUM(AnaMiktari*GirisCikisKodu),0) FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND AmbarKodu=@warehouse AND Tarih<=@date AND (@id=0 OR (@type=0 AND (ISNULL(BelgeId,0)<>@id OR Turu>=10)) OR (@type>0 AND (ISNULL(BelgeId,0)<>@id OR ISNULL(Turu,0)<>@type)))) Available,
              (SELECT ISNULL(SUM(AnaMiktari-CASE WHEN GerceklesenAnaMiktar>AnaMiktari THEN AnaMiktari ELSE GerceklesenAnaMiktar END),0) FROM dbo.SiparisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND AmbarKodu=@warehouse AND Tarih<=@date AND RezerveEdilsin=1) Reserved",
              ct, ("@company", menu.SirketNo), ("@material", material), ("@warehouse", warehouse), ("@date", date), ("@id", excludingInvoice), ("@type", excludingType))).Single();

    async Task ValidateStock(SqlConnection c, SqlTransaction t, InvoiceEditInput input, Dictionary<string, object?> warehouse, Dictionary<int, Dictionary<string, object?>> materials, CancellationToken ct, int excludingType = 0)
    {
        if (!InvoiceDocumentTypes.StockSale(input.Type)) return;
        var issues = new List<InvoiceStockIssue>();
        // Groups are visited in ascending material id, so parameter and balance locks are taken in
        // the same order for any line order.
        foreach (var group in input.Lines.GroupBy(l => l.MaterialId).OrderBy(g => g.Key))
        {
            var material = materials[group.Key];
            // Materials whose SeriNegatifSeviyeIzinli value is present are skipped.
            if (Present(material.GetValueOrDefault("SeriNegatifSeviyeIzinli"))) continue;
            var parameters = await Rows(c, t, "SELECT NegatifSeviyeDurumu,GuvenliStokDurum,GuvenliStok FROM dbo.MalzemeAmbarParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@material AND AmbarId=@warehouse", ct, ("@material", group.Key), ("@warehouse", input.WarehouseId));
            // With no parameter row there is nothing to check; more than one row is rejected.
            if (parameters.Count == 0) continue;
            if (parameters.Count != 1) throw new ArgumentException("Malzeme/ambar stok parametresi birden fazla tanımlı: " + S(material, "Kodu"));
            var old = await StockBalance(c, t, group.Key, S(warehouse, "AmbarKodu"), input.Date, input.Id, ct, excludingType);
            // Quantities are converted to the base unit; for example, 3 boxes with factor 12 give
            // 36.
            var quantity = group.Sum(l => l.Quantity * InvoiceUnits.Resolve(material, l).Factor);
            var available = N(old, "Available"); var reserved = N(old, "Reserved");
            foreach (var issue in InvoiceStockRules.Check(available, quantity, reserved, (int)N(parameters[0], "NegatifSeviyeDurumu"), (int)N(parameters[0], "GuvenliStokDurum"), N(parameters[0], "GuvenliStok"))) issues.Add(InvoiceStockRules.Describe(issue, S(material, "Kodu"), S(material, "Adi"), available, quantity, reserved, N(parameters[0], "GuvenliStok")));
        }
        // Blocking issues always stop the save. Non-blocking issues pass only when the user has
        // confirmed the stock warning.
        if (issues.Any(i => i.Blocking)) throw new CardRuleException("Stok seviyesi nedeniyle kayıt durduruldu.\n" + string.Join("\n", issues.Select(i => i.Message)));
        if (issues.Count > 0 && !input.StockWarningConfirmed) throw new CardRuleException("Stok seviyesi için onay gerekiyor.\n" + string.Join("\n", issues.Select(i => i.Message)));
    }

    internal async Task<object> TransportLookups(string kind, int carrierId, int driverId, CancellationToken ct, string? contextProgram = null)
    { await AuthorizeLookup(kind, ct, contextProgram); if (carrierId < 0 || driverId < 0) throw new ArgumentException("Taşıyıcı seçimi geçersiz."); if (Demo) return new { carriers = Array.Empty<object>(), drivers = Array.Empty<object>() }; using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await TransportOptions(c, new() { ["TasiyiciFirmaId"] = carrierId, ["TasiciPersonelId"] = driverId }, ct); }

    async Task<object> TransportOptions(SqlConnection c, Dictionary<string, object?> header, CancellationToken ct, SqlTransaction? t = null)
    {
        // A carrier with a null Aktif counts as active. An inactive carrier stays in the list when
        // it is the current one.
        var carriers = await Rows(c, t, "SELECT Id id,Kodu code,Adi name,Plaka plate,YabanciPlaka foreignPlate FROM dbo.TasiyiciFirma WHERE SirketKodu=@company AND (ISNULL(Aktif,1)=1 OR Id=@current) ORDER BY Kodu,Id", ct, ("@company", menu.SirketNo), ("@current", (int)N(header, "TasiyiciFirmaId")));
        var drivers = await Rows(c, t, "SELECT Id id,CONCAT(Adi,' ',Soyadi) name,Plaka plate,YabanciPlaka foreignPlate FROM dbo.TasiyiciPersoneller WHERE SirketKodu=@company AND (ISNULL(Aktif,1)=1 OR Id=@current) ORDER BY Adi,Soyadi,Id", ct, ("@company", menu.SirketNo), ("@current", (int)N(header, "TasiciPersonelId")));
        return new { carriers, drivers };
    }

    async Task<Dictionary<string, object?>> TransportSnapshot(SqlConnection c, SqlTransaction t, InvoiceTransport? value, CancellationToken ct)
    {
        // A null transport becomes an empty one after validation.
        InvoiceTransportRules.Validate(value);
        value ??= new(0, 0, "", false, null);
        Dictionary<string, object?>? carrier = null; Dictionary<string, object?>? driver = null;
        // A chosen carrier or driver must be active and belong to this company, or the save is
        // rejected.
        if (value.CarrierId > 0) { var rows = await Rows(c, t, "SELECT * FROM dbo.TasiyiciFirma WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1", ct, ("@id", value.CarrierId), ("@company", menu.SirketNo)); carrier = rows.SingleOrDefault() ?? throw new ArgumentException("Taşıyıcı firma aktif değil veya bu şirkete ait değil."); }
        if (value.DriverId > 0) { var rows = await Rows(c, t, "SELECT * FROM dbo.TasiyiciPersoneller WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1", ct, ("@id", value.DriverId), ("@company", menu.SirketNo)); driver = rows.SingleOrDefault() ?? throw new ArgumentException("Taşıyıcı personel aktif değil veya bu şirkete ait değil."); }
        // The typed plate is trimmed and upper-cased, so " 34abc12 " becomes "34ABC12". If it is
        // empty, the driver's plate is used, then the carrier's.
        string plate = value.Plate.Trim().ToUpperInvariant(); if (plate == "") plate = driver != null ? S(driver, "Plaka") : carrier != null ? S(carrier, "Plaka") : "";
        return new() { ["TasiyiciFirmaId"] = value.CarrierId, ["TasiciPersonelId"] = value.DriverId, ["TasiyiciPlaka"] = plate, ["TasiyiciAdi"] = carrier == null ? "" : S(carrier, "Adi"), ["TasiyiciVkno"] = carrier == null ? "" : S(carrier, "VergiNo"), ["YabanciPlaka"] = value.ForeignPlate };
    }
}
