/*
 * Imports spreadsheet rows into one company's table through a single code path used twice. The
 * preview pass builds and validates an insert plan, then returns a protected fingerprint of it.
 * The execute pass rebuilds the same plan, compares its fingerprint with the signed one and
 * inserts the rows. Both passes run in a serializable transaction and lock the rows they compare
 * against, so the fingerprint matches at execute only if the input, the plan and those existing
 * rows are unchanged. Mode selects the target table, the expected column count and how duplicates
 * are handled.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Built per request by DataTransferService around an already opened company connection; the
/// constructor arguments are its whole state.
/// </summary>
internal sealed class DataTransferExcelStore
{
    private SqlConnection connection;

    private int timeout;

    private string company;

    private int companyId;

    private int userId;

    private string userName;

    /// <summary>
    /// Customer visibility for the user; in mode 0 a row whose Turu is in HiddenTypes is refused
    /// unless Unrestricted is set.
    /// </summary>
    private CustomerAccess access;

    /// <summary>
    /// Signs the preview fingerprint into the version token and opens it again on execute; a token
    /// only opens under the protector purpose that issued it.
    /// </summary>
    private IDataProtector protector;

    public DataTransferExcelStore(SqlConnection connection, int timeout, string company, int companyId, int userId, string userName, CustomerAccess access, IDataProtector protector)
    {
        this.connection = connection;
        this.timeout = timeout;
        this.company = company;
        this.companyId = companyId;
        this.userId = userId;
        this.userName = userName;
        this.access = access;
        this.protector = protector;
    }

    /// <summary>
    /// User id, company id and company code joined by colons, e.g. user 7, id 3, code 01 gives
    /// "7:3:01"; it goes into the fingerprint and must equal input.Scope on execute, so a preview
    /// made for another user or company is refused.
    /// </summary>
    private string Scope => $"{userId}:{companyId}:{company}";

    internal async Task<object> Run(DataTransferExcelCommand input, bool execute, CancellationToken ct)
    {
        (string, int) mode = DataTransferExcelRules.Mode(input.Mode);
        int columnCount = mode.Item2;
        ArgumentNullException.ThrowIfNull(input.Mapping, "input.Mapping");
        // Mapping must name exactly as many columns as the mode expects; MapColumns then puts each
        // input row into that column order.
        if (input.Mapping.Count != columnCount)
        {
            throw new ArgumentException("Excel sütun eşlemesi eksik.");
        }

        string[][] rows = DataTransferRules.MapColumns(input.Rows, input.Mapping);
        string table = mode.Item1;
        int skip = 0;
        // Serializable isolation with UPDLOCK,HOLDLOCK keeps the looked-up rows and key ranges
        // from changing until commit, so checks made here still hold when the inserts run.
        DbTransaction tx = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            SqlTransaction transaction = (SqlTransaction)tx;
            List<Dictionary<string, object?>> schema = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
            List<Dictionary<string, object?>> plan = new List<Dictionary<string, object?>>();
            List<Dictionary<string, object?>> existing = new List<Dictionary<string, object?>>();
            SqlCommand stage;
            Dictionary<string, object?> values;
            // Mode 9 records the codes already seen in this upload in a session temp table, so a
            // code that repeats later in the same file can be skipped.
            if (input.Mode == 9)
            {
                stage = new SqlCommand("CREATE TABLE #QuantumTransferCodes(Code nvarchar(4000) COLLATE DATABASE_DEFAULT)", connection, transaction)
                {
                    CommandTimeout = timeout
                };
                try
                {
                    await stage.ExecuteNonQueryAsync(ct);
                }
                finally
                {
                    stage.Dispose();
                }
            }
            if (input.Mode == 0 || input.Mode == 2)
            {
                string orderColumn = (input.Mode == 0) ? "CariId" : "PersonelId";
                // Locks existing rows whose Kodu matches any first-column value, passing all keys
                // as one XML parameter; these rows feed the fingerprint, so a change to one of
                // them between preview and execute makes the token stale.
                existing.AddRange(await SqlRowReader.Read(connection, transaction, $"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu IN(SELECT value FROM {SqlXmlList.Rows("@keys")}) ORDER BY [{orderColumn}]", timeout, ct, ("@company", (object)company), ("@keys", (object?)SqlXmlList.Serialize(rows.Select((string[] r) => r[0])))));
            }
            foreach (string[] r in rows)
            {
                values = DataTransferExcelRules.Row(input.Mode, r, company);
                // Throws before any insert, so a single hidden customer type rejects the whole
                // upload.
                if (input.Mode == 0 && !access.Unrestricted && access.HiddenTypes.Contains(Convert.ToInt16(values["Turu"])))
                {
                    throw new ErpAccessDeniedException();
                }
                if (input.Mode == 9)
                {
                    List<Dictionary<string, object?>> found = await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code", timeout, ct, ("@company", (object)company), ("@code", (object)r[0]));
                    existing.AddRange(found);
                    // A code already in MuhasebeHesapPlani is counted as skipped and gets no plan
                    // entry, but the found row still enters the fingerprint through existing.
                    if (found.Count > 0)
                    {
                        skip++;
                        continue;
                    }
                    // Returns 1 when an earlier row staged the code and 0 after staging it, so
                    // only the first row with a code is planned; e.g. codes A, B, A plan A and B
                    // and skip one.
                    stage = new SqlCommand("IF EXISTS(SELECT 1 FROM #QuantumTransferCodes WHERE Code=@code) SELECT 1 ELSE BEGIN INSERT #QuantumTransferCodes VALUES(@code);SELECT 0 END", connection, transaction)
                    {
                        CommandTimeout = timeout
                    };
                    try
                    {
                        stage.Parameters.AddWithValue("@code", r[0]);
                        object? v = await stage.ExecuteScalarAsync(ct);
                        if (v is not null && Convert.ToInt32(v) == 1)
                        {
                            skip++;
                            continue;
                        }
                    }
                    finally
                    {
                        stage.Dispose();
                    }
                }
                (string, object?)[] creators = new (string, object?)[4]
                {
                    ("EkleyenKullaniciId", userId),
                    ("EkleyenKullanici", userName + " · Web App"),
                    ("Ekleyen", userName + " · Web App"),
                    ("EkleyenKullaniciAdiSoyadi", userName + " · Web App")
                };
                for (int x = 0; x < creators.Length; x++)
                {
                    var pair = creators[x];
                    // Creator columns are filled only when the table schema has them, so tables
                    // without them still validate.
                    if (schema.Any((Dictionary<string, object?> c) => Convert.ToString(c["name"]) == pair.Item1))
                    {
                        values[pair.Item1] = pair.Item2;
                    }
                }
                string[] dateFields = new string[2] { "EklemeZamani", "EklemeTarihi" };
                for (int k = 0; k < dateFields.Length; k++)
                {
                    string field = dateFields[k];
                    if (schema.Any((Dictionary<string, object?> c) => Convert.ToString(c["name"]) == field))
                    {
                        // A fixed date rather than the clock keeps the plan, and so the
                        // fingerprint, identical between preview and execute; the real time is
                        // written just before insert.
                        values[field] = new DateTime(2000, 1, 1);
                    }
                }
                // Each finished row is checked against the table schema before it joins the plan.
                SqlRecordSchema.Validate(schema, values, true);
                plan.Add(values);
            }
            if (input.Mode == 9)
            {
                // The temp table is dropped before either pass commits or inserts.
                stage = new SqlCommand("DROP TABLE #QuantumTransferCodes", connection, transaction)
                {
                    CommandTimeout = timeout
                };
                try
                {
                    await stage.ExecuteNonQueryAsync(ct);
                }
                finally
                {
                    stage.Dispose();
                }
            }
            // SHA-256 of the JSON of scope, mode, raw rows, mapping, planned rows and locked
            // existing rows; any difference in these between the two passes gives a different hex
            // string.
            string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { scope = Scope, mode = input.Mode, rows, mapping = input.Mapping, plan, existing }))));
            if (!execute)
            {
                // Preview writes nothing; committing releases the locks.
                await transaction.CommitAsync(ct);
                return new
                {
                    scope = Scope,
                    version = protector.Protect(fingerprint),
                    rows = rows.Select((string[] r, int i) => new
                    {
                        line = i + 1,
                        values = r
                    }),
                    canCreate = plan.Count,
                    skipped = skip
                };
            }
            string? value = null;
            try
            {
                // A token that fails to open leaves value null, which fails the comparison below
                // instead of throwing.
                value = protector.Unprotect(input.Version ?? "");
            }
            catch (CryptographicException)
            {
            }
            // Execute needs explicit confirmation, the same scope and a matching fingerprint;
            // otherwise it returns 409, and disposal rolls back the uncommitted transaction.
            if (!input.Confirmed || input.Scope != Scope || value != fingerprint)
            {
                throw new CardRuleException("Önizleme, kayıtlar veya işlem kapsamı değişti. Yeniden listeleyin.", 409);
            }
            foreach (Dictionary<string, object?> record in plan)
            {
                string[] columns;
                string[] insertDateFields = new string[2] { "EklemeZamani", "EklemeTarihi" };
                for (int k = 0; k < insertDateFields.Length; k++)
                {
                    string field = insertDateFields[k];
                    if (schema.Any((Dictionary<string, object?> c) => Convert.ToString(c["name"]) == field))
                    {
                        // The fixed date is replaced with the current time only after the
                        // fingerprint check has passed.
                        record[field] = DateTime.Now;
                    }
                }
                columns = record.Keys.ToArray();
                // Column names come from the plan's keys in brackets; values go through parameters
                // @p0, @p1 and so on, in key order.
                string p = string.Join(',', columns.Select((string f) => "[" + f + "]"));
                string p2 = string.Join(',', columns.Select((string _, int i) => "@p" + i));
                stage = new SqlCommand($"INSERT dbo.[{table}]({p}) VALUES({p2})", connection, transaction)
                {
                    CommandTimeout = timeout
                };
                try
                {
                    for (int index = 0; index < columns.Length; index++)
                    {
                        // Null values are sent as DBNull so the column receives SQL NULL.
                        stage.Parameters.AddWithValue("@p" + index, record[columns[index]] ?? DBNull.Value);
                    }
                    await stage.ExecuteNonQueryAsync(ct);
                }
                finally
                {
                    stage.Dispose();
                }
            }
            // The log entry is written in the same transaction, so it commits only together with
            // the inserts.
            await ErpBusinessLog.Write(connection, transaction, timeout, company, userId, userName, 98, 1, 0, $"Excel aktarımı: {plan.Count} kayıt eklendi, {skip} mevcut hesap atlandı.", added: true, ct);
            await transaction.CommitAsync(ct);
            return new
            {
                message = $"{plan.Count} kayıt aktarıldı. {skip} mevcut hesap atlandı.",
                created = plan.Count,
                skipped = skip
            };
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back, which undoes everything on any
            // exception or 409.
            tx.Dispose();
        }
    }
}
