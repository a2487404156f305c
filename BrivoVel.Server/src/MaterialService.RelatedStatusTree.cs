/*
 * Serves the material card's side operations: suggested prices, editing of type-scoped related
 * rows, the serial report, active/passive status changes and the navigation tree. Most entry
 * points follow the same order: reject bad input, refuse in demo mode, resolve customer access and
 * permissions, then open a company connection. Writes run in a serializable transaction that
 * re-reads the material and compares 64-character fingerprints and a scope token handed out by the
 * matching read call (RelatedContext or StatusPreview), so a stale client gets a 409 instead of
 * overwriting. Each successful write also inserts a Log row in the same transaction before commit.
 */
using System.Data;
using System.Globalization;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    /// <summary>
    /// Suggests a price per input row. The target price column selects a currency, one exchange
    /// rate is read for today, and it is applied to every row together with the shared margin and
    /// the sales-VAT option.
    /// </summary>
    internal async Task<object> CalculateQuickPrices(
        QuickPriceCalculation input,
        CancellationToken ct)
    {
        await QuickPriceAccess(ct);
        QuickPriceRules.Validate(input.Options);
        // Rows must be present and the target must be one of the allowed price columns; otherwise
        // nothing is read from the database.
        if (input.Rows == null ||
            !QuickPriceRules.Targets.Contains(input.Target))
            throw new ArgumentException("Öneri fiyat isteği geçersiz.");
        var margin = FixedPriceRules.Parse(input.Margin);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Only the three foreign-currency targets get their own code; for example "FiyatEur" gives
        // 3 and triggers a rate read, while any other allowed target falls to 1 and uses a fixed
        // rate of 1 without querying.
        var currency = input.Target switch
        {
            "FiyatUsd" => 2,
            "FiyatEur" => 3,
            "FiyatGbp" => 5,
            _ => 1
        };
        var rate = currency == 1 ? 1m :
            (await ErpCurrencyRateReader.Read(
                c, null, menu.SirketNo, currency, DateTime.Today,
                false, 10, settings.CommandTimeoutSeconds, ct)).Value;
        // Each result echoes the row's id so the caller can match prices back to rows. A missing
        // purchase price or VAT is parsed as "0", and the price is formatted with the invariant
        // culture so the decimal separator does not follow the server locale.
        return new
        {
            rows = input.Rows.Select(row =>
                new
                {
                    id = row.GetValueOrDefault("id"),
                    price = QuickPriceRules.Suggest(
                        FixedPriceRules.Parse(
                            row.GetValueOrDefault("SonAlisGirisFiyati") ??
                            "0"),
                        margin,
                        FixedPriceRules.Parse(row.GetValueOrDefault("Kdv") ??
                            "0"),
                        input.Options.SalesVat,
                        input.Target,
                        rate).ToString(CultureInfo.InvariantCulture)
                }).ToArray()
        };
    }

    /// <summary>Type-scoped material relationships.</summary>
    internal async Task<object> Related(int id, string kind, int page,
        CancellationToken ct, bool activeOnly = true)
        => await MaterialRelated(kind, id, activeOnly, page, ct);

    /// <summary>
    /// General edit permission is always required. Warehouse relations for a non-admin additionally
    /// need the user's YetkiAmbarParametre flag in the system database. A missing user row, a null
    /// or a non-boolean value all give false.
    /// </summary>
    private async Task<bool> CanEditRelated(string kind,CancellationToken ct)
    {
        if(!await CanEdit(ct))return false;
        if(kind!="warehouses" || menu.AktifKullanici.Admin)return true;
        using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await SqlRowReader.Read(c,null,"SELECT YetkiAmbarParametre FROM dbo.Kullanicilar WHERE ID=@user",settings.CommandTimeoutSeconds,ct,("@user",menu.AktifKullanici.Id));
        var value=rows.SingleOrDefault()?.GetValueOrDefault("YetkiAmbarParametre");
        return value is bool b && b;
    }

    /// <summary>Material, selected relationship set, version and scope for one coherent editor.</summary>
    internal async Task<object> RelatedContext(int id, string kind, CancellationToken ct)
    {
        // An unknown kind is rejected by Mode before the id is checked.
        var mode=MaterialRelatedEditing.Mode(kind); if(id<=0)throw new ArgumentException("Malzeme seçin.");
        if(Demo)throw new CardRuleException("Örnek ortamda bağlı kayıt yazımı kapalıdır.",409,null);
        var access=await Access(ct);
        if(!await CanEditRelated(kind,ct))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Serializable isolation keeps the material, its related rows and the referenced records
        // consistent with the version tokens returned below.
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var material=await Row(c,t,id,access,true,ct);
        var rows=await new SqlMaterialRelatedStore(settings,mode,menu.SirketNo).Read(c,t,id,ct);
        var labels=new Dictionary<string,string>();
        foreach(var field in mode.Fields.Where(f=>f.Reference!=null))
        {
            // Customer references are filtered by customer access loaded for the "4-1-1"
            // permission; every other reference type reuses the material's access.
            var referenceAccess=field.Reference=="customers"
                ?await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-1-1")
                :access;
            var references=new SqlMaterialRelatedReferences(settings,menu.SirketNo,referenceAccess);
            foreach(var record in rows)
            {
                var selected=Convert.ToInt32(record.GetValueOrDefault(field.Key)??0);
                if(selected<=0)continue;
                // Looks up only the selected id (empty search), so a reference the user can no
                // longer see simply gets no label.
                var selectedReference=(await references.Read(c,t,field.Reference!,id,"",selected,ct)).SingleOrDefault();
                // Labels are keyed "rowId:fieldKey" and read "code · name".
                if(selectedReference!=null)labels[record["Id"]+":"+field.Key]=selectedReference["code"]+" · "+selectedReference["name"];
            }
        }
        // Defaults for a new row: Brm copies the material's Brm1, booleans start "true", Miktar
        // starts "1", other numeric fields "0", and anything else "".
        var values=mode.Fields.ToDictionary(f=>f.Key,f=>f.Key=="Brm"?Convert.ToString(material.GetValueOrDefault("Brm1"))??"":f.Kind=="boolean"?"true":f.Kind is "integer" or "number"?f.Key=="Miktar"?"1":"0":"");
        // version, scope and relatedVersion must be sent back unchanged to SaveRelated, which
        // recomputes and compares all three.
        await t.CommitAsync(ct); return new{id,mode=mode.Title,fields=mode.Fields,values,labels,canDelete=mode.CanDelete,version=MaterialCardRules.Fingerprint(Strings(material)),scope=ScopeToken(),relatedVersion=BarcodeVersion(rows),rows=rows.Select(Strings).ToArray()};
    }

    /// <summary>Searchable references after parent edit access.</summary>
    internal async Task<object> RelatedChoices(int id,string kind,string key,string search,CancellationToken ct)
    {
        // key must name a reference field of this mode; search is capped at 200 characters.
        var mode=MaterialRelatedEditing.Mode(kind);var field=mode.Fields.SingleOrDefault(f=>f.Key==key);
        if(id<=0||field?.Reference==null||search.Length>200)throw new ArgumentException("Bağlı kayıt seçimi geçersiz.");
        if(Demo)throw new CardRuleException("Örnek ortamda bağlı kayıt seçimi kapalıdır.",409,null);
        var access=await Access(ct);if(!await CanEditRelated(kind,ct))throw new ErpAccessDeniedException();
        // The material row is read only to confirm it exists and is visible to this user; its
        // value is discarded.
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Row(c,null,id,access,false,ct);
        var referenceAccess=field.Reference=="customers" ? await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-1-1") : access;
        // Passes a null selected id, so the store searches by text instead of resolving one record
        // as SaveRelated does.
        var references=await new SqlMaterialRelatedReferences(settings,menu.SirketNo,referenceAccess).Read(c,null,field.Reference,id,search,null,ct);
        return new{references};
    }

    /// <summary>Saves exactly one validated type-scoped relationship row atomically.</summary>
    internal async Task<object> SaveRelated(int id,string kind,MaterialRelatedSave input,CancellationToken ct)
    {
        var mode=MaterialRelatedEditing.Mode(kind);if(input.Delete&&!mode.CanDelete)throw new CardRuleException("Bu kayıtta silme yerine değerleri sıfırlayarak kaydedin.",400,null);
        // All three tokens must be 64 characters long, and a delete must target an existing row
        // (Id > 0).
        if(id<=0 || input.Id<0 || input.Version?.Length!=64 || input.Scope?.Length!=64 || input.RelatedVersion?.Length!=64 || input.Delete&&input.Id==0)throw new CardRuleException("Bağlı kayıt isteği geçersiz.",400,null);
        if(Demo)throw new CardRuleException("Örnek ortamda bağlı kayıt yazımı kapalıdır.",409,null);
        var access=await Access(ct);if(!await CanEditRelated(kind,ct))throw new ErpAccessDeniedException();
        if(input.Scope!=ScopeToken())throw new CardRuleException("Şirket veya kullanıcı değişti. Listeyi yeniden açın.",409,null);
        // Source rules are checked before any work and again just before commit.
        catalog.RelatedSourceRules.Verify();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var material=await Row(c,t,id,access,true,ct);
        var store=new SqlMaterialRelatedStore(settings,mode,menu.SirketNo);
        var rows=await store.Read(c,t,id,ct);
        // Any change to the material or its related rows since RelatedContext makes both
        // fingerprints differ and aborts with 409.
        if(input.Version!=MaterialCardRules.Fingerprint(Strings(material))||input.RelatedVersion!=BarcodeVersion(rows))throw new CardRuleException("Kart veya bağlı kayıtlar değişti. Listeyi yeniden açın.",409,null);
        // An edited row id must belong to this material; otherwise the request is treated as
        // access denied.
        if(input.Id>0&&!rows.Any(r=>Convert.ToInt32(r["Id"])==input.Id))throw new ErpAccessDeniedException();
        if(!input.Delete)
        {
            // For an update, validation receives the stored row so it can compare against current
            // values.
            MaterialRelatedEditing.Validate(mode,input.Values,input.Id>0?rows.Single(r=>Convert.ToInt32(r["Id"])==input.Id):null);
            foreach(var field in mode.Fields.Where(f=>f.Reference!=null))
            {
                // Reference values are parsed as integers; 0 means no reference, and any other id
                // must resolve to exactly one accessible record.
                var selected=int.Parse(input.Values[field.Key]);if(selected==0)continue;
                var referenceAccess=field.Reference=="customers"
                    ?await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-1-1")
                    :access;
                var matches=await new SqlMaterialRelatedReferences(settings,menu.SirketNo,referenceAccess).Read(c,t,field.Reference!,id,"",selected,ct);
                if(matches.Count!=1)throw new CardRuleException("Aynı şirketten, uygun türde ve erişilebilir bir kayıt seçin.",400,null);
            }
        }
        int target=input.Id;bool deleting=input.Delete;
        // Quick-sale kinds keep at most one row per material. A new save reuses the existing row,
        // e.g. one row with Id 7 and input.Id 0 gives target 7, and ButonNo "0" turns the save
        // into a delete.
        if(!input.Delete&&kind is "quick-restaurant" or "quick-market")
        {
            if(rows.Count>1)throw new CardRuleException("Bu kartta birden fazla hızlı satış tanımı var; önce fazla satırları açıkça silin.",400,null);
            if(target==0&&rows.Count==1)target=Convert.ToInt32(rows[0]["Id"]);
            deleting=int.Parse(input.Values["ButonNo"])==0;
        }
        // Components and warehouses allow one row per referenced id. Saving a new component with
        // BilesenId 12 while row 5 already has 12 becomes an update of row 5; editing row 4 to 12
        // instead is rejected.
        if(!input.Delete&&kind is "components" or "warehouses")
        {
            var reference=kind=="components"?"BilesenId":"AmbarId";var selected=int.Parse(input.Values[reference]);
            var conflicts=rows.Where(r=>Convert.ToInt32(r[reference])==selected&&Convert.ToInt32(r["Id"])!=input.Id).ToArray();
            if(conflicts.Length>1||input.Id>0&&conflicts.Length>0)throw new CardRuleException("Seçilen bağlı kayıt zaten tanımlı; mevcut satırı düzenleyin.",400,null);
            if(input.Id==0&&conflicts.Length==1)target=Convert.ToInt32(conflicts[0]["Id"]);
            // A component quantity of zero or less removes the row rather than storing it.
            if(kind=="components")deleting=decimal.Parse(input.Values["Miktari"],CultureInfo.InvariantCulture)<=0;
        }
        // Deleting is skipped when no row exists. A new warehouse row whose four stock and state
        // values are all zero is not inserted.
        if(deleting){if(target>0)await store.Delete(c,t,id,target,ct);}
        else if(!(kind=="warehouses"&&target==0&&new[]{"NegatifSeviyeDurumu","GuvenliStokDurum","GuvenliStok","MaxStok"}.All(k=>decimal.Parse(input.Values[k],CultureInfo.InvariantCulture)==0)))
            await store.Save(c,t,id,target,input.Values,Convert.ToString(material.GetValueOrDefault("BolumKodu")),ct);
        // Header verb and the Silme/Ekleme/Degistirme flags come from the final deleting/target
        // decision, not from the raw request.
        var actor=menu.AktifKullanici;await SqlRecordWriter.Write(c,t,"Log","ID",0,new(){["Tarih"]=DateTime.Now,["Header"]="Web App · Malzeme "+mode.Title+" "+(deleting?"sildi":target==0?"ekledi":"değiştirdi"),["Details"]="Web App · Malzeme kimliği: "+id,["KullaniciId"]=actor.Id,["KullaniciAdiSoyadi"]=actor.DisplayName+" · Web App",["ModuleNo"]=1,["ProgramNo"]=0,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,["Silme"]=deleting,["Ekleme"]=!deleting&&target==0,["Degistirme"]=!deleting&&target>0},settings.CommandTimeoutSeconds,ct);
        catalog.RelatedSourceRules.Verify();
        await t.CommitAsync(ct);return new{saved=true};
    }

    /// <summary>
    /// Reads the serial tracking report of one material.
    /// </summary>
    internal async Task<object> SerialReport(
        int id,
        bool totals,
        int serialId,
        string warehouse,
        MaterialMovementCatalog movementCatalog,
        CancellationToken ct)
    {
        // A serial filter is only allowed without totals and must be positive; the warehouse
        // filter is limited to 20 characters.
        if (id <= 0) throw new ArgumentException("Malzeme seçin.");
        if (warehouse?.Length > 20)
            throw new ArgumentException("Ambar filtresi geçersiz.");
        if (serialId != 0 && (totals || serialId < 0))
            throw new ArgumentException("Seri işareti filtresi geçersiz.");
        if (Demo)
            throw new CardRuleException(
                "Örnek ortamda seri raporu kapalıdır.");
        return await Series(warehouse, id, serialId, totals, ct, movementCatalog);
    }

    /// <summary>
    /// Changing status requires the delete-material permission on top of normal access; demo mode
    /// is refused with 409 first.
    /// </summary>
    private async Task<CustomerAccess> StatusAccess(CancellationToken ct)
    {
        if (Demo)
            throw new CardRuleException(
                "Örnek ortamda malzeme durum değişikliği kapalıdır.", 409, null);
        var access = await Access(ct);
        if (!await identities.CanDeleteMaterialAsync(menu.AktifKullanici, ct))
            throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>
    /// Returns the fingerprint and scope token that SetStatus requires, along with code, name and
    /// the current Aktif value.
    /// </summary>
    internal async Task<object> StatusPreview(int id, CancellationToken ct)
    {
        if (id <= 0)
            throw new ArgumentException("Malzeme seçin.");
        var access = await StatusAccess(ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await Row(c, null, id, access, false, ct);
        return new
        {
            id,
            code = row["Kodu"],
            name = row["Adi"],
            active = row.GetValueOrDefault("Aktif"),
            version = MaterialCardRules.Fingerprint(Strings(row)),
            scope = ScopeToken()
        };
    }

    internal async Task<object> SetStatus(
        int id,
        MaterialStatusChange input,
        CancellationToken ct)
    {
        // Both tokens must be 64 characters before any permission or database work.
        if (id <= 0 || input.Version?.Length != 64 || input.Scope?.Length != 64)
            throw new ArgumentException("Malzeme durum isteği geçersiz.");
        var access = await StatusAccess(ct);
        // A different company or user since the preview invalidates the request.
        if (input.Scope != ScopeToken())
            throw new CardRuleException(
                "Şirket veya kullanıcı değişti. İşlemi yeniden başlatın.", 409, null);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await Row(c, t, id, access, true, ct);
        // The row is re-read inside the serializable transaction, so a change made after the
        // preview is caught here.
        if (input.Version != MaterialCardRules.Fingerprint(Strings(row)))
            throw new CardRuleException(
                "Malzeme başka bir işlemde değişti. Yeniden kontrol edin.", 409, null);
        var user = menu.AktifKullanici;
        // Only Aktif and the last-editor fields of the material are updated.
        await SqlRecordWriter.Write(
            c, t, "Malzemeler", "MalzemeId", id,
            new()
            {
                ["Aktif"] = input.Active,
                ["DuzeltenKullaniciId"] = user.Id,
                ["DuzeltenKullaniciAdiSoyadi"] = user.DisplayName + " · Web App",
                ["DuzeltmeZamani"] = DateTime.Now
            }, settings.CommandTimeoutSeconds, ct);
        // The audit entry is written in the same transaction, so the status change and its log
        // commit or fail together.
        await SqlRecordWriter.Write(
            c, t, "Log", "ID", 0,
            new()
            {
                ["Tarih"] = DateTime.Now,
                ["Header"] = "Web App · Malzeme " + (input.Active
                    ? "kullanıma alındı" : "kullanım dışına alındı"),
                ["Details"] = "Web App · Malzeme Kodu: " + row["Kodu"],
                ["KullaniciId"] = user.Id,
                ["KullaniciAdiSoyadi"] = user.DisplayName + " · Web App",
                ["ModuleNo"] = 1,
                ["ProgramNo"] = 0,
                ["KayitId"] = id,
                ["SirketKodu"] = menu.SirketNo,
                ["Silme"] = false,
                ["Ekleme"] = false,
                ["Degistirme"] = true
            }, settings.CommandTimeoutSeconds, ct);
        await t.CommitAsync(ct);
        return new { id, active = input.Active };
    }

    /// <summary>
    /// The status filter is checked through ValidateQuery with fixed arguments 1 and 50. Demo mode
    /// returns empty gruplar and birimler lists instead of querying.
    /// </summary>
    internal async Task<object> Tree(string status, CancellationToken ct,
        bool services = false, bool gallery = false)
    {
        ValidateQuery(1, 50, null, status, null);
        if (Demo) return new { gruplar = Array.Empty<object>(), birimler = Array.Empty<object>() };
        var access = await Access(ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new SqlMaterialNavigationReader(settings).Tree(c, menu.SirketNo, access, status, ct, services, gallery);
    }
}
