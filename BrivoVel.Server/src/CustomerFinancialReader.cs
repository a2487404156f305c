/*
 * Reads a customer's financial figures from SQL Server for the card and document screens. Exposure
 * builds one query whose subqueries sum the open account balance, checks, notes and unbilled
 * dispatches, plus open orders for the card. DocumentHeader and CardRisk both pass those sums to
 * CustomerRiskRules.Total. Movements loads the movement rows that the aging and average-due rules
 * need. The year and bucket queries call DepartmentScope on their command before setting its text,
 * because it adds the department parameters and returns the WHERE fragment that uses them.
 */
using System.Globalization;
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class CustomerFinancialReader
{
    /// <summary>
    /// Builds the anonymous header object. A currency id of 1 or less is taken as TRY without a
    /// lookup; any other id must resolve to a central bank code. For a foreign-currency customer,
    /// openAccount comes from the foreign-amount exposure. Risk uses a second, TRY exposure unless
    /// riskInCustomerCurrency is set. For example, currency id 3 with the flag false runs two
    /// exposure queries, and limit and remaining are then compared in TRY.
    /// </summary>
    internal static async Task<object> DocumentHeader(
        SqlConnection c, string company,
        Dictionary<string, object> card,
        bool averageEnabled, bool automatic,
        int timeout, CancellationToken ct,
        bool riskInCustomerCurrency = false)
    {
        var customerId = (int)Num(card, "CariId");
        var currencyId = (int)Num(card, "DovizTuru");
        // SingleOrDefault throws if the id matches several rows. No row gives an empty dictionary,
        // so Str returns an empty code and the check below raises 409.
        var currency = currencyId <= 1 ? "TRY" : Str((await SqlRowReader.Read(c, null,
            "SELECT MerkezBankasıKodu FROM dbo.Dovizturleri WHERE DovizTuru=@id",
            timeout, ct, ("@id", currencyId))).SingleOrDefault() ?? [], "MerkezBankasıKodu");
        if (string.IsNullOrWhiteSpace(currency))
            throw new CardRuleException("Carinin döviz türü tanımı bulunamadı.", 409);
        // Single is safe to rely on because Exposure selects only scalar subqueries with no outer
        // FROM, so it always returns exactly one row.
        var exposure = (await Exposure(c, null, company, customerId, currencyId > 1, timeout, ct)).Single();
        var riskExposure = currencyId > 1 && !riskInCustomerCurrency
            ? (await Exposure(c, null, company, customerId, false, timeout, ct)).Single() : exposure;
        // remaining is the card limit minus this total. A limit of 10000 and a total of 12500 give
        // -2500.
        var total = CustomerRiskRules.Total(Num(riskExposure, "OpenAccount"), Num(riskExposure, "Checks"),
            Num(riskExposure, "Notes"), Num(riskExposure, "Dispatches"));
        var movements = await Movements(c, company, customerId, timeout, ct);
        var branches = await SqlRowReader.Read(c, null,
            "SELECT CariSubeId id,Kodu code,Adi name,Adres address,Aktif active FROM dbo.CariSube WHERE SirketKodu=@company AND CariId=@id ORDER BY Adi,CariSubeId",
            timeout, ct, ("@company", company), ("@id", customerId));
        var today = DateTime.Today;
        return new
        {
            id = customerId,
            code = Str(card, "Kodu"),
            name = Str(card, "Adi"),
            currency = currencyId,
            currencyLocked = card.GetValueOrDefault("DovizTuruKilitli") is bool l && l,
            currencyCode = currency,
            riskCurrency = riskInCustomerCurrency ? currency : "TRY",
            openAccount = Num(exposure, "OpenAccount"), limit = Num(card, "Risklimit"), risk = total,
            remaining = Num(card, "Risklimit") - total, averageEnabled,
            averageDue = CustomerFinancialRules.AverageDue(movements, today), today,
            branches,
            buckets = CustomerFinancialRules.Aging(movements, today, automatic)
        };
    }

    /// <summary>
    /// Returns a SQL fragment that assumes the movement table is aliased h. A null list means no
    /// department filter. An empty list yields " AND 1=0", so no rows match. More than 500
    /// departments is rejected with 403.
    /// </summary>
    internal static string DepartmentScope(SqlCommand command, IReadOnlyList<string>? departments)
    {
        if (departments is null) return "";
        if (departments.Count > 500) throw new CardRuleException("Yetkili bölüm kapsamı sınırı aşıldı.", 403);
        // Each department becomes a numbered parameter on the same command, so ["A","B"] yields "
        // AND h.BolumKodu IN (@dept0,@dept1)". The Select is lazy; ToArray forces the parameters
        // to be added before the fragment returns.
        var names = departments.Select((department, i) =>
        {
            var name = "@dept" + i;
            command.Parameters.AddWithValue(name, department);
            return name;
        }).ToArray();
        return names.Length == 0 ? " AND 1=0" : " AND h.BolumKodu IN (" + string.Join(',', names) + ")";
    }

    /// <summary>
    /// Lists the distinct movement years, newest first, within the department scope. The date
    /// bounds keep every returned year inside the 1753–9998 range that AccountBuckets accepts.
    /// </summary>
    internal static async Task<int[]> AccountYears(
        SqlConnection connection, string company, int customer,
        IReadOnlyList<string>? departments, int timeout, CancellationToken ct)
    {
        using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        var scope = DepartmentScope(command, departments);
        command.CommandText = "SELECT DISTINCT YEAR(h.Tarih) FROM dbo.CariHareketleri h " +
            "WHERE h.SirketKodu=@company AND h.CariId=@customer " +
            "AND h.Tarih>=@from AND h.Tarih<@to " + scope + " ORDER BY 1 DESC";
        command.Parameters.AddWithValue("@company", company);
        command.Parameters.AddWithValue("@customer", customer);
        command.Parameters.AddWithValue("@from", new DateTime(1753, 1, 1));
        command.Parameters.AddWithValue("@to", new DateTime(9999, 1, 1));
        var years = new List<int>();
        using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) years.Add(reader.GetInt32(0));
        return years.ToArray();
    }

    internal static async Task<CustomerAccountBucket[]> AccountBuckets(
        SqlConnection connection, string company, int customer, int year,
        IReadOnlyList<string>? departments, int timeout, CancellationToken ct)
    {
        // The upper bound is 9998 because @to is January 1 of the next year, which must still be a
        // representable date.
        if (year is < 1753 or > 9998)
            throw new CardRuleException("Geçerli yıl seçin.", 400);
        // The grouping query runs under a serializable transaction on this connection, so the
        // command must be enlisted in it.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        using var command = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = timeout };
        var scope = DepartmentScope(command, departments);
        // Rows are grouped by month and raw type; a NULL type group is reported as 0. COUNT_BIG is
        // read back as Int64, and null debit and credit values count as zero.
        command.CommandText =
            "SELECT MONTH(h.Tarih) Month,CAST(ISNULL(h.Turu,0) AS int) Type," +
            $"{CustomerMovementTypes.Sql} TypeName,COUNT_BIG(*) Count,SUM(ISNULL(h.Borc,0)) Debit,SUM(ISNULL(h.Alacak,0)) Credit " +
            "FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@customer " +
            "AND h.Tarih>=@from AND h.Tarih<@to " + scope +
            " GROUP BY MONTH(h.Tarih),h.Turu ORDER BY Month,Type";
        command.Parameters.AddWithValue("@company", company);
        command.Parameters.AddWithValue("@customer", customer);
        command.Parameters.Add("@from", System.Data.SqlDbType.DateTime2).Value = new DateTime(year, 1, 1);
        command.Parameters.Add("@to", System.Data.SqlDbType.DateTime2).Value = new DateTime(year + 1, 1, 1);
        var buckets = new List<CustomerAccountBucket>();
        // The reader is disposed at the end of this using block, before the commit, because a
        // transaction cannot be committed while a reader on the connection is still open.
        using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                buckets.Add(new(reader.GetInt32(0), reader.GetInt32(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2), reader.GetInt64(3),
                    reader.GetDecimal(4), reader.GetDecimal(5)));
        await transaction.CommitAsync(ct);
        return buckets.ToArray();
    }

    /// <summary>
    /// An id of 0 returns an empty dictionary without touching the database. The dictionary keys
    /// are the column aliases from Exposure, including Orders, and null sums become 0. Total is
    /// added afterwards and excludes Orders.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, decimal>> CardRisk(
        SqlConnection connection, string company, int id, string? currency, int timeout, CancellationToken ct)
    {
        if (id == 0) return new Dictionary<string, decimal>();
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        // The currency id arrives as a string; null falls back to "1".
        var currencyRow = await SqlRowReader.Read(connection, transaction,
            "SELECT MerkezBankasıKodu FROM dbo.Dovizturleri WHERE DovizTuru=@currency", timeout, ct, ("@currency", currency ?? "1"));
        var currencyCode = currencyRow.Count == 0 ? "" : Convert.ToString(currencyRow[0]["MerkezBankasıKodu"]);
        // Foreign amounts are used only when the lookup returns a non-empty code other than TRY. A
        // missing row or TRY uses local amounts.
        var rows = await Exposure(connection, transaction, company, id, !string.IsNullOrEmpty(currencyCode) && currencyCode != "TRY", timeout, ct, true);
        var result = rows[0].ToDictionary(p => p.Key, p => p.Value == null ? 0m : Convert.ToDecimal(p.Value, CultureInfo.InvariantCulture));
        result["Total"] = CustomerRiskRules.Total(result["OpenAccount"], result["Checks"], result["Notes"], result["Dispatches"]);
        await transaction.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// foreign switches every sum to the currency-amount columns. customerCard changes the dispatch
    /// types and adds the Orders column. HOLDLOCK keeps the read ranges locked until the caller's
    /// transaction ends.
    /// </summary>
    internal static async Task<List<Dictionary<string, object>>> Exposure(
        SqlConnection c, SqlTransaction? t, string company, int customer, bool foreign,
        int timeout, CancellationToken ct, bool customerCard = false)
    {
        // In foreign mode, DovizTutar is added when the row has a debit and subtracted when it has
        // a credit, because the currency amount column carries no sign of its own.
        var account = foreign ? "(CASE WHEN Borc>0 THEN ISNULL(DovizTutar,0) ELSE 0 END)-(CASE WHEN Alacak>0 THEN ISNULL(DovizTutar,0) ELSE 0 END)" : "ISNULL(Borc,0)-ISNULL(Alacak,0)";
        // Dispatches counts open slips without a FaturaId. If a matching invoice detail exists,
        // only the remaining detail amount is summed; otherwise the slip's grand total is used.
        return await SqlRowReader.Read(c, t, $"""
        SELECT
        (SELECT ISNULL(SUM({account}),0) FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer) OpenAccount,
        (SELECT ISNULL(SUM({(foreign ? "DovizTutari" : "Tutar")}),0) FROM dbo.Cekler WITH(HOLDLOCK) WHERE SirketKodu=@company AND VerenCariId=@customer AND Tur=1 AND Durumu IN(0,1,2,3,4,5)) Checks,
        (SELECT ISNULL(SUM({(foreign ? "DovizTutari" : "Tutar")}),0) FROM dbo.Senetler WITH(HOLDLOCK) WHERE SirketKodu=@company AND VerenCariId=@customer AND Tur=1 AND Durumu IN(0,1,2,3,4,5,6,7)) Notes,
        (SELECT ISNULL(SUM(CASE WHEN bill.HasInvoice=1 THEN ISNULL(rem.Amount,0) ELSE h.{(foreign ? "DovizGenelToplam" : "GenelToplam")} END),0) FROM dbo.MalzemeFisleri h WITH(HOLDLOCK) OUTER APPLY(SELECT TOP(1) 1 HasInvoice FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) JOIN dbo.Belgeler bi WITH(HOLDLOCK) ON bi.BelgeId=d.BelgeId AND bi.Turu=d.Turu AND bi.SirketKodu=d.SirketKodu AND bi.CariId=h.CariId WHERE d.IrsaliyeId=h.Id AND d.SirketKodu=h.SirketKodu AND d.Turu<10) bill OUTER APPLY(SELECT SUM(d.{(foreign ? "DovizGenelTutar" : "GenelTutar")}) Amount FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) WHERE d.IrsaliyeId=h.Id AND d.BelgeId=h.Id AND d.Turu=h.Turu AND d.SirketKodu=h.SirketKodu) rem WHERE h.SirketKodu=@company AND h.CariId=@customer AND h.Durumu=0 AND ISNULL(h.FaturaId,0)=0 AND h.Turu IN({(customerCard ? "13,17,18" : "16,17,18")})) Dispatches
        {(customerCard ? ", (SELECT ISNULL(SUM(" + (foreign ? "DovizGenelToplam" : "GenelToplam") + "),0) FROM dbo.Siparisler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND GerceklesmeDurumu=0 AND Turu=2) Orders" : "")}
        """, timeout, ct, ("@company", company), ("@customer", customer));
    }

    /// <summary>
    /// Fetches 50,001 rows so that more than 50,000 can be detected without reading them all; that
    /// case raises 409 rather than returning partial figures. Rows come back ordered by ID.
    /// Currency falls back to TRY for type 1 or less, or to a numbered label when the currency has
    /// no row.
    /// </summary>
    internal static async Task<CustomerFinancialMovement[]> Movements(
        SqlConnection c, string company, int customer, int timeout, CancellationToken ct) =>
        (await SqlRowReader.Read(c, null, $"""
        SELECT TOP(50001) h.ID,h.Tarih,h.Vade,h.Borc,h.Alacak,h.Tutar,h.AcikTutar,h.DovizTutar,h.DovizKuru,h.GirisCikisKodu,h.No,h.Aciklama,h.Turu,{CustomerMovementTypes.Sql} TypeName,COALESCE(d.MerkezBankasıKodu,CASE WHEN ISNULL(h.DovizTuru,0)<=1 THEN 'TRY' ELSE CONCAT('Döviz #',h.DovizTuru) END) Currency
        FROM dbo.CariHareketleri h LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.SirketKodu=@company AND h.CariId=@customer ORDER BY h.ID
        """, timeout, ct, ("@company", company), ("@customer", customer))) is var rows
        && rows.Count > 50_000 ? throw new CardRuleException("50.000 hareket üzerindeki cari için bu özet yerine ERP raporunu kullanın; kısmi hesap gösterilmedi.", 409) : rows.Select(r => new CustomerFinancialMovement((int)D(r, "ID"), r.GetValueOrDefault("Tarih") as DateTime?, r.GetValueOrDefault("Vade") as DateTime?, D(r, "Borc"), D(r, "Alacak"), D(r, "Tutar"), D(r, "AcikTutar"), D(r, "DovizTutar"), D(r, "DovizKuru"), (int)D(r, "GirisCikisKodu"), S(r, "Currency"), S(r, "No"), S(r, "Aciklama"), (int)D(r, "Turu"), S(r, "TypeName"))).ToArray();

    /// <summary>
    /// Treats both a missing key and DBNull as 0, so sums read from the database default to zero.
    /// </summary>
    static decimal Num(Dictionary<string, object> r, string key) => r.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToDecimal(r[key]);
    /// <summary>
    /// A missing key gives an empty string rather than null.
    /// </summary>
    static string Str(Dictionary<string, object> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? string.Empty;
    static decimal D(Dictionary<string, object> r, string key) => r.GetValueOrDefault(key) is null ? 0 : Convert.ToDecimal(r[key]);
    static string S(Dictionary<string, object> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
}
