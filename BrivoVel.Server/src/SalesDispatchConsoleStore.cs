/*
 * Gathers the sales dispatch console's datasets in one serializable transaction on the company
 * database. It first builds a row-access SQL predicate per table from the caller's access,
 * tightens it with company options read from the system database, and passes these rules with
 * shared parameters to the snapshot. The snapshot step returns a query prefix. Eligible sales
 * report lines then go into a temp table, and per-document header totals are appended to that
 * prefix. Each console query runs behind the prefix on the same connection and transaction, so the
 * temp tables stay visible and every result comes from one consistent view.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SalesDispatchConsoleStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Returns one row list per query key. When given, measured receives each query's key and
    /// elapsed milliseconds, and the snapshot step also receives it.
    /// </summary>
    internal async Task<Dictionary<string, List<Dictionary<string, object?>>>> Read(SalesDispatchConsoleFilter filter, CustomerAccess access, CancellationToken ct, Action<string, long>? measured = null)
    {
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the snapshot, the temp-table fill and every later query
        // reading the same data. The temp tables created below live on this connection, so all
        // steps must share it.
        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var scope = new SqlFinancialReportScope(connection, transaction, access, settings.CommandTimeoutSeconds);
            var rules = new Dictionary<string, string>();
            foreach (var table in new[] { "Cariler", "Malzemeler", "Belgeler", "MalzemeFisleri", "BelgeDetaylari", "Siparisler", "SiparisDetaylari", "Teklifler", "CariGorusmeToplantiZiyaretler" })
                rules[table] = await scope.Where(table, "s", ct);
            var material = await scope.Where("Malzemeler", "scopeMaterial", ct);
            foreach (var table in new[] { "BelgeDetaylari", "SiparisDetaylari" })
                rules[table] += " AND (s.MalzemeId IS NULL OR s.MalzemeId=0 OR EXISTS(SELECT 1 FROM dbo.Malzemeler scopeMaterial WHERE scopeMaterial.MalzemeId=s.MalzemeId AND " + material + "))";
            var hideOwn = false;
            var hideApproved = false;
            var hideMobileUntilApproval = false;
            // Unrestricted callers skip the company options, so all three flags stay false for
            // them. A missing company row denies access.
            if (!access.Unrestricted)
            {
                await using var system = menu.SistemBaglantisiOlustur();
                await system.OpenAsync(ct);
                var options = (await SqlRowReader.Read(system, null, "SELECT SiparisHerKullaniciKendiKaydiniGorsun,TeklifHerKullaniciKendiKaydiniGorsun,MobilBekleyenSiparislerOnaylamadanGorunmesin FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // Only a literal true switches an option on; null or false leaves it off.
                hideOwn = options.GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true;
                hideApproved = options.GetValueOrDefault("TeklifHerKullaniciKendiKaydiniGorsun") is true;
                hideMobileUntilApproval = options.GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true;
            }
            if (hideOwn) rules["Siparisler"] += " AND (s.EkleyenKullaniciId=@user OR s.EkleyenKullaniciId IS NULL)";
            if (hideApproved) rules["Teklifler"] += " AND (s.EkleyenKullaniciId=@user OR s.EkleyenKullaniciId IS NULL)";
            // With this option, mobile orders show only once approved. Rows whose MobilSiparis is
            // null count as non-mobile.
            if (hideMobileUntilApproval) rules["Siparisler"] += " AND (ISNULL(s.MobilSiparis,0)=0 OR s.Onaylandi=1)";
            // Order lines are limited to orders in #SDC_Siparisler. That temp table must exist
            // when this rule runs.
            rules["SiparisDetaylari"] += " AND EXISTS(SELECT 1 FROM #SDC_Siparisler parentOrder WHERE parentOrder.SiparisId=s.SiparisId)";
            var customer = await scope.Where("Cariler", "scopeCustomer", ct);
            var crm = await SqlRowReader.Read(connection, transaction, "SELECT OBJECT_ID(N'dbo.WebCrmMeetingCompany',N'U') Id", settings.CommandTimeoutSeconds, ct);
            // CRM meetings pass through a visible customer. If dbo.WebCrmMeetingCompany exists,
            // meetings with no customer id (null, 0 or negative) can also pass when they are
            // linked to the active company code.
            rules["CrmMusteriGorusme"] = "((s.CariId>0 AND EXISTS(SELECT 1 FROM dbo.Cariler scopeCustomer WHERE scopeCustomer.CariId=s.CariId AND " + customer + "))" + (crm[0]["Id"] == null ? "" : " OR (COALESCE(s.CariId,0)<=0 AND EXISTS(SELECT 1 FROM dbo.WebCrmMeetingCompany w WHERE w.MeetingId=s.Id AND w.CompanyCode=@company))") + ")";
            // @until is midnight at the start of the day after To. A To of day D gives D+1 at
            // 00:00. The access lists are sent as JSON strings.
            var parameters = new[] { ("@company", (object)menu.SirketNo), ("@user", (object)menu.AktifKullanici.Id), ("@from", filter.From.ToDateTime(TimeOnly.MinValue)), ("@until", filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue)), ("@codes", System.Text.Json.JsonSerializer.Serialize(access.Codes)), ("@departments", System.Text.Json.JsonSerializer.Serialize(access.Departments)), ("@types", System.Text.Json.JsonSerializer.Serialize(access.HiddenTypes)) };
            var snapshot = new SalesDispatchConsoleSnapshot(connection, transaction, settings.CommandTimeoutSeconds);
            // The returned prefix is a WITH clause whose CTE list is extended after a comma below.
            var prefix = await snapshot.Prepare(rules, parameters, ct, measured);
            await using var salesCommand = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = settings.CommandTimeoutSeconds };
            var source = SalesReportSql.Source(salesCommand, access, await SalesReportSql.AllowHidden(menu, settings.CommandTimeoutSeconds, ct));
            // Parameters that Source added to salesCommand join the shared list, so the console
            // queries can use them too.
            parameters = [.. parameters, .. salesCommand.Parameters.Cast<SqlParameter>().Select(p => (p.ParameterName, p.Value))];
            // SELECT TOP(0) INTO creates an empty #SDC_ReportLines with exactly the columns of
            // Shape. The INSERT below needs that table to exist first.
            await using (var create = new SqlCommand("SELECT TOP(0) * INTO #SDC_ReportLines FROM (" + SalesReportSql.Shape + ") eligible", connection, transaction) { CommandTimeout = settings.CommandTimeoutSeconds })
                await create.ExecuteNonQueryAsync(ct);
            // The index on (BelgeId,Turu) matches the header grouping and lookups by document.
            salesCommand.CommandText = "INSERT #SDC_ReportLines " + source + "; CREATE INDEX IX_SDC_ReportLines ON #SDC_ReportLines(BelgeId,Turu);";
            // Only missing names are added, so the parameters Source set keep their values. Null
            // values go in as DBNull.
            foreach (var parameter in parameters) if (!salesCommand.Parameters.Contains(parameter.Item1)) salesCommand.Parameters.AddWithValue(parameter.Item1, parameter.Item2 ?? DBNull.Value);
            await salesCommand.ExecuteNonQueryAsync(ct);
            // Each document becomes one header. Currency is its single DovizTuru (null counts as
            // 1), or -1 when the document mixes currencies, and then DovizGenelToplam is null. Net
            // is flipped twice. Lines with Net 100 and 50 and GirisCikisKodu -1 give 150, and Turu
            // 3 or 13 turns that into -150.
            prefix += ",SalesReportLines AS (SELECT * FROM #SDC_ReportLines)," +
                "SalesReportHeaders AS (" +
                " SELECT BelgeId,Turu,SirketKodu,0 Durumu,ReportDate Tarih,ReportNo No,ReportDocumentNo BelgeNo," +
                " ReportSalesperson PlasiyerId,ReportCustomer CariId," +
                " CASE WHEN COUNT(DISTINCT ISNULL(DovizTuru,1))=1 THEN MAX(ISNULL(DovizTuru,1)) ELSE -1 END DovizTuru," +
                " SUM(Net*GirisCikisKodu*-1)*CASE WHEN Turu IN(3,13) THEN -1 ELSE 1 END Net," +
                " CASE WHEN COUNT(DISTINCT ISNULL(DovizTuru,1))=1 THEN SUM(DovizGenelTutar*GirisCikisKodu*-1)*CASE WHEN Turu IN(3,13) THEN -1 ELSE 1 END END DovizGenelToplam" +
                " FROM SalesReportLines" +
                " GROUP BY BelgeId,Turu,SirketKodu,ReportDate,ReportNo,ReportDocumentNo,ReportSalesperson,ReportCustomer" +
                ")";
            var result = new Dictionary<string, List<Dictionary<string, object?>>>();
            foreach (var (key, sql) in new SalesDispatchConsoleSql(filter).Queries())
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    result[key] = await SqlRowReader.Read(connection, transaction, prefix + sql, settings.CommandTimeoutSeconds, ct, parameters);
                }
                finally { measured?.Invoke(key, watch.ElapsedMilliseconds); }
            }
            // Nothing is written to permanent tables, so commit only ends the transaction. On an
            // exception, the dispose in finally rolls it back.
            await transaction.CommitAsync(ct);
            return result;
        }
        finally { await transaction.DisposeAsync(); }
    }
}
