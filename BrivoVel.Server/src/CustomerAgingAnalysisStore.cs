/*
 * Builds read-only customer aging views from the company database: a customer lookup, project and
 * salesperson option lists, a multi-customer aging report and a single-customer open-item detail.
 * Report and Detail each run inside one serializable transaction on one connection. Report stages
 * the selected customer cards in a session temp table, sums debits per aging band and passes each
 * row's band amounts to CustomerAgingAnalysisRules.Close. Detail checks access to one card, reads
 * the monthly interest rate over a separate system connection, loads open debit movements and
 * passes them to CustomerAgingDetailRules.Calculate. Apart from temp tables, the SQL shown here
 * only reads.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Read-only aging analysis. It never closes movements or writes entries.</summary>
internal sealed class CustomerAgingAnalysisStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Returns the lookup rows under an "items" key. The three trailing booleans are passed to
    /// CustomerLookupReader.Read by position.
    /// </summary>
    internal async Task<object> Customers(string? search, CustomerAccess access, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { items = await CustomerLookupReader.Read(c, menu.SirketNo, access, search,
            settings.CommandTimeoutSeconds, ct, false, true, false) };
    }

    /// <summary>
    /// Projects are limited to Durumu=0, while every salesperson of the company is listed. Both
    /// lists are ordered by code.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var projects = await SqlRowReader.Read(c, null, """
SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari
WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        var people = await SqlRowReader.Read(c, null, """
SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer
WHERE SirketKodu=@company ORDER BY Kodu
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        return new { projects, salespeople = people };
    }

    internal async Task<object> Report(CustomerAgingAnalysisFilter f, CustomerAccess access, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the card selection, the count check and the band sums
        // consistent with each other. The temp tables exist only on this connection, so every
        // later command must use c and tx.
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Today comes from the database server, so the band boundaries and the DATEDIFF calls in
        // SQL share one date.
        var d = await SqlRowReader.Read(c, tx, "SELECT CONVERT(date,GETDATE()) today", settings.CommandTimeoutSeconds, ct);
        var today = (DateTime)d[0]["today"];
        var bands = CustomerAgingAnalysisRules.Bands(f.Mode, today);
        using (var create = new SqlCommand("""
CREATE TABLE #AgingCards(id int PRIMARY KEY,code nvarchar(max),name nvarchar(max),salesperson nvarchar(max),
district nvarchar(max),city nvarchar(max),groupCode nvarchar(max),groupName nvarchar(max),usage int,sector int)
""", c, tx)
        { CommandTimeout = settings.CommandTimeoutSeconds })
            await create.ExecuteNonQueryAsync(ct);
        using var q = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        string listSetup = "";
        // Binds the values as one XML parameter, appends the SQL that materializes that list to
        // listSetup and returns the row source for an IN(SELECT ...) clause. It must run before
        // CommandText is built, because listSetup is spliced in ahead of the INSERT.
        string M<T>(Microsoft.Data.SqlClient.SqlCommand q, string name, IEnumerable<T> values)
        {
            q.Parameters.Add(name, SqlDbType.Xml).Value = SqlXmlList.Serialize(values).Xml;
            listSetup += SqlXmlList.Materialize(name);
            return SqlXmlList.Rows(name);
        }
        string scope = MaterialService.Scope(q, access, "CAR");
        // Hidden types are excluded only for restricted access with a non-empty list. An empty or
        // null usage or sector array adds no condition.
        if (!access.Unrestricted && access.HiddenTypes.Count > 0)
            scope += $" AND CAR.Turu NOT IN(SELECT CONVERT(smallint,value) FROM {M(q,"@types",access.HiddenTypes)})";
        if (f.Usages is { Length: > 0 }) scope += $" AND CAR.KullanimTuru IN(SELECT CONVERT(int,value) FROM {M(q,"@usages",f.Usages)})";
        if (f.Sectors is { Length: > 0 }) scope += $" AND CAR.SektorKodu IN(SELECT CONVERT(int,value) FROM {M(q,"@sectors",f.Sectors)})";
        // An empty code bound, a zero id or an empty tax id switches that filter off through the
        // "@x=N'' OR" and "@x=0 OR" guards in the SQL.
        q.Parameters.AddWithValue("@from", f.CodeFrom.Trim());
        q.Parameters.AddWithValue("@to", f.CodeTo.Trim());
        q.Parameters.AddWithValue("@project", f.ProjectId);
        q.Parameters.AddWithValue("@person", f.SalespersonId);
        q.Parameters.AddWithValue("@customer", f.CustomerId);
        q.Parameters.AddWithValue("@tax", f.TaxId.Trim());
        // TOP(20001) reads one row past the limit so an overflow can be detected without loading
        // everything. Status "all" adds no condition, "active" requires Aktif=1 and any other
        // value requires Aktif=0.
        q.CommandText = $$"""
SET NOCOUNT ON; {{listSetup}}
INSERT INTO #AgingCards(id,code,name,salesperson,district,city,groupCode,groupName,usage,sector)
SELECT TOP(20001) CAR.CariId id,CAR.Kodu code,CAR.Adi name,
 (SELECT p.Adi FROM dbo.Plasiyer p WHERE p.PlasiyerId=CAR.PlasiyerId AND p.SirketKodu=CAR.SirketKodu) salesperson,
 CAR.Ilce district,CAR.Il city,CAR.GrupKodu groupCode,
 (SELECT g.Adi FROM dbo.CariGruplari g WHERE g.GrupKodu=CAR.GrupKodu AND g.SirketKodu=CAR.SirketKodu) groupName, CAR.KullanimTuru usage, CAR.SektorKodu sector
FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND ({{scope}}) {{(f.Status=="all"?"":f.Status=="active"?"AND CAR.Aktif=1":"AND CAR.Aktif=0")}}
 AND (@from=N'' OR CAR.Kodu>=@from) AND (@to=N'' OR CAR.Kodu<=@to)
 AND (@project=0 OR CAR.ProjeId=@project) AND (@person=0 OR CAR.PlasiyerId=@person)
 AND (@customer=0 OR CAR.CariId=@customer) AND (@tax=N'' OR CAR.VergiNo=@tax OR CAR.TckNo=@tax)
;
SELECT COUNT(*) count FROM #AgingCards;
""";
        // When 20001 cards are staged, the method throws before any sums are made. The transaction
        // is disposed without a commit.
        if (Convert.ToInt32(await q.ExecuteScalarAsync(ct)) > 20000)
            throw new CardRuleException("Yaşlandırma analizi 20.000 cari sınırını aşıyor. Cari kod aralığını daraltın; kısmi rapor oluşturulmadı.");

        // The card filters are already applied inside #AgingCards, so the list and range
        // parameters are dropped and only @company and @today are needed again.
        q.Parameters.Clear();
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@today", today);
        string depScope = CustomerFinancialReader.DepartmentScope(q, access.Unrestricted ? null : access.Departments);
        // Modes starting with "transaction" age by transaction date. All other modes age by due
        // date, with a missing due date falling back to the transaction date.
        string date = f.Mode.StartsWith("transaction") ? "h.Tarih" : "COALESCE(h.Vade,h.Tarih)";
        // Builds one band's condition. Day bands are inclusive on both ends: with min 31 and max
        // 60, a movement 45 days old matches. Date bands include From and exclude Until, except
        // the "future" field in modes ending with "months", where From is strict. Parameter names
        // carry the band index i so that bands do not collide.
        static string Match(AgingBand b, int i, SqlCommand q, string date, string mode)
        {
            List<string> parts = [];
            if (b.MinDays is {} min)
            {
                q.Parameters.AddWithValue("@min" + i,min); q.Parameters.AddWithValue("@max" + i,b.MaxDays!.Value);
                return $"DATEDIFF(day,{date},@today) BETWEEN @min{i} AND @max{i}";
            }
            if (b.From is {} from)
            {
                q.Parameters.AddWithValue("@start" + i,from);
                parts.Add(date + (mode.EndsWith("months")&&b.Field=="future" ? ">" : ">=") + "@start" + i);
            }
            if (b.Until is {} until)
            {
                q.Parameters.AddWithValue("@end" + i,until);
                parts.Add(date + "<@end" + i);
            }
            return string.Join(" AND ",parts);
        }
        // Band columns sum only debits, while balance nets debits against credits. Rows with
        // GirisCikisKodu 0 are left out of both.
        var cols = bands.Select((b,i)=>$"SUM(CASE WHEN {Match(b,i,q,date,f.Mode)} THEN h.Borc ELSE 0 END) [{b.Field}]");
        // The LEFT JOIN keeps cards that have no movements, so they appear with zero balance and
        // zero bands. Rows are ordered by code, then by id.
        q.CommandText = $$"""
SELECT h.CariId,SUM(h.Borc-h.Alacak) balance,{{string.Join(',', cols)}} INTO #AgingAmounts
FROM dbo.CariHareketleri h JOIN #AgingCards a ON a.id=h.CariId
WHERE h.SirketKodu=@company AND h.GirisCikisKodu<>0 {{depScope}} GROUP BY h.CariId;
SELECT a.*,COALESCE(m.balance,0) balance,{{string.Join(',', bands.Select(b=>$"COALESCE(m.[{b.Field}],0) [{b.Field}]"))}}
FROM #AgingCards a LEFT JOIN #AgingAmounts m ON m.CariId=a.id ORDER BY a.code,a.id;
""";
        var items = new List<Dictionary<string, object?>>();
        using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            // Balance is never null here because of the COALESCE. The raw band sums are replaced
            // by the amounts returned from Close, and total keeps the net balance.
            var balance = Convert.ToDecimal(row["balance"]);
            var amounts = bands.Select(b=>Convert.ToDecimal(row[b.Field])).ToArray();
            var closed = CustomerAgingAnalysisRules.Close(f.Mode, balance, amounts, f.Fifo);
            for (int i=0;i<bands.Length;i++) row[bands[i].Field] = closed[i];
            row["total"] = balance;
            items.Add(row);
        }
        await tx.CommitAsync(ct);
        return new { items, bands, today = DateOnly.FromDateTime(today), filter = f,
            note="Görüntüleme hesabıdır. Kapanmamışları FIFO kapat seçeneği hareketleri veritabanında kapatmaz; boş vade işlem tarihi olarak hesaplanır." };
    }

    /// <summary>
    /// Only a positive customer id and a sort of "date" or "due" are accepted.
    /// </summary>
    internal async Task<object> Detail(int customer, bool automatic, string sort, CustomerAccess access, CancellationToken ct)
    {
        if (customer <= 0 || sort is not("date" or "due"))
            throw new ArgumentException("Geçerli cari ve detay sıralaması seçin.");
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var q = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@customer", customer);
        string scope = MaterialService.Scope(q, access, "CAR");
        q.CommandText = "SELECT CAR.CariId id,CAR.Kodu code,CAR.Adi name,CAR.Turu type,CAR.GrupKodu groupCode,"
            + "(SELECT g.Adi FROM dbo.CariGruplari g WHERE g.SirketKodu=CAR.SirketKodu AND g.GrupKodu=CAR.GrupKodu) groupName,"
            + "(SELECT p.Adi FROM dbo.ProjeKodlari p WHERE p.Id=CAR.ProjeId AND p.SirketKodu=CAR.SirketKodu) project "
            + "FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND CAR.CariId=@customer AND (" + scope + ")";
        var cards = new List<Dictionary<string, object?>>();
        using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            cards.Add(row);
        }
        // Exactly one in-scope card must come back. A card whose type is hidden is refused as
        // well, with a null type read as 0.
        if (cards.Count != 1 || (!access.Unrestricted && access.HiddenTypes.Contains(Convert.ToInt16(cards[0]["type"] ?? 0))))
            throw new ErpAccessDeniedException();
        // Starts at 5 and is replaced by the company's monthly rate. A null stored rate gives 5
        // again, and a missing company row denies access.
        decimal interest = 5;
        using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            var rates = await SqlRowReader.Read(system,null,"SELECT AylikValorFaizOrani FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id));
            if (rates.Count != 1) throw new ErpAccessDeniedException();
            interest = Convert.ToDecimal(rates[0]["AylikValorFaizOrani"] ?? 5m);
        }
        q.Parameters.Clear();
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@customer", customer);
        q.Parameters.AddWithValue("@interest", interest);
        string scope2 = CustomerFinancialReader.DepartmentScope(q, access.Unrestricted ? null : access.Departments);
        // An aggregate without GROUP BY always returns one row, so the single ReadAsync finds data
        // even for a customer with no movements. In that case the null sums become 0. openDebit
        // covers only the open amounts of debit rows.
        q.CommandText = "SELECT CONVERT(date,GETDATE()) today,SUM(h.Borc-h.Alacak) balance,"
            + "SUM(CASE WHEN h.Borc>0 THEN h.AcikTutar END) openDebit "
            + "FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@customer AND h.GirisCikisKodu<>0 " + scope2;
        DateTime today; decimal balance, openDebit;
        using (var reader = await q.ExecuteReaderAsync(ct))
        {
            await reader.ReadAsync(ct);
            today = reader.GetDateTime(0);
            balance = reader.IsDBNull(1) ? 0 : reader.GetDecimal(1);
            openDebit = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2);
        }
        // The parameters are not cleared this time, so @interest and the department-scope
        // parameters carry into the movement query.
        q.Parameters.AddWithValue("@today", today);
        // Valor counts only full 30-day overdue periods by integer division, giving a negative
        // value. For example, 1000 open, 65 days overdue and a rate of 5 gives -65/30 = -2, then
        // 1000/100*(-2*5) = -100. Items less than 30 days overdue, or with no due date, give 0.
        q.CommandText = "SELECT TOP(50001) h.ID,h.Tarih,h.Vade,h.No,h.Aciklama,h.Turu,N'' TypeName,\n"
            + "COALESCE((SELECT d.[MerkezBankasıKodu] FROM dbo.Dovizturleri d WHERE d.DovizTuru=h.DovizTuru),N'') Currency,\n"
            + "h.Tutar,h.AcikTutar,\n"
            + "CASE WHEN h.DovizKuru>0 AND h.Tutar>0 THEN h.Tutar/h.DovizKuru ELSE h.Tutar END ForeignAmount,\n"
            + "CASE WHEN h.DovizKuru>0 AND h.AcikTutar>0 THEN h.AcikTutar/h.DovizKuru ELSE h.AcikTutar END OpenForeignAmount,\n"
            + "CASE WHEN DATEDIFF(day,@today,h.Vade)<0 THEN h.AcikTutar/100*(DATEDIFF(day,@today,h.Vade)/30*@interest) ELSE 0 END Valor\n"
            + "FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@customer "
            + "AND h.Borc>0 AND h.GirisCikisKodu<>0 AND h.AcikTutar>0.01 " + scope2 + "\nORDER BY h.ID";
        var movements = new List<AgingDetailMovement>();
        using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
        {
            // The check runs before each add, so the 50001st row throws and no partial list is
            // returned.
            if (movements.Count == 50000)
                throw new CardRuleException("Yaşlandırma detayı 50.000 hareket sınırını aşıyor; kısmi rapor oluşturulmadı.");
            static decimal Nm(SqlDataReader r,int i) => r.IsDBNull(i) ? 0 : r.GetDecimal(i);
            static string T(SqlDataReader r,int i) => r.IsDBNull(i) ? "" : r.GetString(i);
            // Reads by ordinal. Column 6, the empty TypeName, is skipped because the name is
            // computed from Turu. Ordinals 8 to 12 are the amount, open amount, foreign amount,
            // open foreign amount and valor.
            movements.Add(new(
                Convert.ToInt32(reader[0]),
                reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                reader.IsDBNull(2) ? null : reader.GetDateTime(2),
                Convert.ToInt32(reader[5]), CustomerAgingDetailRules.TypeName(Convert.ToInt32(reader[5])),
                T(reader,3), T(reader,4), T(reader,7),
                Nm(reader,8), Nm(reader,9), Nm(reader,10), Nm(reader,11), Nm(reader,12)));
        }
        var items = CustomerAgingDetailRules.Calculate(movements, balance, openDebit, today, automatic, sort);
        // Foreign columns are shown when any row has a non-blank currency code that is not one of
        // the listed local codes.
        bool foreignVisible = items.Any(r => !string.IsNullOrWhiteSpace(r.Currency)
            && r.Currency is not("TRY" or "TL" or "TR" or "0"));
        // Blank currencies are grouped as "TL". averageDue is the due date weighted by open
        // amount: 100 due on day D and 300 due on D+4 give D+3. It is null when the open sum is
        // effectively zero.
        var currencies = items.GroupBy(r => string.IsNullOrWhiteSpace(r.Currency)?"TL":r.Currency.Trim()).OrderBy(g=>g.Key)
            .Select(g => new {
                currency=g.Key, localOpen=g.Sum(r=>r.OpenAmount), foreignOpen=g.Sum(r=>r.OpenForeignAmount),
                averageDue=g.Sum(r=>r.OpenAmount)>0.0000001m
                    ? (DateTime?)new DateTime((long)(g.Sum(r=>r.OpenAmount*r.Due.Ticks)/g.Sum(r=>r.OpenAmount))) : null
            });
        await tx.CommitAsync(ct);
        // The totals are summed over the rows returned by Calculate, not over the raw movements.
        return new { card=cards[0], items, balance, today=DateOnly.FromDateTime(today), foreignVisible, currencies,
            interestRate=interest,
            totals=new { local=items.Sum(r=>r.Amount), open=items.Sum(r=>r.OpenAmount), valor=items.Sum(r=>r.Valor) },
            note = "ERP detay sıralaması ve otomatik kapatma görüntüleme hesabıdır. Valör, kaynak gibi kapatma öncesi açık tutardan ve tam 30 günlük dönemlerden hesaplanır." };
    }
}
