/*
 * Serves the barcode lookup and list, the barcode editor and the bulk-update grid for material
 * cards. Each entry point loads the session's user and company, works out the customer access
 * scope and checks permissions before it opens a company connection. Barcode edits use a two-step
 * optimistic protocol. BarcodeContext hands out fingerprints of the card, its barcodes and the
 * session scope. SaveBarcode re-reads the same data in a serializable transaction and rejects the
 * save if any fingerprint differs.
 */
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    /// <summary>
    /// These expression-bodied aliases all return the same underlying menu, identity, configuration
    /// or settings instance, so state loaded through one alias is visible through every other.
    /// </summary>
    FormMenu forms => menu; ErpIdentityService erpIdentity => identities; IConfiguration configuration => config;
    FormMenu erp => menu; FormMenu session => menu; FormMenu _context => menu; FormMenu db => menu; ErpDatabaseSettings sqlOptions => settings; ErpDatabaseSettings options => settings; ErpDatabaseSettings _options => settings;
    /// <summary>
    /// A null barcode lists every barcode of active materials; a non-null one looks up that exact
    /// barcode. Price columns are dropped for non-admin users whose account has the price-hiding
    /// flag set.
    /// </summary>
    internal async Task<object> BarcodeGuide(string barcode, CancellationToken ct)
    {
        if (barcode is not null && (barcode.Length > 4000 || barcode.Any(char.IsControl))) throw new ArgumentException("Barkod geçersiz.");
        // The program code passed to the access lookup depends on the mode. The demo result
        // reports truncated so the client does not treat the empty list as complete.
        var check = barcode is not null; var program = check ? "1-2-4" : "1-1-12"; if (Demo) return new { rows = Array.Empty<object>(), columns = BarcodeGuideColumns(false, check), truncated = true, text = "Barkod sorgusu için şirket bağlantısı gereklidir." };
        await forms.YukleAsync(ct); var access = await erpIdentity.CustomersAsync(forms.AktifKullanici, forms.SirketNo, ct, program);
        if (!await erpIdentity.CustomerPermission(forms.AktifKullanici, "Oku", ct, "1-1-1")) throw new ErpAccessDeniedException();
        await using var system = forms.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var user = await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", forms.AktifKullanici.Id));
        // Exactly one user row must come back; zero or several rows deny access rather than guess
        // the price setting.
        if (user.Count != 1) throw new ErpAccessDeniedException(); var hide = !forms.AktifKullanici.Admin && user[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool b && b;
        await using var company = forms.SirketBaglantisiOlustur(); await company.OpenAsync(ct); await using var c = new Microsoft.Data.SqlClient.SqlCommand { Connection = company, CommandTimeout = settings.CommandTimeoutSeconds };
        c.Parameters.AddWithValue("@company", forms.SirketNo); c.Parameters.AddWithValue("@barcode", barcode ?? "");
        // TOP(50001) fetches one row past the limit so the check below can tell a list of exactly
        // 50,000 from a longer one without counting separately.
        c.CommandText = $"SELECT TOP(50001) b.ID id,b.ID,b.Barkod,m.MalzemeId,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.Kategorikodu Kategori,m.Kdv KdvOrani,b.BirimSira,\r\n CASE b.BirimSira WHEN 1 THEN m.Brm1 WHEN 2 THEN m.Brm2 WHEN 3 THEN m.Brm3 WHEN 4 THEN m.Brm4 ELSE N'' END MalzemeBirim,\r\n CASE b.BirimSira WHEN 1 THEN CAST(1 AS decimal(28,8)) WHEN 2 THEN m.Brm2Carpan WHEN 3 THEN m.Brm3Carpan WHEN 4 THEN m.Brm4Carpan END Carpan,\r\n b.Fiyat\r\nFROM dbo.MalzemeBarkodlari b JOIN dbo.Malzemeler m ON m.MalzemeId=b.MalzemeId AND m.SirketKodu=b.SirketKodu\r\nWHERE b.SirketKodu=@company AND {Scope(c,access,"m")} AND {(check ? "b.Barkod=@barcode" : "m.Aktif=1 AND b.Barkod IS NOT NULL AND b.Barkod<>N''")} ORDER BY m.Kodu,b.ID";
        var rows = await Read(c, ct);
        // An oversized list is rejected with 409 instead of being returned partially.
        if (rows.Count > 50000) throw new CardRuleException("Barkod listesi 50.000 kayıt sınırını aşıyor; kısmi liste üretilmedi.", 409);
        // Each row is copied into an ordinal-keyed dictionary whose "ID" entry is set from the
        // "id" column, so both keys carry the barcode row's ID.
        rows = rows.Select(row => new Dictionary<string, object?>(row, StringComparer.Ordinal) { ["ID"] = row.GetValueOrDefault("id") }).ToList();
        // When prices are hidden, Fiyat is removed and KdvliFiyat is never added. Otherwise
        // KdvliFiyat is computed only when both price and VAT rate are non-null, and arithmetic
        // overflow becomes a 409.
        foreach (var row in rows) if (hide) row.Remove("Fiyat"); else try { row["KdvliFiyat"] = row.GetValueOrDefault("Fiyat") is { } p && row.GetValueOrDefault("KdvOrani") is { } k ? MaterialCardCalculations.BarcodePriceIncludingVat(Convert.ToDecimal(p), Convert.ToDecimal(k)) : null; } catch (OverflowException) { throw new CardRuleException("Barkod KDV dahil fiyatı hesaplanabilir tutar sınırını aşıyor.", 409); }
        return new { rows = AccountingAuditService.Wire(rows), columns = BarcodeGuideColumns(hide, check), truncated = false, text = check ? rows.Count == 0 ? "Barkod bulunamadı." : $"{rows.Count} eşleşme bulundu." : $"{rows.Count} barkod" };
    }
    /// <summary>
    /// Lookup mode shows only four identifying columns; list mode uses BarcodeGuideFields. Hiding
    /// removes both price columns, the three price/rate fields are typed as numbers, and ID and
    /// MalzemeId are not copyable.
    /// </summary>
    static object[] BarcodeGuideColumns(bool hide, bool check) => (check ? new[] { "MalzemeId", "MalzemeKodu", "MalzemeAdi", "BirimSira" } : BarcodeGuideFields).Where(f => !hide || f is not ("Fiyat" or "KdvliFiyat")).Select(f => new { key = f, title = f switch { "MalzemeKodu"=>"Malzeme Kodu","MalzemeAdi"=>"Malzeme Adı","KdvOrani"=>"KDV Oranı","BirimSira"=>"Birim Sıra","MalzemeBirim"=>"Malzeme Birimi","KdvliFiyat"=>"KDV Dahil Fiyat",_=>f }, type = new[] { "KdvOrani", "Fiyat", "KdvliFiyat" }.Contains(f) ? "number" : "text", width = f == "MalzemeAdi" ? 280 : 145, copy = f != "ID" && f != "MalzemeId", wrap = true, visible = true }).ToArray<object>();

    /// <summary>
    /// Only a brand-new barcode can be generated; the supplied value is passed through Ean13 and
    /// then goes through the full SaveBarcode checks, including version and duplicate handling.
    /// </summary>
    internal Task<object> GenerateBarcode(int id, MaterialBarcodeSave input, CancellationToken ct)
    {
        if (input.Id != 0 || input.Delete) throw new CardRuleException("Barkod oluşturma yalnız yeni barkod ekler.", 400);
        return SaveBarcode(id, input with { Barcode = MaterialBarcodeRules.Ean13(input.Barcode) }, ct);
    }

    /// <summary>
    /// Returns what the editor needs to call SaveBarcode later: the card fingerprint, the scope
    /// token, the barcode-list fingerprint, the current rows and the selectable units.
    /// </summary>
    internal async Task<object> BarcodeContext(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Malzeme seçin.");
        if (Demo) throw new CardRuleException("Örnek ortamda barkod kaydı kapalıdır.", 409);
        var access = await Access(ct);
        if (!await CanEdit(ct)) throw new ErpAccessDeniedException();
        await using var c = forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The card and its barcodes are read in one serializable transaction, so both fingerprints
        // describe the same consistent state.
        await using var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new SqlMaterialBarcodeStore(settings, forms.SirketNo);
        var row = await Row(c, t, id, access, true, ct);
        var rows = await store.Read(c, t, id, ct);
        // Units are offered only for the Brm1–Brm4 columns that are non-blank, with value 1–4
        // matching BirimSira. Example: Brm1 "ADET" and Brm3 "KOLI" with Brm2 empty yields values 1
        // and 3.
        var result = new {
            id,
            version = MaterialCardRules.Fingerprint(Strings(row)),
            scope = ScopeToken(),
            relatedVersion = BarcodeVersion(rows),
            rows = rows.Select(r => new { id = Convert.ToInt32(r["ID"]), barcode = Convert.ToString(r["Barkod"])!, unit = r["BirimSira"], price = Convert.ToString(r["Fiyat"], System.Globalization.CultureInfo.InvariantCulture), priority = r["Oncelik"] }).ToArray(),
            units = Enumerable.Range(1, 4).Where(i => !string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("Brm" + i)))).Select(i => new { value = i, text = Convert.ToString(row["Brm" + i]) }).ToArray()
        };
        await t.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Every column of every row becomes the key "ID:column". For example, row ID 7 gives
    /// "7:Barkod" and "7:Fiyat", so equal values in different rows stay distinct and any changed,
    /// added or removed row alters the fingerprint.
    /// </summary>
    static string BarcodeVersion(List<Dictionary<string, object?>> rows) => MaterialCardRules.Fingerprint(rows.SelectMany(r => r.Select(p => new KeyValuePair<string, string>(r["ID"] + ":" + p.Key, Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture))!)).ToDictionary(p => p.Key, p => p.Value));

    internal async Task<object> SaveBarcode(int id, MaterialBarcodeSave input, CancellationToken ct)
    {
        // The three tokens must each be 64 characters long, the length of the fingerprints and
        // scope token issued by BarcodeContext.
        if (id <= 0 || input.Id < 0 || input.Version?.Length != 64 || input.RelatedVersion?.Length != 64 || input.Scope?.Length != 64) throw new CardRuleException("Barkod kayıt isteği geçersiz.", 400);
        if (Demo) throw new CardRuleException("Örnek ortamda barkod kaydı kapalıdır.", 409);
        var access = await Access(ct);
        if (!await CanEdit(ct)) throw new ErpAccessDeniedException();
        // A scope token from another company or user session means the fingerprints were taken
        // under different access, so the save is refused.
        if (input.Scope != ScopeToken()) throw new CardRuleException("Şirket veya kullanıcı değişti. Barkod listesini yeniden açın.", 409);
        catalog.RelatedSourceRules.Verify();
        await using var c = forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new SqlMaterialBarcodeStore(settings, forms.SirketNo);
        var row = await Row(c, t, id, access, true, ct);
        var rows = await store.Read(c, t, id, ct);
        // The card and barcodes are re-read inside this transaction and compared with the client's
        // fingerprints; any concurrent edit since BarcodeContext yields a 409.
        if (input.Version != MaterialCardRules.Fingerprint(Strings(row)) || input.RelatedVersion != BarcodeVersion(rows)) throw new CardRuleException("Kart veya barkodlar değişti. Listeyi yeniden açın.", 409);
        // An existing barcode ID must belong to this material's rows, which stops edits to another
        // card's barcode through this card.
        if (input.Id > 0 && !rows.Any(r => Convert.ToInt32(r["ID"]) == input.Id)) throw new ErpAccessDeniedException();
        if (input.Delete)
        {
            if (input.Id == 0) throw new CardRuleException("Silinecek barkodu seçin.", 400);
            await store.Delete(c, t, id, input.Id, ct);
        }
        else
        {
            MaterialBarcodeRules.Validate(input.Barcode, input.Unit, row);
            var duplicates = await store.Duplicates(c, t, id, input.Barcode, ct);
            var duplicateVersion = BarcodeVersion(duplicates);
            // The first save of a barcode used on other cards returns a confirmation prompt with
            // the duplicates' fingerprint. Resending that fingerprint as DuplicateVersion confirms
            // the save. If the duplicates change in between, the fingerprints differ and the
            // prompt repeats.
            if (duplicates.Count != 0 && input.DuplicateVersion != duplicateVersion)
            {
                // Rolling back here releases the serializable locks before the prompt is returned,
                // since nothing has been written.
                await t.RollbackAsync(ct);
                return new { duplicates = true, duplicateVersion, message = "Bu barkod başka bir malzeme kartında kullanılıyor. Yine de kaydedilsin mi?" };
            }
            await store.Save(c, t, id, input, ct);
        }
        var user = forms.AktifKullanici;
        // The log entry is written in the same transaction, so it commits or rolls back with the
        // barcode change. Exactly one of Silme, Ekleme and Degistirme is true.
        await SqlRecordWriter.Write(c, t, "Log", "ID", 0, new() { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · Malzeme barkodu " + (input.Delete ? "sildi" : input.Id == 0 ? "ekledi" : "değiştirdi"), ["Details"] = "Web App · Malzeme kimliği: " + id, ["KullaniciId"] = user.Id, ["KullaniciAdiSoyadi"] = user.DisplayName + " · Web App", ["ModuleNo"] = 1, ["ProgramNo"] = 0, ["KayitId"] = id, ["SirketKodu"] = forms.SirketNo, ["Silme"] = input.Delete, ["Ekleme"] = !input.Delete && input.Id == 0, ["Degistirme"] = !input.Delete && input.Id > 0 }, settings.CommandTimeoutSeconds, ct);
        // The related-source rules are checked again after the writes, just before commit.
        catalog.RelatedSourceRules.Verify();
        await t.CommitAsync(ct);
        return new { ok = true };
    }

    /// <summary>
    /// Bulk update resolves customer access under program "1-2-9" after loading the session.
    /// </summary>
    async Task<CustomerAccess> BulkAccess(CancellationToken ct)
    {
        await forms.YukleAsync(ct);
        return await erpIdentity.CustomersAsync(forms.AktifKullanici, forms.SirketNo, ct, "1-2-9");
    }

    internal async Task<object> BulkDefinition(CancellationToken ct)
    {
        // The demo definition reports canEdit false and completed true with empty reference lists.
        if (Demo) return new { columns = MaterialBulkUpdate.Columns, canEdit = false, completed = true, scope = "", references = new { financials = Array.Empty<object>(), cards = Array.Empty<object>(), classifications = Array.Empty<string>(), barcodeUnits = Array.Empty<string>() } };
        var access = await BulkAccess(ct);
        await using var c = forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Editing in bulk is allowed by the "Ekle" permission on the bulk program, not by the card
        // edit check.
        var canEdit = await erpIdentity.CustomerPermission(forms.AktifKullanici, "Ekle", ct, "1-2-9");
        var scope = ScopeToken();
        var references = await new SqlMaterialBulkStore(settings, forms.SirketNo).References(c, access, ct);
        return new { columns = MaterialBulkUpdate.Columns, canEdit, completed = false, scope, references };
    }

    internal async Task<object> BulkList(CancellationToken ct)
    {
        if (Demo) return new { items = Array.Empty<object>(), scope = "", truncated = true };
        var access = await BulkAccess(ct);
        await using var c = forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new SqlMaterialBulkStore(settings, forms.SirketNo);
        var rows = await store.Materials(c, null, access, null, ct);
        var items = new List<object>();
        var now = DateTime.Now;
        var prices = await store.ListPrices(c, access, now, ct);
        foreach (var row in rows)
        {
            var id = Convert.ToInt32(row["MalzemeId"]);
            // List prices are grouped by material ID; Fiyat shows the first entry of this
            // material's group, and all of its entries feed the row version.
            var prior = prices[id].ToList();
            var values = new Dictionary<string, string?>();
            foreach (var column in MaterialBulkUpdate.Columns)
            {
                // The single foreign-currency cost is shown in exactly one of three columns,
                // chosen by its currency type. Type 1 fills Try, 2 fills Usd and 3 fills Eur, and
                // any other type leaves all three null.
                object? value = column.Field switch
                {
                    "Fiyat" => prior.FirstOrDefault()?.GetValueOrDefault("Fiyat"),
                    "DovizliMaliyetTry" => Convert.ToInt32(row.GetValueOrDefault("FiyatDovizliMaliyet1DovizTuru") ?? 0) == 1 ? row.GetValueOrDefault("FiyatDovizliMaliyet1") : null,
                    "DovizliMaliyetEur" => Convert.ToInt32(row.GetValueOrDefault("FiyatDovizliMaliyet1DovizTuru") ?? 0) == 3 ? row.GetValueOrDefault("FiyatDovizliMaliyet1") : null,
                    "DovizliMaliyetUsd" => Convert.ToInt32(row.GetValueOrDefault("FiyatDovizliMaliyet1DovizTuru") ?? 0) == 2 ? row.GetValueOrDefault("FiyatDovizliMaliyet1") : null,
                    _ => row.GetValueOrDefault(MaterialBulkUpdate.Target(column.Field))
                };
                // Values are sent as invariant-culture strings, so decimals always use a dot
                // regardless of server culture.
                values[column.Field] = value is null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            // The version combines the material row with its prices, so a later bulk save can
            // detect changes to either.
            items.Add(new { id, version = SqlMaterialBulkStore.Version(row, prior), values });
        }
        return new { items, scope = ScopeToken(), truncated = false };
    }
}
