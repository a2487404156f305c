/*
 * Reads, versions and writes geography list rows in SQL Server for one company and scope. Read
 * selects a mode's key (aliased "id") and fields, and Version hashes those rows with scope,
 * company and kind into a token the caller must send back. Mutate and Defaults each open a
 * serializable transaction, run the supplied authorize callback, reread the rows under lock and
 * reject with 409 if the token has changed. They then delete a row or save rows through SaveRow,
 * log each write and commit.
 */
using System.Data;
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed class GeographyStore(SqlConnection c, string company, int timeout, string scope)
{
    internal Task<List<Dictionary<string, object?>>> Read(GeographyMode m, SqlTransaction? tx, CancellationToken ct)
    {
        return SqlRowReader.Read(c, tx,
            $"SELECT [{m.Key}] id,{string.Join(',', m.Fields.Select(f => "[" + f.Field + "]"))} FROM dbo.[{m.Table}] "
            + $"{(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}"
            + $"{(m.Company ? "WHERE SirketKodu=@company " : "")}"
            + $"ORDER BY [{m.Key}]", timeout, ct, ("@company", company));
    }

    /// <summary>
    /// The hash covers the rows in the order Read returns them, so the ORDER BY keeps it stable;
    /// editing any field, or reading under another scope or company, yields a different token.
    /// </summary>
    internal string Version(GeographyMode m, IEnumerable<Dictionary<string, object?>> rows)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
            {
                scope,
                company,
                m.Kind,
                rows
            }))));
    }

    internal async Task Mutate(GeographyMode m, string version, GeographyChange[] changes, int? deleteId, int user,
        string name, Func<SqlTransaction, string, Task> authorize, CancellationToken ct)
    {
        // Only checked when no deleteId is given: changes must be non-empty, with no null and no
        // negative Id, and no positive Id twice. Id 0 marks a new row and may repeat; on delete
        // the changes are ignored.
        if (!deleteId.HasValue
            && (changes == null || changes.Length == 0
                || changes.Any(r => r == null || r.Id < 0)
                || changes.Where(r => r.Id > 0).GroupBy(r => r.Id).Any(g => g.Count() > 1)))
        {
            throw new ArgumentException("Kaydedilecek satırlar geçersiz.");
        }

        // Disposing the transaction without reaching CommitAsync rolls back, so any exception
        // below leaves no partial writes.
        await using SqlTransaction tx = c.BeginTransaction(IsolationLevel.Serializable);
        // "Oku" is always required; after that "Cikar" is needed for a delete, "Ekle" if any row
        // has Id 0 and "Duzenle" if any has a positive Id, so a mixed batch needs both.
        await authorize(tx, "Oku");
        if (deleteId.HasValue)
        {
            await authorize(tx, "Cikar");
        }
        else
        {
            if (changes!.Any(r => r.Id == 0))
            {
                await authorize(tx, "Ekle");
            }

            if (changes!.Any(r => r.Id > 0))
            {
                await authorize(tx, "Duzenle");
            }
        }

        List<Dictionary<string, object?>> rows = await Read(m, tx, ct);
        if (Version(m, rows) != version)
        {
            throw new CardRuleException("Liste veya kullanıcı/şirket kapsamı değişti. Listeyi yenileyin.", 409);
        }

        if (deleteId.HasValue)
        {
            // The id must be among the rows just read, which limits deletion to rows inside this
            // company filter.
            if (!rows.Any(r => Convert.ToInt32(r["id"]) == deleteId))
            {
                throw new CardRuleException("Kayıt bulunamadı. Listeyi yenileyin.", 409);
            }

            if (m.Company)
            {
                // Any ZiraatAraziler row with this MahalleId for the same company blocks the
                // delete with a 400.
                List<Dictionary<string, object?>> used = await SqlRowReader.Read(c, tx,
                    "SELECT TOP(1) MahalleId FROM dbo.ZiraatAraziler WITH(UPDLOCK,HOLDLOCK) WHERE MahalleId=@id AND SirketKodu=@company",
                    timeout, ct, ("@id", deleteId.Value), ("@company", company));
                if (used.Count > 0)
                {
                    throw new CardRuleException("Silinemez: mahalleye tanımlı arazi kayıtları var.", 400);
                }
            }

            await using SqlCommand d = new(
                $"DELETE dbo.[{m.Table}] WHERE [{m.Key}]=@id{(m.Company ? " AND SirketKodu=@company" : "")}", c, tx)
            { CommandTimeout = timeout };
            d.Parameters.AddWithValue("@id", deleteId.Value);
            if (m.Company)
            {
                d.Parameters.AddWithValue("@company", company);
            }

            int deleted = await d.ExecuteNonQueryAsync(ct);
            // Anything other than exactly one affected row is reported as a conflict.
            if (deleted != 1)
            {
                throw new CardRuleException("Kayıt silinemedi.", 409);
            }

            await Log(m, tx, deleteId.Value, user, name, false, true, ct);
        }
        else foreach (GeographyChange change in changes!)
        {
            // Every change is saved in array order against the one snapshot read above; it is not
            // reread between changes.
            await SaveRow(m, change, rows, tx, user, name, false, ct);
        }

        await tx.CommitAsync(ct);
    }

    private async Task SaveRow(GeographyMode m, GeographyChange change, List<Dictionary<string, object?>> rows,
        SqlTransaction tx, int user, string name, bool standard, CancellationToken ct)
    {
        Dictionary<string, object?> values = GeographyRules.Parse(m, change);
        // Id 0 finds no current row; a positive Id that is missing from the locked snapshot means
        // the row was deleted meanwhile.
        Dictionary<string, object?>? current = rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == change.Id);
        if (change.Id > 0 && current == null)
        {
            throw new CardRuleException("Kayıt silinmiş. Listeyi yenileyin.", 409);
        }

        // The code uniqueness check is skipped for catalog loads (standard) and for updates that
        // keep the same code; the query excludes the row's own key, and the message uses the Title
        // of the field named by m.Code.
        if (!standard && (current == null || !Equals(current[m.Code], values[m.Code])))
        {
            List<Dictionary<string, object?>> duplicate = await SqlRowReader.Read(c, tx,
                $"SELECT TOP(1) [{m.Key}] FROM dbo.[{m.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{m.Code}]=@code AND [{m.Key}]<>@id"
                + (m.Company ? " AND SirketKodu=@company" : ""), timeout, ct,
                ("@code", values[m.Code]), ("@id", change.Id), ("@company", company));
            if (duplicate.Count > 0)
            {
                throw new CardRuleException(m.Fields.Single(f => f.Field == m.Code).Title + " zaten kayıtlı. Kodunu değiştirin.", 400);
            }
        }
        if (m.Company)
        {
            // Overwrites any SirketKodu value that came from parsing.
            values["SirketKodu"] = company;
        }

        List<Dictionary<string, object?>> columns =
            await SqlRecordSchema.Read(c, tx, m.Table, timeout, ct);
        // Id 0 fills the Ekleyen* columns, otherwise the Duzelten* ones, with local time and the
        // name suffixed " · Web App"; each is only set if the table schema has that column.
        Dictionary<string, object?> auditValues = new()
        {
            { change.Id == 0 ? "EkleyenKullaniciId" : "DuzeltenKullaniciId", user },
            { change.Id == 0 ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi", name + " · Web App" },
            { change.Id == 0 ? "EklemeZamani" : "DuzeltmeZamani", DateTime.Now }
        };
        foreach (KeyValuePair<string, object?> audit in auditValues)
        {
            if (columns.Any(col => Convert.ToString(col["name"]) == audit.Key))
            {
                values[audit.Key] = audit.Value;
            }
        }

        SqlRecordSchema.Validate(columns, values, change.Id == 0);
        // Write returns the row's id, which for an insert is the new key, and that is what gets
        // logged.
        int id = await SqlRecordWriter.Write(c, tx, m.Table, m.Key, change.Id, values, timeout, ct);
        await Log(m, tx, id, user, name, change.Id == 0, false, ct);
    }

    internal async Task Defaults(GeographyMode mode, string version,
        IReadOnlyDictionary<string, Dictionary<string, System.Text.Json.JsonElement>[]> catalog,
        int user, string name, Func<SqlTransaction, string, string, Task> authorize, CancellationToken ct)
    {
        await using SqlTransaction tx = c.BeginTransaction(IsolationLevel.Serializable);
        // Asking for countries or cities loads both, countries first; only the requested mode's
        // token is checked.
        GeographyMode[] modes = mode.Kind is "countries" or "cities"
            ? [GeographyRules.Mode("countries"), GeographyRules.Mode("cities")]
            : [mode];
        List<Dictionary<string, object?>> rows = await Read(mode, tx, ct);
        if (Version(mode, rows) != version)
        {
            throw new CardRuleException("Liste veya oturum değişti. Yenileyin.", 409);
        }

        foreach (GeographyMode m in modes)
        {
            // Each loaded mode needs "Oku", "Ekle" and "Duzenle" on its own Program.
            await authorize(tx, m.Program, "Oku");
            await authorize(tx, m.Program, "Ekle");
            await authorize(tx, m.Program, "Duzenle");
            List<Dictionary<string, object?>> current = await Read(m, tx, ct);
            foreach (Dictionary<string, System.Text.Json.JsonElement> item in catalog[m.Kind])
            {
                Dictionary<string, object?> parsed = GeographyRules.Parse(m, new GeographyChange(0, item));
                // A catalog item matches an existing row by code text, and for countries also by
                // UcluKod; a match is updated by its id, otherwise the item is inserted with id 0.
                Dictionary<string, object?>? existing = current.FirstOrDefault(r =>
                    Convert.ToString(r[m.Code]) == Convert.ToString(parsed[m.Code])
                    && (m.Kind != "countries" || Convert.ToString(r["UcluKod"]) == Convert.ToString(parsed["UcluKod"])));
                int id = existing == null ? 0 : Convert.ToInt32(existing["id"]);
                await SaveRow(m, new(id, item), current, tx, user, name, true, ct);
                // Rereading after every item lets later catalog items match rows inserted earlier
                // in this same loop.
                current = await Read(m, tx, ct);
            }
        }
        await tx.CommitAsync(ct);
    }

    private Task Log(GeographyMode m, SqlTransaction tx, int id, int user, string name, bool add, bool delete,
        CancellationToken ct)
    {
        // The two numeric arguments are chosen from m.Company and, for non-company modes, whether
        // Kind is "districts"; the text is the mode title plus the operation word.
        return ErpBusinessLog.Write(c, tx, timeout, company, user, name, m.Company ? 9 : 99,
            m.Company ? 10 : m.Kind == "districts" ? 15 : 7, id, m.Title + " · "
            + (delete ? "Silme" : add ? "Ekleme" : "Düzeltme"), add, ct, delete);
    }
}
