/*
 * Reads, inserts, clones, barcodes and deletes the variant rows of one material inside a
 * caller-supplied SQL transaction, limited to the company given at construction. Reads lock the
 * rows they touch with UPDLOCK or HOLDLOCK, so checks made earlier in the transaction stay valid
 * until it ends. Every rule failure is thrown as a CardRuleException with status 400 or 409, and
 * the caller's transaction decides what is kept.
 */
namespace BrivoVel.Server;

internal sealed class SqlMaterialVariantStore(ErpDatabaseSettings settings, string company)
{
    internal async Task<List<Dictionary<string, object>>> Read(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, int material, CancellationToken ct)
    {
        // TOP(5001) fetches one row past the 5000 limit so that overflow can be detected without
        // counting. UPDLOCK,HOLDLOCK keep the material's variant range locked, so concurrent
        // writers wait until this transaction ends.
        var rows = await SqlRowReader.Read(c, t, "SELECT TOP(5001) Id,SirketKodu,MalzemeId,AsortiDegeri,VaryandtDetayId,Barkod," + string.Join(',', BrivoVel.Application.MaterialVariantRules.Fields) + " FROM dbo.MalzemeVaryantTablosu WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id ORDER BY Id", settings.CommandTimeoutSeconds, ct, ("@id", material));
        // Rejects the set with 409 if it has more than 5000 rows or if any row's SirketKodu
        // differs from the company (case-insensitive). For example, 5001 rows or one row from
        // another company both fail, and nothing is returned.
        return rows.Count > 5000 || rows.Any(r => !string.Equals(Convert.ToString(r["SirketKodu"]), company, StringComparison.OrdinalIgnoreCase)) ? throw new BrivoVel.Application.CardRuleException("Varyant sayısı veya şirket kapsamı desteklenmiyor.", 409) : rows;
    }

    internal async Task<List<Dictionary<string, object>>> Details(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, CancellationToken ct)
    {
        // Lists every variant detail of the company, ordered by variant, then Oncelik, then Id.
        // The same 5001-row probe detects the 5000 limit.
        var rows = await SqlRowReader.Read(c, t, "SELECT TOP(5001) d.Id,t.Turu,d.Deger,d.Aciklama,d.Renk,d.Oncelik,d.VaryantId FROM dbo.VaryantDetaylari d WITH(HOLDLOCK) JOIN dbo.VaryantTanimlari t WITH(HOLDLOCK) ON t.Id=d.VaryantId WHERE t.SirketKodu=@company ORDER BY d.VaryantId,d.Oncelik,d.Id", settings.CommandTimeoutSeconds, ct, ("@company", company));
        return rows.Count > 5000 ? throw new BrivoVel.Application.CardRuleException("Varyant seçim listesi 5.000 kayıt sınırını aşıyor.", 409) : rows;
    }

    internal Task<int> Insert(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, int material, int[] combination, CancellationToken ct)
    {
        // New rows default to AsortiDegeri 1, VaryandtDetayId 0 and an empty barcode. Barcode sets
        // the barcode later.
        var values = new Dictionary<string, object> { ["SirketKodu"] = company, ["MalzemeId"] = material, ["AsortiDegeri"] = 1, ["VaryandtDetayId"] = 0, ["Barkod"] = "" };
        // Copies the first eight combination values into the first eight variant fields in order.
        // A shorter array throws IndexOutOfRangeException.
        for (var i = 0; i < 8; i++) values[BrivoVel.Application.MaterialVariantRules.Fields[i]] = combination[i];
        // Passes key value 0 and returns the writer's integer result.
        return SqlRecordWriter.Write(c, t, "MalzemeVaryantTablosu", "Id", 0, values, settings.CommandTimeoutSeconds, ct);
    }

    internal Task<int> Clone(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, int material, Dictionary<string, object> source, CancellationToken ct)
    {
        // Copies each variant field from the source row. A field missing from source becomes null.
        var values = BrivoVel.Application.MaterialVariantRules.Fields.ToDictionary(f => f, f => source.GetValueOrDefault(f));
        values["SirketKodu"] = company; values["MalzemeId"] = material;
        values["AsortiDegeri"] = source.GetValueOrDefault("AsortiDegeri");
        values["VaryandtDetayId"] = source.GetValueOrDefault("VaryandtDetayId");
        // The barcode is blanked so the clone does not carry the source row's barcode.
        values["Barkod"] = "";
        return SqlRecordWriter.Write(c, t, "MalzemeVaryantTablosu", "Id", 0, values, settings.CommandTimeoutSeconds, ct);
    }

    internal async Task Barcode(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, int id, string value, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new BrivoVel.Application.CardRuleException("Boş varyant barkodu üretilemez.", 400);

        // Reads the Barkod column's declared size from catalog metadata. Single() throws unless
        // exactly one column matches.
        var limits = await SqlRowReader.Read(c, t, "SELECT max_length,TYPE_NAME(system_type_id) AS type FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.MalzemeVaryantTablosu') AND name=N'Barkod'", settings.CommandTimeoutSeconds, ct);
        var limit = limits.Single();
        var maximum = Convert.ToInt32(limit["max_length"]);
        // max_length is in bytes, so n-prefixed types are halved: nvarchar(20) reports 40 and
        // allows 20 characters. A MAX column reports -1, so the length check is skipped.
        if (maximum > 0 && value.Length > maximum / (Convert.ToString(limit["type"])!.StartsWith('n') ? 2 : 1)) throw new BrivoVel.Application.CardRuleException("Üretilen varyant barkodu ERP alanına sığmıyor.", 400);

        // Looks for the barcode on other rows of the variant table (Id<>@id excludes this row) and
        // in the material barcode table. The range locks make a concurrent insert of the same
        // barcode wait.
        var used = await SqlRowReader.Read(c, t, @"SELECT TOP(1) 1 AS Used FROM dbo.MalzemeVaryantTablosu WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Barkod=@barcode AND Id<>@id UNION ALL SELECT TOP(1) 1 FROM dbo.MalzemeBarkodlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Barkod=@barcode", settings.CommandTimeoutSeconds, ct, ("@company", company), ("@barcode", value), ("@id", id));
        if (used.Count > 0) throw new BrivoVel.Application.CardRuleException("Üretilen barkod başka bir kayıtla çakışıyor; barkodlar kaydedilmedi.", 409);

        // Updates only the Barkod column of row id.
        await SqlRecordWriter.Write(c, t, "MalzemeVaryantTablosu", "Id", id, new Dictionary<string, object> { ["Barkod"] = value }, settings.CommandTimeoutSeconds, ct);
    }

    internal async Task Delete(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction t, int material, int id, CancellationToken ct)
    {
        // A variant referenced by a document detail row or a price row cannot be deleted (400).
        // The locks stop new references from appearing before the DELETE runs.
        var used = await SqlRowReader.Read(c, t, "SELECT TOP(1) 1 AS Used FROM dbo.BelgeDetayVaryantlar WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeVaryantBagId=@id UNION ALL SELECT TOP(1) 1 FROM dbo.Fiyatlar WITH(UPDLOCK,HOLDLOCK) WHERE VaryantTablosuId=@id", settings.CommandTimeoutSeconds, ct, ("@id", id));
        if (used.Count > 0) throw new BrivoVel.Application.CardRuleException("Hareket veya fiyat bağlantısı bulunan varyant silinemez.", 400);

        using var command = new Microsoft.Data.SqlClient.SqlCommand("DELETE dbo.MalzemeVaryantTablosu WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company", c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@material", material);
        command.Parameters.AddWithValue("@company", company);
        // The DELETE also requires the material and company to match. If the row is gone or
        // belongs elsewhere, zero rows are affected and 409 is thrown.
        if (await command.ExecuteNonQueryAsync(ct) != 1) throw new BrivoVel.Application.CardRuleException("Varyant değişti; işlem geri alındı.", 409);
    }
}
