/*
 * Reads customer-guide report data for one company from SQL Server and turns each result into a
 * ReportDataTable of typed columns plus rows keyed by column name. A CustomerGuideReportStore
 * wraps one connection, an optional transaction, a command timeout and the caller's
 * CustomerAccess, and every report query runs through Query, which binds @company and stops at
 * 50,000 rows. Scope builds the shared WHERE fragment for one customer, the permitted departments
 * and a visibility choice; Movements, Invoices, Reconciliation and Payments add their own
 * conditions to it. Card loads the customer record under the access rules, Label reshapes it into
 * a one-row table, and RecordPrint writes a reconciliation print record and a business log entry
 * through the same connection and transaction.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

/// <summary>
/// Holds per-request state only: every instance method creates its own command on the shared
/// connection, so calls must not overlap unless the connection allows multiple active result sets.
/// </summary>
internal sealed class CustomerGuideReportStore(SqlConnection connection, string company, int timeout, CustomerAccess access, SqlTransaction? transaction)
{
    private readonly SqlConnection connection = connection;
    private readonly string company = company;
    private readonly int timeout = timeout;
    private readonly CustomerAccess access = access;
    /// <summary>
    /// When set, each command built here is enlisted in it, which SqlClient requires while the
    /// connection has a pending local transaction.
    /// </summary>
    private readonly SqlTransaction? transaction = transaction;
    /// <summary>
    /// Maps a reader's CLR column type to a report column type name; short and byte fold into
    /// "int", and any type not listed, such as Guid or byte[], is reported as "string".
    /// </summary>
    internal static string SqlType(Type type) => type == typeof(decimal) ? "decimal" : type == typeof(double) ? "double" : type == typeof(float) ? "float" : type == typeof(DateTime) ? "dateTime" : type == typeof(bool) ? "boolean" : type == typeof(long) ? "long" : type == typeof(int) || type == typeof(short) || type == typeof(byte) ? "int" : "string";
    /// <summary>
    /// Static and outside any transaction; yields one row with the flag aliased as hidden when the
    /// user exists, and an empty list when no user has that id.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> MonetaryFlags(SqlConnection c, int timeout, int user, CancellationToken ct) => SqlRowReader.Read(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id", timeout, ct, ("@id", user));
    /// <summary>
    /// Lists the company's departments as code/name pairs ordered by code, using its own connection
    /// argument rather than an instance.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> Departments(SqlConnection c, int timeout, string company, CancellationToken ct) => SqlRowReader.Read(c, null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", timeout, ct, ("@company", company));
    internal async Task<ReportDataTable> Query(string name, string sql, CancellationToken ct, params (string, object?)[] parameters)
    {
        using var q = new SqlCommand(sql, this.connection, this.transaction) { CommandTimeout = this.timeout };
        q.Parameters.AddWithValue("@company", this.company);
        foreach (var p in parameters)
            q.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
        using var reader = await q.ExecuteReaderAsync(ct);
        // Columns come from the reader's schema, so their order and names follow the SELECT list,
        // including its aliases.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), SqlType(reader.GetFieldType(i)))).ToArray();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            // The check runs before a row is stored, so exactly 50,000 rows succeed and reading a
            // 50,001st throws, discarding everything read so far.
            if (rows.Count == 50000) throw new CardRuleException("Rapor 50.000 satır sınırını aşıyor. Kısmi rapor üretilmedi.");
            // Keyed by column name with ordinal comparison; if the SELECT yields two columns with
            // the same name, the later one overwrites the earlier.
            var row = new Dictionary<string, object?>(StringComparer.Ordinal);
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return new(name, columns, rows);
    }
    internal async Task<Dictionary<string, object?>> Card(int id, CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = this.connection, Transaction = this.transaction };
        q.Parameters.AddWithValue("@company", this.company);
        q.Parameters.AddWithValue("@id", id);
        // The returned condition is written for alias c and joined into the WHERE clause below,
        // while its parameters are added to q.
        var where = MaterialService.Scope(q, this.access, "c");
        // For restricted users each hidden customer type gets its own numbered parameter, @type0,
        // @type1 and so on, each excluding that type.
        if (!this.access.Unrestricted)
            foreach (var (value, i) in this.access.HiddenTypes.Select((v, i) => (v, i)))
            {
                q.Parameters.AddWithValue("@type" + i, value);
                where += " AND c.Turu<>@type" + i;
            }
        // The LEFT JOIN keeps cards without a matching currency row; DovizTuruYazi is then null.
        q.CommandText = $"SELECT c.*,d.[MerkezBankasıKodu] DovizTuruYazi FROM dbo.Cariler c LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=c.DovizTuru WHERE c.SirketKodu=@company AND c.CariId=@id AND {where}";
        q.CommandTimeout = this.timeout;
        using var r = await q.ExecuteReaderAsync(ct);
        // A customer that does not exist and one hidden by the access filters both raise the same
        // exception, so callers cannot tell them apart.
        if (!await r.ReadAsync(ct)) throw new ErpAccessDeniedException();
        var row = new Dictionary<string, object?>(StringComparer.Ordinal);
        for (var i = 0; i < r.FieldCount; i++)
            row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
        return row;
    }
    /// <summary>
    /// Appends its parameters to the caller's list and returns a condition for the given table
    /// alias; actual and literalHidden only affect the "hidden" visibility branch.
    /// </summary>
    internal string Scope(CustomerGuideReportFilter filter, string alias, List<(string, object?)> parameters, bool actual = false, bool literalHidden = false)
    {
        var where = $"{alias}.SirketKodu=@company AND {alias}.CariId=@customer";
        parameters.Add(("@customer", filter.CustomerId));
        // Unrestricted users keep the filter's list as given, with null meaning no department
        // condition; restricted users get their requested list, or every department they may see
        // when none is requested.
        var departments = this.access.Unrestricted ? filter.Departments : filter.Departments is { Length: > 0 } ? filter.Departments : [.. this.access.Departments];
        // A restricted user naming even one department outside their access is refused outright
        // rather than having it silently dropped.
        if (filter.Departments is { Length: > 0 } && !this.access.Unrestricted && filter.Departments.Any(d => !this.access.Departments.Contains(d)))
            throw new ErpAccessDeniedException();
        if (departments is not null)
        {
            // An empty list, for example a restricted user with no departments or an unrestricted
            // caller sending an empty array, yields 1=0 and so matches no rows.
            if (departments.Length == 0) where += " AND 1=0";
            else
            {
                // Select is lazy; string.Join enumerates it exactly once, which is what adds each
                // @reportDeptN parameter exactly once.
                var names = departments.Select((d, i) => { var name = "@reportDept" + i; parameters.Add((name, d)); return name; });
                where += $" AND {alias}.BolumKodu IN({string.Join(',', names)})";
            }
        }
        // "normal" also treats a NULL flag as not hidden; "hidden" counts NULL as hidden only when
        // actual is true and literalHidden is false; any other value adds no visibility condition.
        return where + filter.Visibility switch
        {
            "normal" => $" AND ({alias}.GizliBelge=0 OR {alias}.GizliBelge IS NULL)",
            "hidden" => actual && !literalHidden ? $" AND ({alias}.GizliBelge=1 OR {alias}.GizliBelge IS NULL)" : $" AND {alias}.GizliBelge=1",
            _ => ""
        };
    }
    internal async Task<ReportDataTable> Movements(CustomerGuideReportFilter f, bool actual, CancellationToken ct)
    {
        var parameters = new List<(string, object?)>();
        // In "movements" mode hidden visibility is strict, because literalHidden is passed as
        // true.
        var where = this.Scope(f, "h", parameters, actual, f.Mode == "movements");
        // In that mode rows whose GirisCikisKodu is 0 are left out.
        if (f.Mode == "movements") where += " AND h.GirisCikisKodu<>0";
        // DovizBorc uses Borc when there is no foreign amount, Borc again for currency 1 or NULL,
        // otherwise DovizTutar, and 0 when Borc is not positive; for example Borc 100, currency 2
        // and DovizTutar 5 give DovizBorc 5 and DovizAlacak 0. Belgeler is joined only when
        // HareketModul is 3, so branch columns are null for other modules, and undated rows are
        // dropped.
        return await this.Query("Movements", $"SELECT h.ID,h.Tarih,h.No,h.Turu,CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END Tur,h.Aciklama,h.Borc,h.Alacak,h.Vade,h.AcikTutar,h.DovizTuru,h.DovizTutar,h.HareketModul,h.HareketBelgeId,h.BelgeNo,h.BelgeOzelKodu,h.AmbarId,h.GizliBelge,\r\nd.[MerkezBankasıKodu] DovizTuruYazi,cs.Adi SubeAdi,cs.Adres SubeAdresi,p.Kodu ProjeKodu,p.Adi ProjeAdi,\r\nCASE WHEN h.DovizTutar IS NULL THEN h.Borc WHEN h.Borc>0 THEN CASE WHEN h.DovizTuru=1 OR h.DovizTuru IS NULL THEN h.Borc ELSE h.DovizTutar END ELSE 0 END DovizBorc,\r\nCASE WHEN h.DovizTutar IS NULL THEN h.Alacak WHEN h.Alacak>0 THEN CASE WHEN h.DovizTuru=1 OR h.DovizTuru IS NULL THEN h.Alacak ELSE h.DovizTutar END ELSE 0 END DovizAlacak\r\nFROM dbo.CariHareketleri h LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru\r\nLEFT JOIN dbo.Belgeler b ON h.HareketModul=3 AND b.BelgeId=h.HareketBelgeId AND b.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.CariSube cs ON cs.CariSubeId=b.CariSubeId\r\nLEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=h.SirketKodu\r\nWHERE {where} AND h.Tarih IS NOT NULL ORDER BY h.Tarih,h.ID", ct, [.. parameters]);
    }
    internal async Task<ReportDataTable> Invoices(CustomerGuideReportFilter f, bool actual, CancellationToken ct)
    {
        // In "babs" mode the end is the To date at 23:59:59 plus 59 milliseconds; other modes take
        // ReportPrintRules.End(f.To).
        var end = f.Mode == "babs" ? f.To.ToDateTime(TimeOnly.MinValue).AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59) : ReportPrintRules.End(f.To);
        var parameters = new List<(string, object?)> { ("@from", f.From.ToDateTime(TimeOnly.MinValue)), ("@end", end) };
        // Only "babs" mode lets the looser hidden rule apply, because literalHidden is false only
        // there.
        var where = this.Scope(f, "b", parameters, actual, f.Mode != "babs");
        // Only documents with Durumu 0 inside the inclusive date range are listed, grouped by type
        // and then by date.
        return await this.Query("FaturaDokumu", $"SELECT b.BelgeId,b.Tarih,b.No,b.Turu,b.Aciklama,b.Brut,b.Isk,b.Net,b.Kdv,b.GenelToplam,b.Vade FROM dbo.Belgeler b WHERE {where} AND b.Durumu=0 AND b.Tarih>=@from AND b.Tarih<=@end ORDER BY b.Turu,b.Tarih,b.BelgeId", ct, [.. parameters]);
    }
    internal async Task<ReportDataTable> Reconciliation(CustomerGuideReportFilter f, bool actual, CancellationToken ct)
    {
        // No start date is bound, so the result covers every movement up to the end of the To day
        // and can be summed into an opening-to-date balance.
        var parameters = new List<(string, object?)> { ("@end", f.To.ToDateTime(TimeOnly.MinValue).AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59)) };
        var where = this.Scope(f, "h", parameters, actual);
        return await this.Query("Reconciliation", $"SELECT h.Borc,h.Alacak,h.DovizTutar FROM dbo.CariHareketleri h WHERE {where} AND h.Tarih<=@end", ct, [.. parameters]);
    }
    /// <summary>
    /// Filters by company and customer only; neither department nor visibility scope is applied to
    /// these detail lines.
    /// </summary>
    internal async Task<ReportDataTable> Details(int customerId, CancellationToken ct) => await this.Query("Details", "SELECT h.ID,h.BelgeId,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,h.Miktar,h.Brm,h.BrmFiyati BrmFiyat,h.Net,h.Kdv,h.GenelTutar Genel,h.Aciklama SatirAciklama,p.Kodu ProjeKodu,p.Adi ProjeAdi\r\nFROM dbo.BelgeDetaylari h JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu\r\nLEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=h.SirketKodu\r\nWHERE h.SirketKodu=@company AND h.CariHesapId=@id ORDER BY h.ID", ct, ("@id", customerId));
    internal async Task<ReportDataTable> Label(Dictionary<string, object?> card, CancellationToken ct)
    {
        // Fixed set of card fields copied into the label; keys missing from the card become null
        // through GetValueOrDefault.
        string[] keys = "Kodu Adi Adres Il Ilce MahalleAdi VergiDaire VergiNo TckNo Ozelkod1 Ozelkod2 Ozelkod3 Ozelkod4 Ozelkod5 GrupKodu AltGrupKodu SahisAdi SahisDogumTarihi SahisMeslek SahisSoyadi Not1 Not2 OzelAlanStr1 OzelAlanStr2 OzelAlanStr3 OzelAlanStr4 OzelAlanStr5 OzelAlanDate1 OzelAlanDate2 OzelAlanDate3 OzelAlanDecimal1 OzelAlanDecimal2 OzelAlanDecimal3 SahisCinsiyet".Split(' ');
        var row = keys.ToDictionary(k => k, k => card.GetValueOrDefault(k), StringComparer.Ordinal);
        // An aggregate without GROUP BY always returns one row, with NULLs when the customer has
        // no records, so Rows[0] below exists.
        var dates = await this.Query("Dates", "SELECT MIN(BaslamaTarihi) IlkIsKayitTarihi,MAX(BaslamaTarihi) SonIsKayitTarihi FROM dbo.IsTanimlari WHERE CariHesapId=@id", ct, ("@id", card["CariId"]));
        foreach (var item in dates.Rows[0]) row[item.Key] = item.Value;
        var masked = CustomerGuideReportRules.Mask(CustomerGuideReportRules.Text(card, "Adi"), CustomerGuideReportRules.Text(card, "TckNo"));
        row["MaskeliAdSoyad"] = masked.Name; row["MaskeliTckno"] = masked.Identity;
        // Column types are guessed from key names: names containing "Decimal" are decimal, names
        // containing "Date" or ending in "Tarihi" (such as SahisDogumTarihi or SonIsKayitTarihi)
        // are dateTime, and all others, including the masked fields, are string.
        return new("CariKartEtiket", row.Select(p => new ReportDataColumn(p.Key, p.Key.Contains("Decimal") ? "decimal" : p.Key.Contains("Date") || p.Key.EndsWith("Tarihi") ? "dateTime" : "string")).ToArray(), [row]);
    }
    /// <summary>
    /// Expects the single summary row produced for a reconciliation print; writes one record and
    /// one log entry on the store's connection and transaction.
    /// </summary>
    internal async Task RecordPrint(CustomerGuideReportFilter f, ReportDataTable table, int userId, string userName, CancellationToken ct)
    {
        if (f.Mode is not ("reconciliation" or "babs")) throw new ArgumentException("Mutabakat modu geçersiz.");
        // An empty table writes nothing and logs nothing.
        if (table.Rows.Count == 0) return;
        if (table.Rows.Count != 1) throw new InvalidOperationException("Tek cari mutabakat verisi bekleniyor.");
        var row = table.Rows[0];
        using var command = new SqlCommand { Connection = this.connection, Transaction = this.transaction, CommandTimeout = this.timeout };
        command.Parameters.AddWithValue("@company", this.company);
        command.Parameters.AddWithValue("@customer", f.CustomerId);
        command.Parameters.AddWithValue("@date", DateTime.Now);
        command.Parameters.AddWithValue("@end", f.To.ToDateTime(TimeOnly.MinValue).AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59));
        // Reconciliation prints always insert a new row, so added stays true for them.
        var added = true;
        if (f.Mode == "reconciliation")
        {
            command.Parameters.AddWithValue("@balance", CustomerGuideReportRules.Number(row, "Bakiye"));
            command.CommandText = "INSERT dbo.CariHesapMutabakat(CariId,Tarih,MutabakakatDurumu,MutabakatTarihi,MutabakatBakiyesi,MutabakatYapilan,SirketKodu) VALUES(@customer,@date,N'Mutabakat Yazdırıldı',@end,@balance,N'',@company)";
        }
        else
        {
            command.Parameters.AddWithValue("@year", f.Year);
            command.Parameters.AddWithValue("@month", f.Month);
            command.Parameters.AddWithValue("@baCount", CustomerGuideReportRules.Number(row, "BaBelgeAdeti"));
            command.Parameters.AddWithValue("@ba", CustomerGuideReportRules.Number(row, "BaTutari"));
            command.Parameters.AddWithValue("@bsCount", CustomerGuideReportRules.Number(row, "BsBelgeAdeti"));
            command.Parameters.AddWithValue("@bs", CustomerGuideReportRules.Number(row, "BsTutari"));
            // BA/BS records are dated at the end of the filter's month rather than the To date;
            // for month 2 of a leap year that is day 29 at 23:59:59.059.
            command.Parameters["@end"].Value = new DateTime(f.Year, f.Month, 1).AddMonths(1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59);
            // UPDLOCK with HOLDLOCK keeps the lock until the transaction ends, so concurrent
            // prints for the same customer and month wait here instead of both inserting.
            command.CommandText = "SELECT TOP(1) Id FROM dbo.CariHesapBaBsMutabakat WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND Ay=@month AND Yil=@year ORDER BY Id";
            object? existing = await command.ExecuteScalarAsync(ct);
            added = existing is null;
            if (existing is null)
                command.CommandText = "INSERT dbo.CariHesapBaBsMutabakat(SirketKodu,CariId,Ay,Yil,MutabakakatDurumu,MutabakatTarihi,MutabakatYapilan,MutabakatBaAdet,MutabakatBaTutar,MutabakatBsAdet,MutabakatBsTutar) VALUES(@company,@customer,@month,@year,N'Mutabakat Yazdırıldı',@end,N'',@baCount,@ba,@bsCount,@bs)";
            else
            {
                // The same command is reused, so parameters bound for the insert stay attached but
                // are unused by the update.
                command.Parameters.AddWithValue("@id", existing);
                command.CommandText = "UPDATE dbo.CariHesapBaBsMutabakat SET MutabakatBaAdet=@baCount,MutabakatBaTutar=@ba,MutabakatBsAdet=@bsCount,MutabakatBsTutar=@bs WHERE Id=@id AND SirketKodu=@company AND CariId=@customer";
            }
        }
        await command.ExecuteNonQueryAsync(ct);
        // added tells the log whether a new record was inserted or an existing BA/BS record was
        // updated.
        await ErpBusinessLog.Write(this.connection, this.transaction, this.timeout, this.company, userId, userName, 2, 0, f.CustomerId, f.Mode == "babs" ? "BA/BS mutabakat baskı kaydı" : "Cari hesap mutabakat baskı kaydı", added, ct);
    }
    /// <summary>
    /// Runs two caller-supplied SQL texts, one over Belgeler and one over MalzemeFisleri, with the
    /// table name used as its own alias, and merges their rows.
    /// </summary>
    internal async Task<ReportDataTable> Payments(CustomerGuideReportFilter f, JsonElement sources, CancellationToken ct)
    {
        var tables = new List<ReportDataTable>();
        foreach (var (key, table) in new[] { ("paymentInvoice", "Belgeler"), ("paymentDispatch", "MalzemeFisleri") })
        {
            var parameters = new List<(string, object?)> { ("@from", f.From.ToDateTime(TimeOnly.MinValue)), ("@end", f.To.ToDateTime(TimeOnly.MinValue).AddHours(23).AddMinutes(59).AddSeconds(59)) };
            var where = this.Scope(f, table, parameters, literalHidden: true);
            // A throwaway command only collects the material scope's parameters, which are then
            // copied into this query's parameter list.
            using var scope = new SqlCommand();
            var materialScope = MaterialService.Scope(scope, this.access, "Malzemeler");
            foreach (SqlParameter parameter in scope.Parameters)
                parameters.Add((parameter.ParameterName, parameter.Value));
            // GetProperty throws when the key is missing; the Replace calls match exact text,
            // ignoring only case, so differently spaced source SQL keeps its unfiltered
            // subqueries.
            var sql = sources.GetProperty(key).GetString()!
                .Replace("from [Fiyatlar] where  Aktif=1", "from [Fiyatlar] where SirketKodu=@company and Aktif=1", StringComparison.OrdinalIgnoreCase);
            foreach (var (definition, codeField) in new[] { ("CariGruplari", "GrupKodu"), ("CariAltGruplari", "AltGrupKodu"), ("CariBolgeTanimlari", "BolgeKodu"), ("CariAltBolgeTanimlari", "AltBolgeKodu") })
                sql = sql.Replace($"from {definition} where {codeField}=Cariler.{codeField}", $"from {definition} where SirketKodu=@company and {codeField}=Cariler.{codeField}", StringComparison.OrdinalIgnoreCase);
            // Conditions are appended with a leading AND, so each source text must end inside an
            // open WHERE clause that joins Cariler, BelgeDetaylari and Malzemeler.
            sql += $" AND {where} AND {materialScope} AND {table}.SirketKodu=BelgeDetaylari.SirketKodu AND Cariler.SirketKodu=BelgeDetaylari.SirketKodu AND Malzemeler.SirketKodu=BelgeDetaylari.SirketKodu AND (Malzemeler.RaporlardaGizle=0 OR Malzemeler.RaporlardaGizle IS NULL) AND {table}.Tarih>=@from AND {table}.Tarih<=@end";
            tables.Add(await this.Query("SatinalmaHareketDokumu", sql, ct, [.. parameters]));
        }
        // Each query is already capped at 50,000 rows on its own; this also caps their combined
        // total.
        if (tables.Sum(t => t.Rows.Count) > 50000) throw new CardRuleException("Rapor 50.000 satır sınırını aşıyor; kısmi rapor üretilmedi.");
        // The merged table takes its name and columns from the invoice query, so both sources are
        // expected to return the same column layout.
        return tables[0] with { Rows = [.. tables.SelectMany(t => t.Rows)] };
    }
}
