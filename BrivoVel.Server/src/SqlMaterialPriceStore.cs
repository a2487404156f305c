/*
 * Handles price rows for one company code in dbo.Fiyatlar. Every instance method takes the
 * caller's connection and optional transaction, so reads, checks and writes can share one
 * transaction. Read locks the material's rows, ValidateReferences confirms that changed foreign
 * references exist for the company, and Save checks code uniqueness and column limits from
 * sys.columns before passing the row to SqlRecordWriter. Permissions reads the user's separate
 * sale and purchase price authorities from the system database.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Reads and writes material price rows of the active company and verifies their ERP references.
/// </summary>
/// <param name="settings">Provides command timeout settings from controlled configuration.</param>
/// <param name="company">Active company code used by the user's ERP database.</param>
internal sealed class SqlMaterialPriceStore(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// The field set is MaterialPriceRules.Fields without FiyatYeni, plus Fiyat as number and
    /// BolumKodu as text; ToDictionary throws if either added key is already present.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Fields =
        MaterialPriceRules.Fields.Where(p => p.Key != "FiyatYeni")
            .Append(new KeyValuePair<string, string>("Fiyat", "number"))
            .Append(new KeyValuePair<string, string>("BolumKodu", "text"))
            .ToDictionary(p => p.Key, p => p.Value);

    // Selling and purchase use independent ERP authorities, so a user with only one can
    // retrieve only that family.
    internal static async Task<(bool Sale, bool Purchase)> Permissions(
        SqlConnection system, int user, int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(system, null,
            "SELECT YetkiSatisFiyatTanimi,YetkiAlisFiyatTanimi FROM dbo.Kullanicilar WHERE ID=@user",
            timeout, ct, ("@user", user));
        // A missing user row denies access; SingleOrDefault also throws if the ID matches more
        // than one row.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Only a boolean true grants an authority; DBNull or false yields false.
        return (row["YetkiSatisFiyatTanimi"] is true, row["YetkiAlisFiyatTanimi"] is true);
    }

    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the material's price rows locked until the surrounding
    /// transaction ends, so a later Save or Delete in that transaction works on unchanged rows;
    /// without a transaction the locks last only for this statement.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? t, int material, CancellationToken ct) => SqlRowReader.Read(c, t,
        "SELECT * FROM dbo.Fiyatlar WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company ORDER BY ID",
        settings.CommandTimeoutSeconds, ct, ("@id", material), ("@company", company));
    internal Task<List<Dictionary<string, object?>>> Currencies(SqlConnection c, SqlTransaction? t, CancellationToken ct) => SqlRowReader.Read(c, t,
        "SELECT DovizTuru AS id,MerkezBankasıKodu AS code,Aciklama AS name FROM dbo.Dovizturleri ORDER BY DovizTuru",
        settings.CommandTimeoutSeconds, ct);
    /// <summary>
    /// The three lookups run one after another on the shared connection, each awaited before the
    /// next starts; variants are limited to this material as well as the company.
    /// </summary>
    internal async Task<object> References(SqlConnection c, SqlTransaction? t, int material, CancellationToken ct) =>
        new
        {
            Payments = await SqlRowReader.Read(c, t,
                "SELECT ID AS id,OdemeKodu AS code,Aciklama AS name FROM dbo.OdemeTipleri WHERE SirketKodu=@company ORDER BY OdemeKodu",
                settings.CommandTimeoutSeconds, ct, ("@company", company)),
            Warehouses = await SqlRowReader.Read(c, t,
                "SELECT AmbarKodu AS code,Adi AS name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",
                settings.CommandTimeoutSeconds, ct, ("@company", company)),
            Variants = await SqlRowReader.Read(c, t,
                "SELECT ID AS id,Barkod AS code FROM dbo.MalzemeVaryantTablosu WHERE MalzemeId=@material AND SirketKodu=@company ORDER BY ID",
                settings.CommandTimeoutSeconds, ct, ("@material", material), ("@company", company))
        };

    // Validate only values introduced or changed in this update, so older rows can be corrected safely.
    internal async Task ValidateReferences(SqlConnection c, SqlTransaction? t, int material,
        Dictionary<string, object?> values, CancellationToken ct,
        Dictionary<string, object?>? previous = null, bool materialChanged = false,
        bool freePaymentCode = false)
    {
        // A key counts as new when there is no previous row, when its invariant-culture text
        // differs from the previous value, or, for VaryantTablosuId only, when the material
        // changed; e.g. a previous DovizTuru of 1 and a new value of 1 skips the currency check,
        // while a new value of 2 runs it.
        bool New(string key) => previous is null
            || Convert.ToString(previous.GetValueOrDefault(key), CultureInfo.InvariantCulture)
            != Convert.ToString(values.GetValueOrDefault(key), CultureInfo.InvariantCulture)
            || materialChanged && key == "VaryantTablosuId";
        // Each check counts matching rows and requires exactly one, so a missing or duplicated
        // reference fails with status 400; HOLDLOCK keeps the matched range stable until the
        // transaction ends.
        async Task One(string sql, params (string, object?)[] parameters)
        {
            var rows = await SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, parameters);
            if (Convert.ToInt32(rows.Single()["total"]) != 1)
                throw new CardRuleException("Fiyat için geçerli ve tekil bir ERP referansı seçin.",
                    status: 400);
        }
        // Currency has no zero or empty exemption, unlike the references below.
        if (New("DovizTuru"))
            await One("SELECT COUNT(*) AS total FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@value",
                ("@value", values.GetValueOrDefault("DovizTuru")));
        // The migration-preserved zero means genel/tüm.
        foreach (var key in new[] { "OdemeId", "VaryantTablosuId" })
            if (New(key) && Convert.ToInt32(values.GetValueOrDefault(key) ?? 0) < 0)
                throw new CardRuleException(key + " geçersiz.", status: 400);
        // Zero skips the lookup; a positive variant id must belong to this material and this
        // company.
        if (New("VaryantTablosuId") && Convert.ToInt32(values.GetValueOrDefault("VaryantTablosuId") ?? 0) > 0)
            await One("SELECT COUNT(*) AS total FROM dbo.MalzemeVaryantTablosu WITH(HOLDLOCK) WHERE ID=@value AND MalzemeId=@material AND SirketKodu=@company",
                ("@value", values["VaryantTablosuId"]!), ("@material", material), ("@company", company));
        if (New("OdemeId") && Convert.ToInt32(values.GetValueOrDefault("OdemeId") ?? 0) > 0)
            await One("SELECT COUNT(*) AS total FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE ID=@value AND SirketKodu=@company",
                ("@value", values["OdemeId"]!), ("@company", company));
        // A null, empty or "*" warehouse code is accepted without a lookup.
        var warehouse = Convert.ToString(values.GetValueOrDefault("AmbarKodu"));
        if (New("AmbarKodu") && warehouse is not (null or "" or "*"))
            await One("SELECT COUNT(*) AS total FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE AmbarKodu=@value AND SirketKodu=@company",
                ("@value", warehouse), ("@company", company));
        // Free payment codes are not checked against the payment types.
        var paymentCode = Convert.ToString(values.GetValueOrDefault("OdemeKodu"));
        // An empty payment code is accepted without a lookup.
        if (!freePaymentCode && New("OdemeKodu") && !string.IsNullOrEmpty(paymentCode))
            await One("SELECT COUNT(*) AS total FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE OdemeKodu=@value AND SirketKodu=@company",
                ("@value", paymentCode), ("@company", company));
    }

    internal async Task<int> PriceScale(SqlConnection c, SqlTransaction? t, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(c, t,
            "SELECT scale FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Fiyatlar') AND name=N'Fiyat'",
            settings.CommandTimeoutSeconds, ct);
        // Single throws if the Fiyat column is absent; the result is its decimal places, e.g.
        // decimal(18,4) gives 4.
        return Convert.ToInt32(rows.Single()["scale"]);
    }

    internal async Task<int> Save(SqlConnection c, SqlTransaction? t, int material, int id,
        Dictionary<string, object?> values, CancellationToken ct)
    {
        // The No and Turu pair must be unique per company across all materials, not counting the
        // row being saved; the range locks stop a concurrent insert of the same pair before
        // commit.
        if ((await SqlRowReader.Read(c, t,
            "SELECT TOP(1) ID FROM dbo.Fiyatlar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Turu=@type AND ID<>@id",
            settings.CommandTimeoutSeconds, ct, ("@company", company), ("@no", values["No"]), ("@type", values["Turu"]), ("@id", id))).Count > 0)
            throw new CardRuleException("Bu kod ve türde fiyat kartı zaten kayıtlı.", status: 409);

        // These values are written into the caller's dictionary after the uniqueness check and
        // override anything passed in; an insert (id 0) stamps KayıtTarihi, an update stamps
        // DuzenlemeTarihi.
        values["SirketKodu"] = company;
        values["MalzemeId"] = material;
        values[id == 0 ? "KayıtTarihi" : "DuzenlemeTarihi"] = DateTime.Now;
        var metadata = await SqlRowReader.Read(c, t,
            "SELECT name,TYPE_NAME(system_type_id) AS type,max_length,scale,is_computed FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Fiyatlar')",
            settings.CommandTimeoutSeconds, ct);
        foreach (var pair in values)
        {
            // Every key, including the forced ones, must name an existing non-computed column of
            // dbo.Fiyatlar, otherwise the save fails with 409.
            var col = metadata.SingleOrDefault(r => Equals(r["name"], pair.Key))
                ?? throw new CardRuleException("ERP fiyat alanı desteklenmiyor: " + pair.Key, status: 409);
            if (col["is_computed"] is true)
                throw new CardRuleException("ERP fiyat alanı desteklenmiyor: " + pair.Key, status: 409);
            var type = Convert.ToString(col["type"])!; var length = Convert.ToInt32(col["max_length"]);
            // max_length is in bytes and is -1 for max types, which skip this check; n-prefixed
            // types use two bytes per character, so nvarchar(50) reports 100 and allows 50
            // characters.
            if (pair.Value is string s && length >= 0 && type is not ("text" or "ntext") && s.Length > length / (type.StartsWith('n') ? 2 : 1))
                throw new CardRuleException(pair.Key + " ERP alan uzunluğunu aşıyor.", status: 400);
        }
        return await SqlRecordWriter.Write(c, t, "Fiyatlar", "ID", id, values, settings.CommandTimeoutSeconds, ct);
    }

    internal async Task Delete(SqlConnection c, SqlTransaction? t, int material, int id, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("DELETE dbo.Fiyatlar WHERE ID=@id AND MalzemeId=@material AND SirketKodu=@company", c, t)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@material", material);
        cmd.Parameters.AddWithValue("@company", company);
        // Exactly one row of this material and company must be removed; zero means the row is gone
        // or belongs elsewhere, and this is reported as a stale list with status 409.
        if (await cmd.ExecuteNonQueryAsync(ct) != 1)
            throw new CardRuleException("Fiyat değişti; listeyi yeniden açın.", status: 409);
    }
}
