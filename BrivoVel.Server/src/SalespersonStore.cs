/*
 * Reads, saves and deletes salesperson rows in dbo.Plasiyer for one company over a connection
 * supplied by the caller. Save and Delete each run in a Serializable transaction. Each one first
 * locks the row through Row and compares its version with the caller's version, then checks codes
 * or references, writes, logs a business entry and commits. An exception before the commit leaves
 * the transaction uncommitted, so disposing it rolls the work back.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class SalespersonStore
{
    private readonly SqlConnection Database;
    private readonly string Company;
    private readonly int Timeout;

    public SalespersonStore(SqlConnection connection, string company, int timeout)
    {
        Database = connection;
        Company = company;
        Timeout = timeout;
    }

    /// <summary>
    /// The id column comes first, and every key in SalespersonRules.Fields is selected by that name
    /// in brackets.
    /// </summary>
    static string Columns => "PlasiyerId id," + string.Join(',',
        BrivoVel.Application.SalespersonRules.Fields.Select(f => "[" + f.Key + "]"));

    internal Task<List<Dictionary<string, object?>>> List(CancellationToken ct) => SqlRowReader.Read(
        Database,
        null,
        "SELECT " + Columns + " FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu,PlasiyerId",
        Timeout,
        ct,
        ("@company", Company));

    /// <summary>
    /// Inside a transaction the row stays update-locked until commit. A missing row, or a row of
    /// another company, throws access denied rather than returning null.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Row(int id, SqlTransaction? t, CancellationToken ct) =>
        (await SqlRowReader.Read(
            Database,
            t,
            $"SELECT {Columns} FROM dbo.Plasiyer {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company AND PlasiyerId=@id",
            Timeout,
            ct,
            ("@company", Company),
            ("@id", id))).SingleOrDefault()
        ?? throw new ErpAccessDeniedException();

    internal async Task<int> Save(
        BrivoVel.Application.SalespersonSave input,
        Dictionary<string, object?> values,
        int user,
        string userName,
        CancellationToken ct)
    {
        using var t = (SqlTransaction)await Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // An Id of zero or less loads nothing.
        Dictionary<string, object?>? current = input.Id > 0
            ? await Row(input.Id, t, ct)
            : null;
        // A version mismatch means the row changed after the caller read it, which gives 409.
        if (current is not null &&
            BrivoVel.Application.CardRecordValues.Version(current) != input.Version)
            throw new BrivoVel.Application.CardRuleException(
                "Kayıt başka bir işlemde değişti. Yeniden açın.",
                409);
        // Uniqueness of the code is checked only for a new row or a changed code. For an insert,
        // @id is 0, so no existing row is excluded.
        if (current is null || !Equals(current["Kodu"], values["Kodu"]))
        {
            List<Dictionary<string, object?>> active = await SqlRowReader.Read(
                Database,
                t,
                "SELECT TOP(1) PlasiyerId FROM dbo.Plasiyer WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND PlasiyerId<>@id",
                Timeout,
                ct,
                ("@company", Company),
                ("@code", values["Kodu"]),
                ("@id", input.Id));
            if (active.Count > 0)
                throw new BrivoVel.Application.CardRuleException("Bu Satış Tems(Plasiyer) Kodu zaten kayıtlı. Kodu değiştirin.", 400);
        }
        // Loading the parent rejects a parent id that is missing or belongs to another company,
        // and locks the parent. A non-int value is not checked.
        if (values["MerchAnaPlasiyerId"] is int parent)
            await Row(parent, t, ct);
        List<Dictionary<string, object?>> schema = await SqlRecordSchema.Read(Database, t, "Plasiyer", Timeout, ct);
        bool insert = input.Id == 0;
        if (insert)
            values["SirketKodu"] = Company;
        // Each audit column is written only if the table schema has it. Insert sets the Ekleyen
        // columns and update sets the Duzelten columns.
        foreach (KeyValuePair<string, object?> field in new Dictionary<string, object?>
        {
            [insert ? "EkleyenKullaniciId" : "DuzeltenKullaniciId"] = user,
            [insert ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"] = userName + " · Web App",
            [insert ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now
        })
        if (schema.Any(c => Convert.ToString(c["name"]) == field.Key))
            values[field.Key] = field.Value;
        // Validation runs after the audit and company fields are added, so they are checked as
        // well.
        SqlRecordSchema.Validate(schema, values, insert);
        int id = await SqlRecordWriter.Write(
            Database,
            t,
            "Plasiyer",
            "PlasiyerId",
            input.Id,
            values,
            Timeout,
            ct);
        await ErpBusinessLog.Write(Database, t, Timeout, Company, user, userName, 3, 4, id,
            insert ? "Satış Tems(Plasiyer) ekledi" : "Satış Tems(Plasiyer) düzenledi", insert, ct,
            details: ErpBusinessLog.Card(values["Kodu"], values["Adi"]));
        await t.CommitAsync(ct);
        return id;
    }

    internal async Task Delete(
        BrivoVel.Application.SalespersonDelete input,
        int user,
        string userName,
        CancellationToken ct)
    {
        // The same locked read and version check as Save, but a missing row throws here instead of
        // leading to an insert.
        using var t = (SqlTransaction)await Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        Dictionary<string, object?> row = await Row(input.Id, t, ct);
        if (BrivoVel.Application.CardRecordValues.Version(row) != input.Version)
            throw new BrivoVel.Application.CardRuleException(
                "Kayıt başka bir işlemde değişti. Listeyi yenileyin.",
                409);
        // The first table that still references the id stops the delete with 409 and names that
        // table.
        foreach (string table in new[] { "Cariler", "Belgeler", "BelgeDetaylari", "CariHareketleri" })
        {
            List<Dictionary<string, object?>> used = await SqlRowReader.Read(
                Database,
                t,
                "SELECT TOP(1) 1 used FROM dbo.[" + table + "] WITH(UPDLOCK,HOLDLOCK) WHERE PlasiyerId=@id",
                Timeout,
                ct,
                ("@id", input.Id));
            if (used.Count > 0)
                throw new BrivoVel.Application.CardRuleException(
                    "Satış Tems(Plasiyer) silinemez; bağlı kayıt bulunuyor: " + table + ".",
                    409);
        }
        await SqlRecordReferenceGuard.DemandNone(
            Database,
            t,
            Timeout,
            "Plasiyer",
            "PlasiyerId",
            input.Id,
            Array.Empty<string>(),
            delegate { return false; },
            ct);
        using var command = new SqlCommand("DELETE dbo.Plasiyer WHERE PlasiyerId=@id AND SirketKodu=@company", Database, t)
        { CommandTimeout = Timeout };
        command.Parameters.AddWithValue("@id", input.Id);
        command.Parameters.AddWithValue("@company", Company);
        int rows = await command.ExecuteNonQueryAsync(ct);
        // Any count other than one row aborts with 409, and the transaction is rolled back on
        // dispose.
        if (rows != 1)
            throw new BrivoVel.Application.CardRuleException("Kayıt silinemedi; listeyi yenileyin.", 409);
        await ErpBusinessLog.Write(Database, t, Timeout, Company, user, userName, 3, 4, input.Id,
            "Satış Tems(Plasiyer) sildi", false, ct, true,
            details: ErpBusinessLog.Card(row["Kodu"], row["Adi"]));
        await t.CommitAsync(ct);
    }
}
