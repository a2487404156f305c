/*
 * Updates and deletes material cards of the active company, each write running inside a
 * serializable transaction and guarded by a fingerprint of the stored row that the client must
 * echo back as its version. Update runs these checks in order: input validation, the demo mode
 * block, edit permission, a version match, building the change set in PrepareChanges, and code
 * uniqueness. It then writes the row and a log entry together before committing. Deletion takes
 * two calls: DeletePreview returns a row fingerprint, a fingerprint of related owned data and a
 * scope token. Delete recomputes all three inside a transaction and removes the card only when
 * every one still matches.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace BrivoVel.Server;

/// <summary>
/// ERP malzeme kartını domain kuralları ve tam nesne çakışma kilidiyle günceller.
/// </summary>
internal sealed partial class MaterialService
{
    /// <summary>Yalnızca CARDS MASTER'ın açık düzenlenebilir anahtarlarını tür ve sınır denetimiyle yazar.</summary>
    internal async Task<object> Update(
        MaterialUpdate input,
        CancellationToken ct)
    {
        MaterialCardRules.Validate(input.Id, input.Version, input.Values);
        if (Demo) throw new CardRuleException("Örnek ortamda malzeme kaydı kapalıdır.", 409);
        CustomerAccess access = await Access(ct);
        if (!await CanEdit(ct)) throw new ErpAccessDeniedException();
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the ranges read by the version check, the code lookup and
        // the classification counts stable until commit, so a concurrent writer cannot slip in
        // between a check and the write.
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        Dictionary<string, object> row = await Row(c, t, input.Id, access, true, ct);
        // Optimistic concurrency: the fingerprint is computed from the string form of the current
        // row, so any column changed by another session since the client loaded the card produces
        // a 409.
        if (MaterialCardRules.Fingerprint(Strings(row)) != input.Version) throw new CardRuleException("Malzeme başka bir işlemde değişti. Kartı yeniden açıp kontrol edin.", 409);
        Dictionary<string, object?> changes = await PrepareChanges(c, t, row, access, input, ct);
        // The duplicate search runs only when the code itself is being changed. UPDLOCK with
        // HOLDLOCK also holds the empty range, so a concurrent insert of the same code waits for
        // this commit.
        if (changes.TryGetValue("Kodu", out object? code))
        {
            List<Dictionary<string, object?>> same = await SqlRowReader.Read(c,t,
                "SELECT TOP(1) MalzemeId FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND MalzemeId<>@id",
                settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@code", code), ("@id", input.Id));
            if (same.Count > 0) throw new CardRuleException("Malzeme kodu başka bir kartta kullanılıyor.", 409);
        }
        ErpIdentity user = menu.AktifKullanici;
        // These audit keys are assigned after PrepareChanges, so they override any same-named
        // value taken from the input.
        changes["DuzeltenKullaniciId"] = user.Id; changes["DuzeltenKullaniciAdiSoyadi"] = $"{user.DisplayName} · Web App";
        changes["DuzeltmeZamani"] = DateTime.Now;
        await SqlRecordWriter.Write(c,t,"Malzemeler","MalzemeId",input.Id,changes,settings.CommandTimeoutSeconds,ct);
        // The log details list the submitted keys, not the written columns. For example, a
        // FiyatS2Dahil key appears in the log under that name, while the column actually written
        // is FiyatS2.
        await SqlRecordWriter.Write(c,t,"Log","ID",0,new()
        {
            ["Tarih"]=DateTime.Now,
            ["Header"]="Web App · Malzeme kartını değiştirdi",
            ["Details"]="Web App · Alanlar: "+string.Join(", ",input.Values.Keys),
            ["KullaniciId"]=user.Id,["KullaniciAdiSoyadi"]=$"{user.DisplayName} · Web App",
            ["ModuleNo"]=1,["ProgramNo"]=0,["KayitId"]=input.Id,["SirketKodu"]=menu.SirketNo,
            ["Silme"]=false,["Ekleme"]=false,["Degistirme"]=true
        },settings.CommandTimeoutSeconds,ct);
        // If anything above throws, the transaction is disposed without commit, so neither the
        // card nor the log row persists.
        await t.CommitAsync(ct);
        return new { id = input.Id };
    }

    /// <summary>
    /// Turns the submitted string values into typed column values, checking catalog options, schema
    /// types and lengths. It then applies the unit, service-field and editing validators and
    /// finally converts VAT-inclusive prices into the stored prices.
    /// </summary>
    private async Task<Dictionary<string, object?>> PrepareChanges(
        SqlConnection c, SqlTransaction t, Dictionary<string, object?> row, CustomerAccess access,
        MaterialUpdate input, CancellationToken ct)
    {
        foreach (MaterialClassificationMode mode in MaterialClassification.Modes)
        {
            // Each classification code that is sent must match exactly one row of its table for
            // this company. A count of zero is rejected, and so is a count of two or more.
            if (!input.Values.TryGetValue(mode.Code, out string? raw) || raw is null || raw.Length == 0) continue;
            await using SqlCommand check = new(
                $"SELECT COUNT(*) FROM dbo.[{mode.Table}] WITH(HOLDLOCK) WHERE SirketKodu=@company AND [{mode.Code}]=@code", c, t)
            { CommandTimeout = settings.CommandTimeoutSeconds };
            check.Parameters.AddWithValue("@company", menu.SirketNo);
            check.Parameters.AddWithValue("@code", raw);
            object? result = await check.ExecuteScalarAsync(ct);
            if (Convert.ToInt32(result) != 1) throw new CardRuleException(mode.Title+" listesinde bu şirkete ait tekil bir kod seçin.",400);
        }
        Dictionary<string, Column> schema = await Schema(c, t, "Malzemeler", ct);
        Dictionary<string, object?> changes = new();
        foreach (KeyValuePair<string, string> pair in input.Values)
        {
            // The VAT-inclusive price keys are not columns themselves; they are handled after the
            // validators run, at the end of this method.
            if (Regex.IsMatch(pair.Key,"^FiyatS[1-5]Dahil$")) continue;
            if (!schema.TryGetValue(pair.Key, out Column? column) || column.Computed)
                throw new CardRuleException("Malzeme alanının veri türü uyumsuz: " + pair.Key, 400);
            MaterialField? field = catalog.Data.Fields.SingleOrDefault(f => f.Key == pair.Key);
            MaterialOption[]? options = field?.Options;
            if (options is { Length: > 0 } && field?.AllowCustom != true &&
                !options.Any(o => o.Value == pair.Value))
                throw new CardRuleException(field?.Label + " için ERP listesinden seçim yapın.", 400);
            // Kind choice: Aktif is always boolean, then the catalog field's kind is used; if
            // there is no catalog field, int, smallint and tinyint map to integer, and every other
            // type goes through Kind.
            string dataKind = pair.Key == "Aktif"
                ? "boolean"
                : field?.Kind ?? (column.Type is "int" or "smallint" or "tinyint" ? "integer" : Kind(column.Type));
            object? value = MaterialCardEditing.Parse(pair.Key, dataKind, pair.Value);
            if (value is null && !column.Nullable) throw new CardRuleException(pair.Key + " boş olamaz.", 400);
            // The parsed value's runtime type must agree with the SQL type, so a numeric text
            // cannot be written into a bit column or a decimal into an int column.
            if (value is bool && column.Type != "bit" ||
                value is decimal && column.Type is not ("decimal" or "numeric" or "money" or "smallmoney") ||
                value is int && column.Type is not ("int" or "smallint" or "tinyint"))
                throw new CardRuleException(pair.Key + " ERP alan türü uyumsuz.", 400);
            // The character limit comes from the column length. For example, an nvarchar column of
            // length 200 gives 200 / 2 = 100 characters, while varchar(100) gives 100. Max-length
            // (-1), text and ntext columns are capped at 4000.
            int limit = column.Length < 0 || column.Type is "text" or "ntext" ? 4000 : column.Length / (column.Type.StartsWith('n') ? 2 : 1);
            if (value is string text && text.Length > limit) throw new CardRuleException(
                $"{pair.Key} en fazla {limit} karakter olabilir.", 400);
            await new SqlMaterialLookupReader(settings).Validate(c, t, menu.SirketNo, access, pair.Key, pair.Value, ct);
            changes[pair.Key] = value;
        }
        MaterialCardEditing.NormalizeUnits(changes, row);
        // Unit factors are rounded to the column scale, capped at 28 because decimal.Round accepts
        // no more. With scale 4, 1.23455 becomes 1.2346 (midpoint away from zero).
        foreach (string field in new[]{"Brm2Carpan","Brm3Carpan","Brm4Carpan"})
            if (changes.GetValueOrDefault(field) is decimal factor && schema.TryGetValue(field, out Column? factorColumn))
                changes[field] = decimal.Round(factor, Math.Min(factorColumn.Scale, 28), MidpointRounding.AwayFromZero);
        // Turu is taken from the change set, then from the stored row, then 0. Only the options of
        // the GiderTuru and GiderKategorisi catalog fields are used as allowed sets, compared
        // ordinally.
        MaterialCardRules.ValidateServiceFields(Convert.ToInt32(changes.GetValueOrDefault("Turu", row.GetValueOrDefault("Turu")) ?? 0),
            input.Values,
            catalog.Data.Fields.Where(f => f.Key is "GiderTuru" or "GiderKategorisi").ToDictionary(
                f => f.Key,
                f => (IReadOnlySet<string>)(f.Options ?? Array.Empty<MaterialOption>()).Select(o => o.Value)
                    .ToHashSet(StringComparer.Ordinal)));
        await new SqlMaterialEditingValidator(menu, settings).Validate(c, t, row, changes, access, ct);
        foreach (KeyValuePair<string,string> field in input.Values.Where(p=>Regex.IsMatch(p.Key,"^FiyatS[1-5]Dahil$")))
        {
            // Dropping the trailing "Dahil" gives the target column, e.g. FiyatS3Dahil becomes
            // FiyatS3. The check that follows rejects sending both the net and the VAT-inclusive
            // form of the same price.
            string source=field.Key[..^5];
            if (changes.ContainsKey(source)) throw new CardRuleException("Aynı fiyat için KDV dahil veya hariç değerlerinden yalnız birini gönderin.", 400);
            if (!schema.TryGetValue(source,out Column? destination) || destination.Computed || destination.Type is not ("decimal" or "numeric")) throw new CardRuleException("Fiyat ERP alanı uyumsuz.", 400);
            decimal? withVat=MaterialCardEditing.Parse(field.Key,"number",field.Value) as decimal?;
            if(withVat is null) throw new CardRuleException("KDV dahil fiyat boş olamaz.", 400);
            // The VAT rate comes from a rate changed in this request if present, otherwise from
            // the stored row, otherwise 0. The destination column's scale is passed along with it.
            changes[source]=MaterialCardCalculations.PriceExcludingVat(withVat.Value,Convert.ToDecimal(changes.GetValueOrDefault("Kdv",row.GetValueOrDefault("Kdv"))??0),destination.Scale);
        }
        return changes;
    }

    /// <summary>
    /// Reads the card without a transaction and returns the values that Delete later compares: the
    /// row fingerprint, the owned-data fingerprint and the scope token. Only inactive cards get a
    /// preview.
    /// </summary>
    internal async Task<object> DeletePreview(int id,MaterialDeleteRules rules,CancellationToken ct)
    {
        if (id <= 0) throw new CardRuleException("Silinecek malzemeyi seçin.", 400);
        if (Demo) throw new CardRuleException("Örnek ortamda malzeme silme kapalıdır.", 409);
        CustomerAccess access=await Access(ct);
        if(!await identities.CanDeleteMaterialAsync(menu.AktifKullanici,ct)) throw new ErpAccessDeniedException();
        MaterialDeleteManifest manifest=rules.Current();
        await using SqlConnection c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        Dictionary<string,object?> row=await Row(c,null,id,access,false,ct);
        AssertInactive(row);
        return new
        {
            id,code=row["Kodu"],name=row["Adi"],version=MaterialCardRules.Fingerprint(Strings(row)),
            ownedVersion=await SqlMaterialDeletion.OwnedVersion(c,null,id,manifest,settings.CommandTimeoutSeconds,ct),
            scope=ScopeToken()
        };
    }
    /// <summary>
    /// Binds a preview to the company code, company id and user id, so a delete sent after
    /// switching company or user does not match.
    /// </summary>
    private string ScopeToken()=>MaterialCardRules.Fingerprint(new Dictionary<string,string>{
        ["company"]=menu.SirketNo,["companyId"]=menu.AktifSirket.Id.ToString(),["user"]=menu.AktifKullanici.Id.ToString()});
    private static void AssertInactive(Dictionary<string,object?> row)
    {
        // Only a stored boolean false passes. A null, true or non-boolean value all block
        // deletion.
        if(row.GetValueOrDefault("Aktif") is not false) throw new CardRuleException("Aktif veya durumu boş malzeme silinemez. Önce kartı pasif yapın.",409);
    }
    internal async Task<object> Delete(MaterialDelete input,MaterialDeleteRules rules,CancellationToken ct)
    {
        // Each token must be exactly 64 characters, and a null token fails as well because its
        // length comparison is never equal to 64.
        if(input.Id<=0 || input.Version?.Length!=64 || input.Scope?.Length!=64 || input.OwnedVersion?.Length!=64) throw new CardRuleException("Malzeme silme isteği geçersiz.", 400);
        if(Demo) throw new CardRuleException("Örnek ortamda malzeme silme kapalıdır.", 409);
        CustomerAccess access=await Access(ct);
        if(!await identities.CanDeleteMaterialAsync(menu.AktifKullanici,ct)) throw new ErpAccessDeniedException();
        // The scope is checked before any connection is opened, so a stale preview fails without
        // touching the database.
        if(input.Scope!=ScopeToken()) throw new CardRuleException("Şirket veya kullanıcı değişti. Silme önizlemesini yeniden açın.", 409);
        MaterialDeleteManifest manifest=rules.Current();
        await using SqlConnection c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        Dictionary<string,object?> row=await Row(c,t,input.Id,access,true,ct);
        AssertInactive(row);
        if(input.Version!=MaterialCardRules.Fingerprint(Strings(row))) throw new CardRuleException("Malzeme başka bir işlemde değişti. Yeniden kontrol edip silin.", 409);
        string ownedVersion=input.OwnedVersion!;
        // The owned-data fingerprint is recomputed inside the serializable transaction, so related
        // rows changed since the preview block the delete.
        string currentOwnedVersion=await SqlMaterialDeletion.OwnedVersion(c,t,input.Id,manifest,settings.CommandTimeoutSeconds,ct);
        if(ownedVersion!=currentOwnedVersion) throw new CardRuleException("Malzemenin barkod, fiyat, özellik, resim veya belgeleri değişti. Silme önizlemesini yeniden açın.", 409);
        await SqlMaterialDeletion.Delete(c,t,input.Id,menu.SirketNo,manifest,settings.CommandTimeoutSeconds,ct);
        ErpIdentity user=menu.AktifKullanici;
        // The log stores the code, name and description read before deletion, since the row no
        // longer exists afterwards.
        await ErpBusinessLog.Write(c,t,settings.CommandTimeoutSeconds,menu.SirketNo,user.Id,user.DisplayName,
            1,0,input.Id,"Malzeme kartını sildi",
            false,ct,true,null,ErpBusinessLog.Card(row["Kodu"],row["Adi"],row.GetValueOrDefault("Aciklama")),null);
        rules.Current();
        await t.CommitAsync(ct);
        return new { id=input.Id };
    }
}
