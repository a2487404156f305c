/*
 * Saves and deletes material prices, copies prices between cards, and serves the quick material
 * creation and quick price screens of the partial MaterialService. SavePrice checks the client's
 * tokens and permissions. In one serializable transaction it then rereads the card and its prices,
 * compares versions to detect concurrent edits, builds and numbers the row, writes it, logs the
 * action and commits. Each quick-create and quick-price entry point first resolves access through
 * its own helper, then opens a company connection and hands the work to a store. PricePermissions
 * feeds SavePrice, the copy check and the quick price helper, while CopyMaterialPrices works
 * inside a connection and transaction supplied by its caller.
 */
using System.Data;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    /// <summary>
    /// An input Id of 0 adds a new price, a positive Id edits or deletes that price of material id,
    /// and the result carries the saved or deleted price id.
    /// </summary>
    internal async Task<object> SavePrice(int id, MaterialPriceSave input, CancellationToken ct)
    {
        // A null token fails the length test as well, because null is never equal to 64, so
        // missing tokens are rejected before any database work.
        if (id <= 0 || input.Id < 0 || input.Version?.Length != 64 || input.Scope?.Length != 64 || input.RelatedVersion?.Length != 64) throw new CardRuleException("Fiyat kayıt isteği geçersiz.", 400);
        // Value rules are skipped for deletes, since the values are not used then.
        if (!input.Delete) MaterialPriceRules.Validate(input.Values);
        if (Demo) throw new CardRuleException("Örnek ortamda fiyat kaydı kapalıdır.", 409);
        CustomerAccess access = await Access(ct);
        if (!await CanEdit(ct)) throw new ErpAccessDeniedException();
        var permissions = await PricePermissions(ct);
        if (input.Scope != ScopeToken()) throw new CardRuleException("Şirket veya kullanıcı değişti. Fiyat listesini yeniden açın.", 409);
        using var c = menu!.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the card and price rows read below locked until commit, so
        // the version comparison still holds when the save runs.
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var material = await Row(c, t, id, access, true, ct);
        var store = new SqlMaterialPriceStore(settings!, menu.SirketNo);
        var rows = await store.Read(c, t, id, ct);
        // The card fingerprint and the version of the whole price set must both match what the
        // client last loaded, or nothing is written and a 409 is returned.
        if (input.Version != MaterialCardRules.Fingerprint(Strings(material)) || input.RelatedVersion != SqlMaterialCreationStore.Version(rows)) throw new CardRuleException("Kart veya fiyatlar değişti. Listeyi yeniden açın.", 409);
        // A nonzero Id must belong to this material's price rows; an id from another material is
        // reported as access denied rather than as not found.
        Dictionary<string, object>? current = input.Id == 0 ? null : rows.SingleOrDefault(r => Convert.ToInt32(r["ID"]) == input.Id) ?? throw new ErpAccessDeniedException();
        // The stored type is authorized before any change, so a user cannot edit or delete a price
        // of a type they may not handle; the resulting type is checked again after merging.
        if (current != null) MaterialPriceRules.Authorize(Convert.ToInt32(current["Turu"] ?? -1), permissions.Product, permissions.Sales);
        int priceId = input.Id;
        if (input.Delete)
        {
            if (current == null) throw new CardRuleException("Silinecek fiyatı seçin.", 400);
            await store.Delete(c, t, id, input.Id, ct);
        }
        else
        {
            // Edits start from the stored row, limited to the columns the store knows. New prices
            // start from defaults: active, VAT-exclusive, zero price, a start on the first day of
            // the current year and a far-future end.
            Dictionary<string, object?> values = current?.Where(p => SqlMaterialPriceStore.Fields.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value) ?? new()
        {
            ["No"] = "", ["Aciklama"] = "", ["Turu"] = 0, ["Aktif"] = true, ["KdvDahil"] = false, ["Fiyat"] = 0m, ["DovizTuru"] = 1,
            ["BaslangicTarihi"] = new DateTime(DateTime.Today.Year, 1, 1), ["BitisTarihi"] = new DateTime(9999, 12, 31), ["OdemeId"] = 0,
            ["VaryantTablosuId"] = 0, ["OzelKodu"] = "", ["OdemeKodu"] = ""
        };
            // FiyatYeni is handled separately below. Date fields must be exactly yyyy-MM-dd in
            // invariant culture, and other fields are parsed by the type that
            // MaterialPriceRules.Fields gives for the key.
            foreach (var p in input.Values.Where(p => p.Key != "FiyatYeni")) values[p.Key] = MaterialPriceRules.Fields[p.Key] == "date" ? (DateTime.TryParseExact(p.Value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : throw new CardRuleException("Fiyat tarihi geçersiz: " + p.Key, 400)) : MaterialCardEditing.Parse(p.Key, MaterialPriceRules.Fields[p.Key], p.Value);
            // A missing type becomes -1, which is passed to Authorize unchanged.
            int type = Convert.ToInt32(values.GetValueOrDefault("Turu") ?? -1);
            MaterialPriceRules.Authorize(type, permissions.Product, permissions.Sales);
            // The keys come from the rule table rather than from the input, so every empty Cari
            // field and an empty AmbarKodu, on new rows too, are stored as "*".
            foreach (string k in MaterialPriceRules.Fields.Keys.Where(k => k.StartsWith("Cari") || k == "AmbarKodu")) if (string.IsNullOrEmpty(Convert.ToString(values.GetValueOrDefault(k))) ) values[k] = "*";
            // The check runs on merged values, so changing only one end is still compared with the
            // stored other end; equal dates pass.
            if (Convert.ToDateTime(values["BaslangicTarihi"]) > Convert.ToDateTime(values["BitisTarihi"])) throw new CardRuleException("Fiyat bitiş tarihi başlangıçtan önce olamaz.", 400);
            // Fiyat is recomputed only when the price, its VAT flag or its type is sent, and
            // otherwise the stored value stays as it is.
            if (input.Values.ContainsKey("FiyatYeni") || input.Values.ContainsKey("KdvDahil") || input.Values.ContainsKey("Turu"))
            {
                // With FiyatYeni, a parse result that is not a decimal becomes null and is
                // rejected below. Without it, an existing row's display price is rebuilt from its
                // stored price, VAT flag, old type and the card's rates, and a new row uses 0.
                decimal? price = input.Values.TryGetValue("FiyatYeni", out string? raw) ? MaterialCardEditing.Parse("FiyatYeni", "number", raw) as decimal? :
                    current == null ? 0m : MaterialCardCalculations.Price(current["Fiyat"] == null ? null : Convert.ToDecimal(current["Fiyat"]), current["KdvDahil"] is true, Convert.ToInt32(current["Turu"] ?? 0), Convert.ToDecimal(material.GetValueOrDefault("Kdv") ?? 0), Convert.ToDecimal(material.GetValueOrDefault("AlisKdv") ?? 0));
                if (price == null) throw new CardRuleException("Fiyat boş olamaz.", 400);
                // For VAT-inclusive prices the stored Fiyat is the net amount, using Kdv for type
                // 0 and AlisKdv for other types, rounded to the store's price scale. The type used
                // here is the merged one, so a type change takes the new type's rate.
                values["Fiyat"] = values["KdvDahil"] is true ? MaterialCardCalculations.PriceExcludingVat(price.Value, Convert.ToDecimal(material.GetValueOrDefault(type == 0 ? "Kdv" : "AlisKdv") ?? 0), await store.PriceScale(c, t, ct)) : price.Value;
            }
            // The department always comes from the card, overriding anything in the input.
            values["BolumKodu"] = material.GetValueOrDefault("BolumKodu");
            await store.ValidateReferences(c, t, id, values, ct);
            if (input.Id == 0)
            {
                // Each price type gets its own numbering slot, 100 + type, under the card's
                // department, so type 2 uses 102.
                var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, Convert.ToString(material.GetValueOrDefault("BolumKodu")) ?? "", 1, 100 + type);
                var option = (await ErpNumbering.Read(c, t, scope, ct)).FirstOrDefault(n => n.Mode == "standard");
                // A blank code takes the standard template's preview, and with no standard
                // template the request fails with 400.
                if (string.IsNullOrWhiteSpace(Convert.ToString(values["No"]))) values["No"] = option?.Preview ?? throw new CardRuleException("Fiyat kodu girin veya ERP numara şablonu tanımlayın.", 400);
                // The sequence is consumed only when the final code equals the preview, so a code
                // typed by the user leaves the template's counter unchanged.
                if (option?.Preview == Convert.ToString(values["No"])) await ErpNumbering.Consume(c, t, scope, option.Mode, option.Id, option.Preview, ct);
            }
            // This catches edits whose input blanked an existing code.
            if (string.IsNullOrWhiteSpace(Convert.ToString(values["No"]))) throw new CardRuleException("Fiyat kodu boş olamaz.", 400);
            priceId = await store.Save(c, t, id, input.Id, values, ct);
        }
        var accountant = menu.AktifKullanici;
        // The log row is written in the same transaction, so a failed log write leaves the price
        // change uncommitted. Exactly one of the add, change and delete flags is true.
        await SqlRecordWriter.Write(c, t, "Log", "ID", 0, new Dictionary<string, object?>
        {
            ["Tarih"] = DateTime.Now,
            ["Header"] = "Web App · Malzeme fiyatı " + (input.Delete ? "sildi" : input.Id == 0 ? "ekledi" : "değiştirdi"),
            ["Details"] = "Web App · Malzeme kimliği: " + id + "; fiyat kimliği: " + priceId,
            ["KullaniciId"] = accountant.Id, ["KullaniciAdiSoyadi"] = accountant.DisplayName + " · Web App",
            ["SirketKodu"] = menu.SirketNo, ["KayitId"] = id, ["ModuleNo"] = 1, ["ProgramNo"] = 0,
            ["Ekleme"] = !input.Delete && input.Id == 0, ["Degistirme"] = !input.Delete && input.Id > 0, ["Silme"] = input.Delete
        }, settings!.CommandTimeoutSeconds, ct);
        // Until this commit, any exception disposes the transaction without committing, and
        // SqlTransaction rolls back on dispose.
        await t.CommitAsync(ct);
        return new { priceId };
    }

    /// <summary>
    /// Product governs type 0 prices and Sales governs other types. Admins get both without a
    /// database read, and other users are read from the system database.
    /// </summary>
    private async Task<(bool Product, bool Sales)> PricePermissions(CancellationToken ct)
    {
        if (menu!.AktifKullanici.Admin) return (true, true);
        using var s = menu.SistemBaglantisiOlustur();
        await s.OpenAsync(ct);
        return await SqlMaterialPriceStore.Permissions(s, menu.AktifKullanici.Id, settings!.CommandTimeoutSeconds, ct);
    }
    private async Task AssertCopyPricePermission(List<Dictionary<string, object?>> prices, CancellationToken ct)
    {
        var p = await PricePermissions(ct);
        foreach (var price in prices)
        {
            int t = Convert.ToInt32(price.GetValueOrDefault("Turu") ?? -1);
            // Only types 0 to 2 can be copied, and a missing type becomes -1 and is rejected with
            // 400.
            if (t is < 0 or > 2) throw new CardRuleException("Kopyalanacak fiyat türü desteklenmiyor.", 400);
            if (t == 0 ? !p.Product : !p.Sales) throw new ErpAccessDeniedException();
        }
    }
    /// <summary>
    /// Inserts a copy of each given price on card id, using the caller's connection and
    /// transaction. The variants map links source variant table ids to target ids and is needed
    /// only for variant-linked prices.
    /// </summary>
    private async Task CopyMaterialPrices(SqlConnection c, SqlTransaction t, int id, Dictionary<string, object?> source, Dictionary<string, object?> target, List<Dictionary<string, object?>> prices, CancellationToken ct, IReadOnlyDictionary<int, int>? variants = null)
    {
        var store = new SqlMaterialPriceStore(settings!, menu!.SirketNo);
        foreach (var price in prices)
        {
            int sourceVariant = Convert.ToInt32(price.GetValueOrDefault("VaryantTablosuId") ?? 0);
            // A price tied to a variant cannot be copied unless that variant has a target in the
            // map, and this is checked before any number is consumed for the row.
            if (sourceVariant > 0 && (variants == null || !variants.ContainsKey(sourceVariant))) throw new CardRuleException("Varyant bağlantılı fiyat için kaynak varyantları da kopyalayın.", 409);
            int type = Convert.ToInt32(price["Turu"]);
            string? department = Convert.ToString(target["BolumKodu"]);
            var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, department, 1, 100 + type);
            // Unlike SavePrice, copying has no manual code: a standard template with a non-empty
            // preview is required, and each copied price consumes one number.
            var option = (await ErpNumbering.Read(c, t, scope, ct)).FirstOrDefault(n => n.Mode == "standard" && !string.IsNullOrEmpty(n.Preview)) ?? throw new CardRuleException("Kopyalanacak fiyat için ERP standart numara şablonu tanımlanmalıdır.", 409);
            await ErpNumbering.Consume(c, t, scope, option.Mode, option.Id, option.Preview!, ct);
            Dictionary<string, object?> values = price.Where(p => SqlMaterialPriceStore.Fields.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            values["No"] = option.Preview;
            values["BolumKodu"] = department;
            if (sourceVariant > 0) values["VaryantTablosuId"] = variants![sourceVariant];
            // Stored net prices of VAT-inclusive rows are first grossed up with the source card's
            // rates, then netted with the target card's rate for the type. The gross price shown
            // to users stays the same when the two cards' rates differ.
            if (price["KdvDahil"] is true && price["Fiyat"] != null)
            {
                decimal gross = MaterialCardCalculations.Price(Convert.ToDecimal(price["Fiyat"]), true, type,
                    Convert.ToDecimal(source.GetValueOrDefault("Kdv") ?? 0), Convert.ToDecimal(source.GetValueOrDefault("AlisKdv") ?? 0))!.Value;
                values["Fiyat"] = MaterialCardCalculations.PriceExcludingVat(gross, Convert.ToDecimal(target.GetValueOrDefault(type == 0 ? "Kdv" : "AlisKdv") ?? 0), await store.PriceScale(c, t, ct));
            }
            await store.ValidateReferences(c, t, id, values, ct);
            // An id of 0 makes Save insert a new row.
            await store.Save(c, t, id, 0, values, ct);
        }
    }

    /// <summary>
    /// Shared entry check for quick creation: it is blocked in the demo setup, loads the menu and
    /// returns customer access for right "1-2-11".
    /// </summary>
    private async Task<CustomerAccess> QuickCreateAccess(CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda hızlı malzeme kaydı kullanılamıyor.", 409);
        await menu!.YukleAsync(ct);
        return await identities!.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "1-2-11");
    }

    internal async Task<object> QuickCreateDefinition(CancellationToken ct)
    {
        // In demo mode a definition with an empty scope and no add right is returned instead of an
        // error, so the form can still open.
        if (Demo) return new
        {
            Scope = "",
            Add = false,
            Demo = true
        };
        // Loads the menu before ScopeToken and the permission lookup read the active user and
        // company.
        await QuickCreateAccess(ct);
        string token = ScopeToken();
        bool add = await identities!.CustomerPermission(menu!.AktifKullanici, "Ekle", ct, "1-2-11");
        return new
        {
            Scope = token,
            Add = add,
            Demo = false
        };
    }
    internal async Task<object> QuickCreateLookup(string search, int page, int size, string sort,
        bool descending, string filters, CancellationToken ct)
    {
        CustomerAccess access = await QuickCreateAccess(ct);
        using SqlConnection system = menu!.SirketBaglantisiOlustur();
        await system.OpenAsync(ct);
        return await new SqlMaterialQuickCreateStore(settings!, menu.SirketNo).Lookup(system, access, search, page, ct, size, sort, descending, filters);
    }
    internal async Task<object> QuickCreateSource(int id, CancellationToken ct)
    {
        CustomerAccess access = await QuickCreateAccess(ct);
        using SqlConnection system = menu!.SirketBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The source version uses the same hashing as the price set in SavePrice, so the client
        // can send it back with the save request.
        var source = await new SqlMaterialQuickCreateStore(settings!, menu.SirketNo).Source(system, null, access, id, ct);
        return new
        {
            Id = id,
            SourceCode = source.GetValueOrDefault("Kodu"),
            SourceName = source.GetValueOrDefault("Adi"),
            Scope = ScopeToken(),
            SourceVersion = SqlMaterialCreationStore.Version([source])
        };
    }
    internal async Task<object> QuickCreateSave(MaterialQuickSave input, CancellationToken ct)
    {
        // The order is input rules, then access, then the add right, then the scope token, so
        // malformed input fails before any permission lookup.
        MaterialQuickCreate.Validate(input);
        CustomerAccess access = await QuickCreateAccess(ct);
        if (!await identities!.CustomerPermission(menu!.AktifKullanici, "Ekle", ct, "1-2-11")) throw new ErpAccessDeniedException();
        if (input.Scope != ScopeToken()) throw new CardRuleException("Şirket veya kullanıcı değişti. Formu yeniden açın.", 409);
        using SqlConnection system = menu.SirketBaglantisiOlustur();
        await system.OpenAsync(ct);
        return await new SqlMaterialQuickCreateStore(settings!, menu.SirketNo).Apply(system, access, input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    }

    /// <summary>
    /// Resolves everything the quick price screen needs under right "1-2-10": the record context
    /// with the user's active department, the edit right and both price-type flags. With write set,
    /// a user without the edit right is refused.
    /// </summary>
    private async Task<(PriceRecordContext Context, bool Edit, bool Product, bool Sales)> QuickPriceAccess(
        CancellationToken ct, bool write = false)
    {
        if (Demo) throw new CardRuleException("Hızlı fiyat güncelleme için ERP bağlantısı gereklidir.", 409);
        await menu!.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici;
        if (!await identities!.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, "1-2-10");
        bool edit = await identities.CustomerPermission(user, "Duzenle", ct, "1-2-10");
        (bool product, bool sales) = await PricePermissions(ct);
        if (write && !edit) throw new ErpAccessDeniedException();
        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null,
            "SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id", settings!.CommandTimeoutSeconds, ct,
            ("@id", user.Id));
        // Single requires exactly one user row and throws when the user is missing or duplicated.
        Dictionary<string, object?> profile = rows.Single();
        return (new PriceRecordContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName,
            Convert.ToString(profile["AktifBolum"]) ?? "", access), edit, product, sales);
    }

    internal async Task<object> QuickPrices(CancellationToken ct)
    {
        var access = await QuickPriceAccess(ct);
        using var connection = menu!.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        object context = await new QuickPriceStore(connection, settings!, access.Context).Context(ct);
        // The flags are returned with the context, so the client can decide what may be edited.
        return new { Context = context, access.Edit, access.Product, access.Sales };
    }

    internal async Task<object> QuickPriceList(QuickPriceOptions options, CancellationToken ct)
    {
        var access = await QuickPriceAccess(ct);
        using var connection = menu!.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new QuickPriceStore(connection, settings!, access.Context).List(options, ct);
    }
    internal async Task<object> SaveQuickPrices(QuickPriceSave input, CancellationToken ct)
    {
        var access = await QuickPriceAccess(ct, true);
        using var connection = menu!.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The price-type flags go to the store, which applies them to the submitted rows.
        return await new QuickPriceStore(connection, settings!, access.Context)
            .Save(input, access.Product, access.Sales, ct);
    }
}
