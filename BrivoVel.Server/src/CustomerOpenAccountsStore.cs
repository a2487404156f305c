// ===== DOSYA: Server/CustomerOpenAccountsStore.cs =====
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;

namespace BrivoVel.Server;

/// <summary>
/// ERP Cari Açık Hesap ve Ödeme Ayrıntılı Liste raporları için cari kartları ve
/// hareketlerini yalnızca seçilen SIRKET için okuyan depo.
/// </summary>
sealed class CustomerOpenAccountsStore
{
    /// <summary>
    /// Connection and optional transaction are attached to every command `Read` builds, so all of
    /// its queries run in the caller's transaction when one is given.
    /// </summary>
    readonly SqlConnection connection;
    readonly SqlTransaction? transaction;
    readonly string company;
    readonly int timeout;
    readonly CustomerAccess access;
    /// <summary>
    /// Maps the `h.Turu` code of a `CariHareketleri` row aliased `h` to a Turkish label, with an
    /// empty string for any unlisted code; `Read` uses it for the payment modes.
    /// </summary>
    internal const string PaymentTypeSql = """
CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 3 THEN N'Çek Tahsilat Bordrosu' WHEN 4 THEN N'Senet Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 13 THEN N'Senet İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' ELSE N'' END
""";
    public CustomerOpenAccountsStore(SqlConnection connection, SqlTransaction? transaction, string company, int timeout, CustomerAccess access)
    {
        this.connection = connection; this.transaction = transaction; this.company = company; this.timeout = timeout; this.access = access;
    }
    internal static string CardScope(SqlCommand q, CustomerAccess access)
    {
        string scope = MaterialService.Scope(q, access, "CAR");
        if (!access.Unrestricted && access.HiddenTypes.Count > 0)
        {
            // The projection is lazy: parameters `@hiddenType0`, `@hiddenType1`, … are added only
            // when `string.Join` enumerates it, once per hidden type.
            var names = access.HiddenTypes.Select((type, i) =>
            {
                var name = "@hiddenType" + i;
                q.Parameters.AddWithValue(name, type);
                return name;
            });
            scope += " AND CAR.Turu NOT IN(" + string.Join(',', names) + ")";
        }
        return scope;
    }

    /// <summary>
    /// Reads the selected cards, then their movements up to a cut-off date, and turns each card
    /// plus its movements into report rows through the collection or detailed-payment rules; it
    /// throws rather than return a partial report when a size limit is exceeded.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Read(CustomerOpenAccountsFilter f, string user, bool actual, CancellationToken ct)
    {
        CustomerOpenAccountsRules.Validate(f);
        using var q = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company);
        var scope = CardScope(q, access);
        var listSetup = "";
        // Adds an XML parameter holding `values`, appends that parameter's setup statement to
        // `listSetup`, and returns the row source to select from; `listSetup` is prefixed to
        // `CommandText`, so the setup runs before the query that uses it.
        string XmlRows<T>(string name, IEnumerable<T> values)
        {
            var parameter = "@" + name;
            q.Parameters.Add(parameter, SqlDbType.Xml).Value = SqlXmlList.Serialize(values).Xml;
            listSetup += SqlXmlList.Materialize(parameter);
            return SqlXmlList.Rows(parameter);
        }
        void Filter<T>(string field, T[]? values, string name)
        {
            // `&&` binds tighter than `||`: an empty array adds no condition, except for "route",
            // where it still adds an `IN` over an empty list and matches no card.
            if (values is null || values.Length == 0 && name != "route") return;
            scope += $" AND CAR.[{field}] IN(SELECT value FROM {XmlRows(name, values)})";
        }
        Filter("GrupKodu", f.Groups, "groups");
        Filter("AltGrupKodu", f.Subgroups, "subgroups");
        Filter("Ozelkod1", f.Special1, "special1");
        Filter("Ozelkod2", f.Special2, "special2");
        Filter("Ozelkod3", f.Special3, "special3");
        Filter("Ozelkod4", f.Special4, "special4");
        Filter("Ozelkod5", f.Special5, "special5");
        Filter("KullanimTuru", f.Usages, "usages");
        Filter("SektorKodu", f.Sectors, "sectors");
        Filter("PlasiyerId", f.Salespeople, "people");
        // A selection of all seven route days is turned into null, so no route filter is added at
        // all.
        Filter("RutGunu", f.RouteDays is { Length: 7 } ? null : f.RouteDays, "route");
        q.Parameters.AddWithValue("@from", f.CodeFrom.Trim());
        q.Parameters.AddWithValue("@to", f.CodeTo.Trim());
        q.Parameters.AddWithValue("@customer", f.CustomerId);
        // `TOP(20001)` reads one row past the 20,000 limit so the check below can tell a full
        // result from an overflowing one.
        q.CommandText = listSetup + $"""
SELECT TOP(20001) CAR.CariId,CAR.Kodu,CAR.Adi,CAR.TckNo,CAR.VergiNo,CAR.VergiDaire,CAR.Il,CAR.Ilce,CAR.Tel1,CAR.Fax,CAR.RutGunu FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND ({scope}) AND (@from=N'' OR CAR.Kodu>=@from) AND (@to=N'' OR CAR.Kodu<=@to) AND (@customer=0 OR CAR.CariId=@customer) {(f.Status == "all" ? "" : f.Status == "active" ? "AND CAR.Aktif=1" : "AND CAR.Aktif=0")} ORDER BY CAR.Kodu,CAR.CariId
""";
        var cards = new List<Dictionary<string, object?>>();
        await using (var reader = await q.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>();
                for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                cards.Add(row);
            }
        if (cards.Count > 20000) throw new CardRuleException("Rapor 20.000 cari sınırını aşıyor. Kod aralığını daraltın; kısmi rapor üretilmedi.");
        // A requested customer that yielded no card is checked again with only the company and
        // access scope: if it is not visible there the caller is denied, while a visible card that
        // other filters excluded just gives an empty report.
        if (f.CustomerId > 0 && cards.Count == 0)
        {
            // Clearing is needed because `CardScope` re-adds the same `@hiddenType` names.
            q.Parameters.Clear();
            q.Parameters.AddWithValue("@company", company);
            q.Parameters.AddWithValue("@id", f.CustomerId);
            scope = CardScope(q, access);
            q.CommandText = "SELECT COUNT(*) FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND CAR.CariId=@id AND (" + scope + ")";
            if (Convert.ToInt32(await q.ExecuteScalarAsync(ct)) != 1) throw new ErpAccessDeniedException();
        }
        // The command is reused for the movement query, so the card-filter parameters and their
        // setup text are discarded first.
        q.Parameters.Clear();
        listSetup = "";
        q.Parameters.AddWithValue("@company", company);
        var cardSet = XmlRows("cards", cards.Select(c => Convert.ToInt32(c["CariId"])));
        // Detailed-payment mode includes every movement up to the application's current time;
        // other modes stop at the end given by `CustomerOpenAccountsRules.End` for `f.To`.
        q.Parameters.Add("@until", SqlDbType.DateTime2).Value = f.Mode == "detailed-payment" ? DateTime.Now : CustomerOpenAccountsRules.End(f.To);
        scope = CustomerFinancialReader.DepartmentScope(q, access.Unrestricted ? null : access.Departments);
        if (f.Departments is { Length: > 0 }) scope += " AND h.BolumKodu IN(SELECT value FROM " + XmlRows("deps", f.Departments) + ")";
        // "normal" keeps unflagged documents; "hidden" keeps only flagged ones unless `actual` is
        // true, when unflagged null rows are kept too; any other value adds no condition.
        scope += f.Visibility switch { "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)", "hidden" when !actual => " AND h.GizliBelge=1", "hidden" => " AND (h.GizliBelge=1 OR h.GizliBelge IS NULL)", _ => "" };
        var typeName = f.Mode is "payment" or "detailed-payment" ? PaymentTypeSql : """CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END""";
        // Newest-first ordering (date, then ID) carries into each card's movement list, since rows
        // are appended in read order.
        q.CommandText = listSetup + $"""
SELECT TOP(50001) h.ID,h.Tarih,h.Vade,h.Borc,h.Alacak,h.No,h.Aciklama,{typeName} TypeName,p.Kodu PersonCode,p.Adi PersonName,d.[MerkezBankasıKodu] Currency,h.DovizTutar,h.DovizKuru,h.CariId
FROM dbo.CariHareketleri h LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
WHERE h.SirketKodu=@company AND h.CariId IN(SELECT CONVERT(int,value) FROM {cardSet}) AND h.Tarih<=@until {scope} ORDER BY h.Tarih DESC,h.ID DESC
""";
        // Movements grouped by `CariId`, read from column 13 of the query.
        var movements = new Dictionary<int, List<CollectionMovement>>();
        var count = 0;
        await using (var reader = await q.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                // Counting before grouping means the 50,001st row, made possible by `TOP(50001)`,
                // aborts the whole report.
                if (++count > 50000) throw new CardRuleException("Rapor 50.000 hareket sınırını aşıyor; kısmi çıktı üretilmedi.");
                var id = Convert.ToInt32(reader[13]);
                if (!movements.TryGetValue(id, out var rows)) movements[id] = rows = [];
                // Null text columns become empty strings; column 10 (currency) is instead kept as
                // null.
                string? text(int i) => !reader.IsDBNull(i) ? reader.GetString(i) : "";
                decimal? amount(int i) => !reader.IsDBNull(i) ? reader.GetDecimal(i) : null;
                rows.Add(new(Convert.ToInt32(reader[0]), reader.GetDateTime(1), reader.IsDBNull(2) ? null : reader.GetDateTime(2),
                    amount(3) ?? 0, amount(4) ?? 0, text(5) ?? "", text(6) ?? "", text(7) ?? "", text(8) ?? "", text(9) ?? "",
                    reader.IsDBNull(10) ? null : reader.GetString(10), amount(11), amount(12)));
            }
        // Today's date comes from the database server, not from the application clock used for
        // `@until` above.
        q.CommandText="SELECT CONVERT(date,GETDATE())";var today=(DateTime)(await q.ExecuteScalarAsync(ct))!;
        var rowsOut=new List<Dictionary<string,object?>>();
        // Rows are emitted card by card in the `Kodu`, `CariId` order of the card query; a card
        // with no movements is still calculated with an empty list, and detailed-payment mode
        // assumes `f.From` has a value.
        foreach(var card in cards)
            rowsOut.AddRange(f.Mode=="detailed-payment"
                ?CustomerDetailedPaymentRules.Calculate(card,movements.GetValueOrDefault(Convert.ToInt32(card["CariId"]))??[],today,f.From!.Value,f.To)
                :CustomerCollectionRules.Calculate(card,movements.GetValueOrDefault(Convert.ToInt32(card["CariId"]))??[],today,f.To,user,f.Mode=="payment"));
        return rowsOut;
    }
}
