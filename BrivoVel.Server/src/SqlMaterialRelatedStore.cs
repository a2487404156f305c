/*
 * Reads, saves and deletes a material's child rows in the table that mode describes, always inside
 * the caller's transaction. Read locks every child row of the material, caps the set at 5000 and
 * checks that all rows belong to the company. Save checks each mode field against the live column
 * type in sys.columns before writing. Delete demands exactly one affected row. A table that
 * drifted from mode or changed concurrently ends in status 409.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Concurrency-checked material child rows with schema-driven writes.</summary>
internal sealed class SqlMaterialRelatedStore(ErpDatabaseSettings settings, MaterialRelatedMode mode, string company)
{
    internal async Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction t, int material, CancellationToken ct)
    {
        var projection = string.Join(',', mode.Fields.Select(f => $"[{f.Key}]"));
        // For properties the image bytes are not returned. A SHA-256 hex string of 64 characters
        // stands in for them, so a changed image shows up as a different ImageVersion.
        if (mode.Key == "properties") projection += ",CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Resim)),2) AS ImageVersion";
        if (mode.CompanyField is { } companyField) projection += $",[{companyField}]";
        if (mode.CompanyScoped) projection += ",BolumKodu";
        // TOP(5001) fetches one row beyond the limit, so more than 5000 can be detected without
        // counting. UPDLOCK,HOLDLOCK keeps the rows unchanged until the transaction ends.
        var rows = await SqlRowReader.Read(c, t, $"SELECT TOP(5001) Id AS Id,{projection} FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@material ORDER BY Id", settings.CommandTimeoutSeconds, ct, ("@material", material));
        if (rows.Count > 5000) throw new CardRuleException("Bağlı kayıt düzenleme sınırı aşıldı; işlem uygulanmadı.", 409);
        // Company values are compared ignoring case. A single row of another company fails the
        // whole read.
        if (mode.CompanyField is { } companyColumn && rows.Any(r => !string.Equals(Convert.ToString(r[companyColumn]), company, StringComparison.OrdinalIgnoreCase)))
            throw new CardRuleException("Bağlı kayıtların şirket kapsamı uyuşmuyor; işlem uygulanmadı.", 409);
        return rows;
    }

    internal async Task Save(SqlConnection c, SqlTransaction t, int material, int id, IReadOnlyDictionary<string, string?> values, string department, CancellationToken ct)
    {
        // Column metadata is read again on every save, so the type checks follow the current table
        // definition.
        var schema = await SqlRowReader.Read(c, t, "SELECT name,TYPE_NAME(system_type_id) AS type,max_length,is_nullable,scale FROM sys.columns WHERE object_id=OBJECT_ID(@table)", settings.CommandTimeoutSeconds, ct, ("@table", "dbo." + mode.Table));
        var record = new Dictionary<string, object?> { ["MalzemeId"] = material };
        if (mode.CompanyField is { } companyField) record[companyField] = company;
        if (mode.CompanyScoped) record["BolumKodu"] = department;
        foreach (var field in mode.Fields)
        {
            // A mode field without a matching column stops the save before anything is written.
            var column = schema.SingleOrDefault(r => Equals(r["name"], field.Key));
            if (column is null) throw new CardRuleException("Bağlı kayıt şeması desteklenmiyor: " + field.Label, 409);
            if (field.Kind == "boolean")
            { if (Convert.ToString(column["type"]) != "bit") throw new CardRuleException("Bağlı kayıt alan türü desteklenmiyor: " + field.Label, 409); record[field.Key] = bool.Parse(values[field.Key]!); }
            else if (field.Kind == "integer")
            { if (Convert.ToString(column["type"]) != "int") throw new CardRuleException("Bağlı kayıt alan türü desteklenmiyor: " + field.Label, 409); record[field.Key] = int.Parse(values[field.Key]!); }
            else if (field.Kind == "number")
            { var type = Convert.ToString(column["type"]); if (type is not ("decimal" or "numeric" or "money" or "smallmoney")) throw new CardRuleException("Bağlı kayıt alan türü desteklenmiyor: " + field.Label, 409); var value = decimal.Parse(values[field.Key]!, System.Globalization.CultureInfo.InvariantCulture); record[field.Key] = value; }
            else
            {
                var type = Convert.ToString(column["type"]);
                if (type is not ("nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text")) throw new CardRuleException("Bağlı kayıt alan türü desteklenmiyor: " + field.Label, 409);
                var value = values[field.Key];
                var size = Convert.ToInt32(column["max_length"]);
                // max_length is in bytes, so nchar and nvarchar are halved: nvarchar(50) reports
                // 100 and allows 50 characters, while varchar(50) allows 50. Types declared with
                // max (-1), text and ntext are capped at 4000 characters.
                var characters = type is "text" or "ntext" || size < 0 ? 4000 : size / (type.StartsWith('n') ? 2 : 1);
                if (value?.Length > characters) throw new CardRuleException($"{field.Label} en fazla {characters} karakter olabilir.");
                // Null is rejected only for columns that are not nullable. An empty string still
                // passes.
                if (value is null && !Convert.ToBoolean(column["is_nullable"])) throw new CardRuleException(field.Label + " boş olamaz.");
                record[field.Key] = value;
            }
        }
        // Derived values are applied after the parsed fields and override them. id == 0 tells
        // Derived that the record is new.
        foreach (var derived in MaterialRelatedEditing.Derived(mode, values, id == 0)) record[derived.Key] = derived.Value;
        await SqlRecordWriter.Write(c, t, mode.Table, "Id", id, record, settings.CommandTimeoutSeconds, ct);
    }

    internal async Task Delete(SqlConnection c, SqlTransaction t, int material, int id, CancellationToken ct)
    {
        // The MalzemeId condition lets only rows of the given material be deleted. If zero rows
        // are affected, the row is gone or belongs to another material, and a 409 is raised.
        await using var d = new SqlCommand("DELETE dbo.[" + mode.Table + "] WHERE Id=@id AND MalzemeId=@material", c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        d.Parameters.AddWithValue("@id", id); d.Parameters.AddWithValue("@material", material);
        if (await d.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Bağlı kayıt değişti; işlem geri alındı.", 409);
    }
}
