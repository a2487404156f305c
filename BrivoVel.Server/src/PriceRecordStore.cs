/*
 * Reads and writes price records in dbo.Fiyatlar for one company and one price type (Turu), and
 * joins them to the material rows the current user's access scope allows. List builds a read-only
 * view of prices, visible materials, currencies, payment types and warehouses. Save applies a
 * batch of changes inside one serializable transaction, using version tokens from List to detect
 * concurrent edits, and writes one log row per change. Materials and Prices take an optional
 * transaction. When one is given, they add UPDLOCK,HOLDLOCK so the rows they read stay locked
 * until Save commits.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class PriceRecordStore(SqlConnection c, ErpDatabaseSettings settings, PriceRecordContext context)
{
    /// <summary>
    /// Returns the company's materials that pass the access predicate. With an id it returns that
    /// one material, or an empty list when the material is missing or out of scope. Callers treat
    /// any count other than one as access denied.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Materials(SqlTransaction? t, int? id, CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = settings.CommandTimeoutSeconds };
        // Scope receives q, so any parameters it adds travel with the copy of q.Parameters passed
        // at the end.
        var predicate = MaterialService.Scope(q, context.Access, "m");
        q.CommandText = $"SELECT m.MalzemeId AS id,m.MalzemeId,m.Kodu,m.Adi,m.Brm1,m.Kdv,m.AlisKdv,m.Aktif,m.Kategorikodu,m.AltKategorikodu,m.YetkiKodu,m.BolumKodu FROM dbo.Malzemeler m {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE m.SirketKodu=@company AND ({predicate}) {(id is null ? "" : "AND m.MalzemeId=@id")} ORDER BY m.Kodu,m.MalzemeId";
        q.Parameters.AddWithValue("@company", context.Company);
        if (id is not null) q.Parameters.AddWithValue("@id", id.Value);
        // q only collects the SQL text and parameters; SqlRowReader.Read executes them on the same
        // connection and transaction.
        return await SqlRowReader.Read(c, t, q.CommandText, settings.CommandTimeoutSeconds, ct, [.. q.Parameters.Cast<SqlParameter>().Select(p => (p.ParameterName, p.Value))]);
    }
    /// <summary>
    /// Returns every price row of this type for the company, ordered by ID. Inside a transaction
    /// the rows are locked until commit.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Prices(int type,SqlTransaction?t,CancellationToken ct)=>await SqlRowReader.Read(c,t,"SELECT * FROM dbo.Fiyatlar "+(t is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE SirketKodu=@company AND Turu=@type ORDER BY ID",settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@type",type));
    internal static string Version(Dictionary<string,object?>row)=>CardRecordValues.Version(row);
    internal async Task<object> List(int type, CancellationToken ct)
    {
        var materials = await Materials(null, null, ct);
        // Keyed by material id so prices can be matched to their visible material. A price whose
        // material is not a key here is left out of the rows.
        var byId = materials.ToDictionary(r => Convert.ToInt32(r["id"]!));
        var currencies = await SqlRowReader.Read(c, null, "SELECT DovizTuru AS id,MerkezBankasıKodu AS code,Aciklama AS name FROM dbo.Dovizturleri ORDER BY DovizTuru", settings.CommandTimeoutSeconds, ct);
        // Loads only the variants that some price of this type references for the same material.
        var variants = await SqlRowReader.Read(c, null, "SELECT v.Id,v.Barkod FROM dbo.MalzemeVaryantTablosu v WHERE v.SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.Fiyatlar f WHERE f.SirketKodu=@company AND f.Turu=@type AND f.VaryantTablosuId=v.Id AND f.MalzemeId=v.MalzemeId)", settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@type", type));
        var variantNames = variants.ToDictionary(v => Convert.ToInt32(v["Id"]!), v => v["Barkod"]);
        var prices = await Prices(type, null, ct);
        // Drops prices whose material is outside the access scope or whose currency code has no
        // entry in dbo.Dovizturleri.
        var rows = prices.Where(r => byId.ContainsKey(Convert.ToInt32(r["MalzemeId"]!)) && currencies.Any(d => Convert.ToInt32(d["id"]!) == Convert.ToInt32(r["DovizTuru"]!))).Select(r =>
        {
            var m = byId[Convert.ToInt32(r["MalzemeId"]!)];
            // version and materialVersion are the tokens the client sends back so Save can detect
            // edits made since this list. FiyatYeni is the displayed price, computed from the
            // stored Fiyat, the KdvDahil flag, the type and the material's sales and purchase VAT.
            // A null variant id is looked up as 0.
            var value = new Dictionary<string, object?>(r) { ["id"] = r["ID"], ["version"] = Version(r), ["materialVersion"] = Version(m), ["MalzemeAdi"] = m["Adi"], ["MalzemeKodu"] = m["Kodu"], ["MalzemeKategori"] = m["Kategorikodu"], ["MalzemeAltKategori"] = m["AltKategorikodu"], ["MalzemeAktif"] = m["Aktif"], ["VaryantAdi"] = variantNames.GetValueOrDefault(Convert.ToInt32(r["VaryantTablosuId"] ?? 0)), ["FiyatYeni"] = MaterialCardCalculations.Price(r["Fiyat"] as decimal?, r["KdvDahil"] is true, type, Convert.ToDecimal(m["Kdv"] ?? 0), Convert.ToDecimal(m["AlisKdv"] ?? 0)) };
            // Decimals become invariant-culture strings (12.5m gives "12.5") and dates become
            // round-trip text without an offset, so the client gets stable text.
            foreach (var key in value.Keys.ToArray()) value[key] = value[key] is decimal d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : value[key] is DateTime date ? date.ToString("yyyy-MM-ddTHH:mm:ss.fffffff") : value[key];
            return value;
        }).ToArray();
        // scope is the token Save compares to detect that the user or company changed since the
        // list was loaded.
        return new { rows, materials = materials.Select(m => new { id = m["id"], code = m["Kodu"], name = m["Adi"], category = m["Kategorikodu"], subcategory = m["AltKategorikodu"], active = m["Aktif"], version = Version(m) }), currencies, cash = await SqlRowReader.Read(c, null, "SELECT ID AS id,OdemeKodu AS code,Aciklama AS name FROM dbo.OdemeTipleri WHERE SirketKodu=@company ORDER BY OdemeKodu", settings.CommandTimeoutSeconds, ct, ("@company",context.Company)), warehouses = await SqlRowReader.Read(c, null, "SELECT AmbarKodu AS code,Adi AS name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", settings.CommandTimeoutSeconds, ct, ("@company",context.Company)), scope = context.Scope(type), production = false };
    }
    /// <summary>
    /// Variants are returned only when the material is visible under the access scope; otherwise
    /// access is denied.
    /// </summary>
    internal async Task<object> Variants(int material, CancellationToken ct)=>(await Materials(null,material,ct)).Count==1?await SqlRowReader.Read(c,null,"SELECT v.Id AS id,v.Barkod AS code,r.Aciklama AS Renk,b.Aciklama AS Beden,k.Aciklama AS Kavala,d1.Aciklama AS Ebat,d2.Aciklama AS Diger2,d3.Aciklama AS Diger3,d4.Aciklama AS Diger4,d5.Aciklama AS Diger5 FROM dbo.MalzemeVaryantTablosu v LEFT JOIN dbo.VaryantDetaylari r ON r.Id=v.VaryantRenkDetayId LEFT JOIN dbo.VaryantDetaylari b ON b.Id=v.VaryantBedenDetayId LEFT JOIN dbo.VaryantDetaylari k ON k.Id=v.VaryantKavalaDetayId LEFT JOIN dbo.VaryantDetaylari d1 ON d1.Id=v.VaryantDiger1Id LEFT JOIN dbo.VaryantDetaylari d2 ON d2.Id=v.VaryantDiger2Id LEFT JOIN dbo.VaryantDetaylari d3 ON d3.Id=v.VaryantDiger3Id LEFT JOIN dbo.VaryantDetaylari d4 ON d4.Id=v.VaryantDiger4Id LEFT JOIN dbo.VaryantDetaylari d5 ON d5.Id=v.VaryantDiger5Id WHERE v.MalzemeId=@material AND v.SirketKodu=@company ORDER BY v.Id",settings.CommandTimeoutSeconds,ct,("@material",material),("@company",context.Company)):throw new ErpAccessDeniedException();
    internal async Task<object> Save(int type,PriceRecordSave input,CancellationToken ct)
    {
        PriceRecordRules.Validate(input);
        // A mismatched scope token means the list was opened under another user or company
        // context.
        if(input.Scope!=context.Scope(type))throw new CardRuleException("Kullanıcı/şirket değişti. Listeyi yeniden açın.",409);
        // Serializable isolation together with the lock hints keeps the rows read here stable. Any
        // exception leaves the transaction uncommitted, so the whole batch is undone.
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // The price scale is read once and used for every change in the batch.
        var prices=await Prices(type,t,ct);var store=new SqlMaterialPriceStore(settings,context.Company);var scale=await store.PriceScale(c,t,ct);
        foreach(var change in input.Changes)
        {
            // Id 0 marks a new price. A nonzero id must belong to this company and type, or access
            // is denied.
            Dictionary<string,object?>? previous=change.Id==0?null:prices.SingleOrDefault(r=>Convert.ToInt32(r["ID"]!)==change.Id)??throw new ErpAccessDeniedException();
            if(previous is not null&&change.Version!=Version(previous))throw new CardRuleException("Fiyat başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyin.",409);
            // The material the price currently points to must also be visible, so a price cannot
            // be taken over from an out-of-scope material.
            if(previous is not null&&(await Materials(t,Convert.ToInt32(previous["MalzemeId"]!),ct)).Count!=1)throw new ErpAccessDeniedException();
            var materialRow=(await Materials(t,change.MaterialId,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();
            // Fails when the material's data, including its VAT rates, changed since the list was
            // loaded.
            if(change.MaterialVersion!=Version(materialRow))throw new CardRuleException("Malzeme veya KDV bilgisi değişti. Listeyi yenileyin.",409);
            var id=change.Id;
            // A delete needs an existing price still on the same material.
            if(change.Delete){if(previous is null||Convert.ToInt32(previous["MalzemeId"]!)!=change.MaterialId)throw new CardRuleException("Silinecek fiyat geçersiz.",400);await store.Delete(c,t,change.MaterialId,id,ct);}
            else
            {
                var values=PriceRecordRules.Prepare(type,previous,change.Values,DateTime.Today);var materialChanged=previous is not null&&Convert.ToInt32(previous["MalzemeId"]!)!=change.MaterialId;
                // Moving a price to another material recomputes the net price with the new
                // material's VAT, so the displayed price must be sent.
                if(materialChanged&&!change.Values.ContainsKey("FiyatYeni"))throw new CardRuleException("Malzeme değişiminde görünen fiyatı da gönderin.",400);
                values["Fiyat"]=PriceRecordRules.NetPrice(type,previous,change.Values,values,Convert.ToDecimal(materialRow["Kdv"]??0),Convert.ToDecimal(materialRow["AlisKdv"]??0),scale,materialChanged);
                // The department always comes from the context, whatever the client sent.
                values["BolumKodu"]=context.Department;await store.ValidateReferences(c,t,change.MaterialId,values,ct,previous,materialChanged,true);
                // Number scopes use 100+type, so a sales price (type 0) uses 100. In manual mode a
                // new price with no No takes the preview of the first standard template and
                // consumes it. Without such a template it fails with 400.
                if(change.NumberMode!="manual")await ErpNumbering.Consume(c,t,new(context.Company,context.UserId,context.Department,1,100+type),change.NumberMode,change.NumberTemplateId,Convert.ToString(values["No"])??"",ct,false);
                else if(change.Id==0&&string.IsNullOrEmpty(Convert.ToString(values["No"])))
                {var scope=new ErpNumberScope(context.Company,context.UserId,context.Department,1,100+type);var n=(await ErpNumbering.Read(c,t,scope,ct,false)).FirstOrDefault(n=>n.Mode=="standard")??throw new CardRuleException("Fiyat kodu girin veya ERP numara şablonu tanımlayın.",400);values["No"]=n.Preview;await ErpNumbering.Consume(c,t,scope,n.Mode,n.Id,n.Preview,ct,false);}
                // Returns the record id, which is the new id for an insert and is used in the log
                // row.
                id=await store.Save(c,t,change.MaterialId,id,values,ct);
            }
            // The log row is written in the same transaction, so it is committed or undone with
            // the change. ModuleNo is 2 for sales and 3 for purchase, and exactly one of the three
            // action flags is set.
            await SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{{"Tarih",DateTime.Now},{"Header","Web App · "+(type==0?"Satış":"Alış")+" fiyatı "+(change.Delete?"silindi":change.Id==0?"eklendi":"düzenlendi")},{"Details","Web App · Fiyat kimliği: "+id},{"KullaniciId",context.UserId},{"KullaniciAdiSoyadi",context.UserName+" · Web App"},{"SirketKodu",context.Company},{"KayitId",id},{"ModuleNo",type==0?2:3},{"ProgramNo",1},{"Ekleme",!change.Delete&&change.Id==0},{"Degistirme",!change.Delete&&change.Id>0},{"Silme",change.Delete}},settings.CommandTimeoutSeconds,ct);
        }
        // saved counts the changes that were submitted, and is returned only after every one of
        // them succeeded.
        await t.CommitAsync(ct);return new{ok=true,saved=input.Changes.Length};
    }
}
internal sealed record ReceiptNumberRequest(string Department, bool Electronic, int Id = 0);
internal sealed record ProducerReceiptAmountEdit(ProducerReceiptInput Document, int Index, string Field, decimal Value);
