/*
 * Saves a type 90 cash slip for one cash card inside a single serializable transaction and returns
 * the new row ID. Save checks the session scope, amounts and header fields first, then loads the
 * card within the transaction and checks access, version, active flag, lock date and rate. It then
 * locks the department row and any slip with the same number, checks text lengths against the
 * table's column metadata, inserts the row, writes a business log entry and commits.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Data.Common;
using System.Threading;

namespace BrivoVel.Server;

internal sealed class CashOpeningStore
{
    private readonly SqlConnection
        connection;

    private readonly string
        company;

    private readonly int
        userId;

    private readonly string
        userName;

    private readonly int
        timeout;

    /// <summary>
    /// Defaults to 0 and is part of the scope string Save compares, so callers that omit it must
    /// send a scope ending in ":0".
    /// </summary>
    private readonly int
        companyId;

    public CashOpeningStore(SqlConnection connection, string company, int userId, string userName, int timeout, int companyId = 0)
    {
        this.connection = connection;
        this.company = company;
        this.userId = userId;
        this.userName = userName;
        this.timeout = timeout;
        this.companyId = companyId;
    }

    /// <summary>
    /// canAccess receives the card row loaded by CashCardStore.Open, and a false result throws
    /// before the department and number checks. Any exception before CommitAsync leaves the
    /// transaction uncommitted, and disposing it rolls the work back.
    /// </summary>
    internal async Task<int> Save(CashOpeningSave input, Func<Dictionary<string, object>, bool> canAccess, CancellationToken ct)
    {
        // For user 7, company "A" and companyId 0 the scope must be exactly "7:A:0", so a slip
        // opened under a different session is rejected with code 409.
        if (input.Scope != $"{userId}:{company}:{companyId}")
            throw new
                CardRuleException("Kullanıcı/şirket oturumu değişti. Fişi yeniden açın.", 409);

        // The first item of the result is stored as DovizToplami and the second as Toplam.
        var amounts = CashRules.Opening(input.Debit, input.Credit, input.Rate);

        // The lower bound is the minimum of SQL Server's datetime type. Description and
        // DocumentNumber may be empty but not null, because both are trimmed later.
        if (input.Date < new DateTime(1753, 1, 1) || input.Date.Year >= 9999 || string.IsNullOrWhiteSpace(input.Number) || input.Description == null || input.DocumentNumber == null)
            throw new ArgumentException("Fiş numarası ve tarihi kontrol edin.");

        // Serializable isolation keeps the HOLDLOCK range locks below until commit, so two
        // concurrent saves cannot both pass the duplicate-number check.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        Task<List<Dictionary<string, object>>> rows(string sql, params (string, object)[] args) => SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);
        var cashStore = new CashCardStore(connection, company, userId, userName, timeout, companyId);
        var card = await cashStore.Open(input.CashId, transaction, ct);

        if (!canAccess(card))
            throw new ErpAccessDeniedException();

        if (CashCardStore.Version(card) != input.CashVersion)
            throw new CardRuleException("Kasa kartı değişti. Fişi yeniden açın.", 409);

        if (card["active"] is not true)
            throw new CardRuleException("Pasif kasaya fiş eklenemez.", 409);

        // Only the date parts are compared: a lock date of the 10th rejects slips dated the 10th
        // or earlier and accepts the 11th.
        if (card["lockDate"] is DateTime lockDate && input.Date.Date <= lockDate.Date)
            throw new CardRuleException("Kasa geçmişi bu tarih için kilitli.", 409);

        // A missing currency id counts as 1, and ids of 1 or below require a rate of exactly 1.
        int currency = Convert.ToInt32(card["currencyId"] ?? 1);

        if (currency <= 1 && input.Rate != 1)
            throw new ArgumentException("TL kasada kur 1 olmalıdır.");

        var department = await rows(
            "SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@dept AND SirketKodu=@company",
            ("@dept", input.Department),
            ("@company", company)
        );

        if (department.Count != 1)
            throw new ArgumentException("Geçerli şirket bölümü seçin.");

        // The number is trimmed both here and in the insert, so " 12" and "12" count as the same
        // slip. UPDLOCK with HOLDLOCK holds the key range even when no row matches.
        var duplicate = await rows(
            "SELECT TOP(1) ID FROM dbo.KasaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE No=@number AND Turu=90 AND SirketKodu=@company",
            ("@number", input.Number.Trim()),
            ("@company", company)
        );

        if (duplicate.Count > 0)
            throw new CardRuleException("Bu numaralı devir fişi zaten var. Tekrar kayıt oluşturulmadı.", 409);

        var values = new Dictionary<string, object?>
        {
            ["KasaId"] =
                input.CashId,

            ["Turu"] =
                (short)90,

            ["Tarih"] =
                input.Date,

            ["No"] =
                input.Number.Trim(),

            ["BolumKodu"] =
                input.Department,

            ["Borc"] =
                input.Debit,

            ["Alacak"] =
                input.Credit,

            ["Toplam"] =
                amounts.Item2,

            ["DovizToplami"] =
                amounts.Item1,

            ["DovizKuru"] =
                input.Rate,

            ["DovizTuru"] =
                currency,

            ["Aciklama"] =
                input.Description.Trim(),

            ["BelgeNo"] =
                input.DocumentNumber.Trim(),

            ["Durumu"] =
                (short)0,

            ["GizliBelge"] =
                false,

            ["VadeTarihi"] =
                input.Date,

            ["SirketKodu"] =
                company,

            ["EklemeZamani"] =
                DateTime.Now,

            ["EkleyenKullaniciId"] =
                userId,

            ["EkleyenKullaniciAdiSoyadi"] =
                $"{userName} · Web App"
        };

        // Column types and byte lengths let string values be rejected with a field-named message
        // instead of failing at the insert.
        var columns = await rows(
            "SELECT name,max_length,TYPE_NAME(system_type_id) type,scale FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.KasaFisleri')"
        );

        foreach (var column in columns)
        {
            string name = Convert.ToString(column["name"])!;

            if (values.TryGetValue(name, out object? value) &&
                value is string text)
            {
                int limit = SqlTextStorage.CharacterLimit(
                    Convert.ToString(column["type"])!,
                    Convert.ToInt32(column["max_length"])
                );

                // A negative limit means no check. Only values that are strings and match a column
                // name are measured.
                if (limit >= 0 && text.Length > limit)
                    throw new ArgumentException($"{name} alanı çok uzun.");
            }
        }

        // Column names come only from the fixed keys of values, and every value goes through a
        // parameter. OUTPUT INSERTED.ID returns the new ID as the scalar.
        string sql = $"INSERT dbo.KasaFisleri({string.Join(',', values.Keys)}) OUTPUT INSERTED.ID VALUES({string.Join(',', values.Keys.Select(k => '@' + k))})";

        using var command = new SqlCommand(sql, connection, transaction)
        {
            CommandTimeout = timeout
        };

        foreach (var pair in values)
            command.Parameters.AddWithValue("@" + pair.Key, pair.Value);

        int id = Convert.ToInt32(await command.ExecuteScalarAsync(ct));

        // Runs in the same transaction, so the log entry and the slip are committed or rolled back
        // together.
        await ErpBusinessLog.Write(
            connection,
            transaction,
            timeout,
            company,
            userId,
            userName,
            4,
            90,
            id,
            "Kasa devir fişi",
            true,
            ct
        );

        await transaction.CommitAsync(ct);

        return id;
    }
}
