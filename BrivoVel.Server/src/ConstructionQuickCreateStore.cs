/*
 * Creates apartment stock records in two steps, guarded by a version token. Prepare reads
 * everything a save depends on inside a serializable transaction: existing materials, property
 * types, project codes and the user's department access. It hashes that snapshot into a version
 * with CompanyCreditCardStore.Version. Save must receive the same scope, rows and VAT flag. It
 * rebuilds the snapshot, rejects the request if the version differs, and then writes a material, a
 * price, a number and a business log entry for each new row before reauthorizing and committing.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record ConstructionQuickCreateContext(
    string Company,
    int CompanyId,
    int User,
    string Name,
    string Department,
    CustomerAccess Access);

internal sealed record ConstructionQuickCreateInput(
    string Scope,
    string Version,
    BrivoVel.Application.ConstructionQuickRow[] Rows,
    bool VatIncluded = false);

internal sealed class ConstructionQuickCreateStore(
    SqlConnection connection,
    ConstructionQuickCreateContext context,
    int timeout)
{
    /// <summary>
    /// Combines user, company name and company id, for example user 7, company "A", id 3 gives
    /// "7:A:3". A Scope prepared under one user or company therefore fails the equality check in
    /// Save.
    /// </summary>
    private string Scope => $"{context.User}:{context.Company}:{context.CompanyId}";
    private Task<List<Dictionary<string, object?>>> Read(SqlTransaction transaction, string sql, CancellationToken ct,
        params (string Name, object? Value)[] values) => SqlRowReader.Read(connection, transaction, sql, timeout, ct,
        values.Prepend(("@company", context.Company)).ToArray());
    /// <summary>
    /// Throws on a null array or on any row with one of the eight fields null. An empty array and
    /// empty strings pass.
    /// </summary>
    private static void ValidateRows(BrivoVel.Application.ConstructionQuickRow[] rows)
    {
        if (rows is null || rows.Any(static row => row is null || row.Code is null || row.Block is null ||
            row.Floor is null || row.Number is null || row.ExtraName is null || row.ProjectCode is null ||
            row.PropertyTypeCode is null))
        {
            throw new ArgumentException("Daire tablosunun sekiz sütununu kontrol edin.");
        }
    }

    /// <summary>
    /// Snapshot of the data the save depends on. Codes are made distinct with ordinal comparison,
    /// so "A1" and "a1" are read separately. Inside Save, the UPDLOCK and HOLDLOCK hints keep the
    /// read ranges locked until commit.
    /// </summary>
    private async Task<object> Graph(BrivoVel.Application.ConstructionQuickRow[] rows, bool vatIncluded,
        SqlTransaction transaction, CancellationToken ct)
    {
        var existing = new List<object>(); var properties = new List<object>(); var projects = new List<object>();
        foreach (var code in rows.Select(static row => row.Code).Distinct(StringComparer.Ordinal))
        {
            var data = await Read(transaction, "SELECT MalzemeId,Kodu FROM dbo.Malzemeler " +
                "WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY MalzemeId", ct,
                ("@code", code));
            existing.Add(new { Code = code, Recordset = data });
        }
        foreach (var code in rows.Select(static row => row.PropertyTypeCode).Distinct(StringComparer.Ordinal))
        {
            // This query has no company filter, so property types are matched by code alone.
            var data = await Read(transaction, "SELECT Id,Kodu,KdvOrani FROM dbo.TasinmazTipi " +
                "WITH(HOLDLOCK) WHERE Kodu=@code ORDER BY Id", ct, ("@code", code));
            properties.Add(new { PropertyTypeCode = code, Recordset = data });
        }
        foreach (var code in rows.Select(static row => row.ProjectCode).Distinct(StringComparer.Ordinal))
        {
            var data = await Read(transaction, "SELECT Id,Kodu,BolumKodu FROM dbo.ProjeKodlari " +
                "WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY Id", ct, ("@code", code));
            projects.Add(new { ProjectCode = code, Recordset = data });
        }

        // The deduplicated, ordinally sorted department list makes the version depend on the
        // user's access but not on the order of the list.
        return new
        {
            Scope, Rows = rows, VatIncluded = vatIncluded, Existing = existing, Properties = properties,
            Projects = projects, context.Department, context.Access.Unrestricted,
            Departments = context.Access.Departments.Distinct(StringComparer.Ordinal)
                .OrderBy(static value => value, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// The transaction only gives a consistent read and is committed at once. The returned Version
    /// must come back to Save together with the same rows and VAT flag.
    /// </summary>
    internal async Task<object> Prepare(BrivoVel.Application.ConstructionQuickRow[] rows, bool vatIncluded,
        CancellationToken ct)
    {
        ValidateRows(rows);
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        var graph = await Graph(rows, vatIncluded, transaction, ct);
        string version = CompanyCreditCardStore.Version(graph);
        await transaction.CommitAsync(ct);
        return new { Scope, Version = version, RowCount = rows.Length };
    }

    internal async Task<object> Save(ConstructionQuickCreateInput input,
        Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        ValidateRows(input.Rows);
        // Checked before any transaction is opened.
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        var graph = await Graph(input.Rows, input.VatIncluded, transaction, ct);
        // Any change in codes, definitions, rows or access since Prepare yields a 409 error, and
        // nothing is written.
        if (input.Version != CompanyCreditCardStore.Version(graph))
        {
            throw new BrivoVel.Application.CardRuleException(
                "Malzeme kodları, proje/taşınmaz tanımları veya kullanıcı kapsamı değişti. Tabloyu yeniden denetleyin.",
                409, null);
        }

        // Schemas are read once and reused for every row.
        var materialSchema = await SqlRecordSchema.Read(connection, transaction, "Malzemeler", timeout, ct);
        var priceSchema = await SqlRecordSchema.Read(connection, transaction, "Fiyatlar", timeout, ct);
        int created = 0, skipped = 0;
        foreach (var row in input.Rows)
        {
            var currentMaterials = await Read(transaction,
                "SELECT TOP(1) MalzemeId FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) " +
                "WHERE SirketKodu=@company AND Kodu=@code", ct, ("@code", row.Code));
            // Existing codes are counted as skipped, not updated. If the input contains code "X"
            // twice, the first occurrence inserts it, and the second finds that insert in the same
            // transaction and is skipped.
            if (currentMaterials.Count > 0) { skipped++; continue; }

            var currentProperty = await Read(transaction,
                "SELECT TOP(1) Id,KdvOrani FROM dbo.TasinmazTipi WITH(HOLDLOCK) WHERE Kodu=@code ORDER BY Id",
                ct, ("@code", row.PropertyTypeCode));
            // Null when the code is not found, which is then passed on as a null id.
            var property = currentProperty.SingleOrDefault();
            var currentProject = await Read(transaction,
                "SELECT TOP(1) Id,BolumKodu FROM dbo.ProjeKodlari WITH(HOLDLOCK) " +
                "WHERE SirketKodu=@company AND Kodu=@code ORDER BY Id", ct, ("@code", row.ProjectCode));
            var project = currentProject.SingleOrDefault();
            // Checked only for a found project and a restricted user; a null BolumKodu becomes the
            // empty string. Throwing leaves the transaction uncommitted, so its disposal rolls
            // back the rows already written.
            if (project is not null && !context.Access.Unrestricted &&
                !context.Access.Departments.Contains(Convert.ToString(project.GetValueOrDefault("BolumKodu")) ?? string.Empty))
            {
                throw new ErpAccessDeniedException();
            }

            // A value that is not a decimal, such as DBNull, gives null.
            decimal? vat = property?.GetValueOrDefault("KdvOrani") as decimal?;
            var values = BrivoVel.Application.ConstructionQuickCreateRules.Material(
                row, property is null ? null : Convert.ToInt32(property["Id"]), vat,
                project is null ? null : Convert.ToInt32(project["Id"]));
            // One timestamp is used for both the material insert time and the price.
            DateTime now = DateTime.Now;
            values["SirketKodu"] = context.Company;
            values["EklemeZamani"] = now;
            values["EkleyenKullaniciId"] = context.User;
            values["EkleyenKullaniciAdiSoyadi"] = context.Name + " · Web App";
            var material = SqlErpDecimalConversion.Generated(materialSchema, values);
            SqlRecordSchema.Validate(materialSchema, material, true);
            // The returned MalzemeId links the price record to this material.
            int materialId = await SqlRecordWriter.Write(connection, transaction, "Malzemeler",
                "MalzemeId", 0, material, timeout, ct);

            var price = BrivoVel.Application.ConstructionQuickCreateRules.Price(
                row, vat, input.VatIncluded, now);
            price["MalzemeId"] = materialId;
            price["SirketKodu"] = context.Company;
            price["BolumKodu"] = context.Department;
            // Numbering runs inside the same transaction, so a rollback leaves no price behind.
            price["No"] = await ErpAutomaticNumbering.Next(connection, transaction,
                new ErpNumberScope(context.Company, context.User, context.Department, 1, 100), timeout, ct);
            var priceRecord = SqlErpDecimalConversion.Generated(priceSchema, price);
            SqlRecordSchema.Validate(priceSchema, priceRecord, true);
            await SqlRecordWriter.Write(connection, transaction, "Fiyatlar", "ID", 0, priceRecord, timeout, ct);
            await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.User,
                context.Name, 1, 1, materialId, "Hızlı Daire Stok Oluşturma", true, ct, false, null,
                ErpBusinessLog.Fields(("Kod", row.Code), ("Ad", values["Adi"]), ("Satış Fiyat No", price["No"])));
            created++;
        }

        // Runs after all writes but before commit; if it throws, nothing is saved.
        await reauthorize(ct);
        await transaction.CommitAsync(ct);
        // Created plus Skipped equals the row count, since every row either throws, skips or
        // creates.
        return new { Created = created, Skipped = skipped };
    }
}
