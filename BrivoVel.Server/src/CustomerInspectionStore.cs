/*
 * Builds the inspection view for one customer of the configured company. Customer reads the card
 * under the caller's access scope. Read runs every section inside one serializable transaction,
 * and the card read comes first: it throws when the card is not visible, so no later section runs
 * for a hidden customer. When money is false only the card is returned. Otherwise Read adds the
 * risk, the account computed by CustomerInspectionRules, the monthly turnover, checks and notes,
 * and a timeline of orders, optional mobile visit and collection rows and appended activity rows,
 * with warnings for any section it could not read.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Müşteri inceleme okumaları: cari, hareketler, sipariş, mobil kayıtlar,
// risk ve çekler.
internal sealed class CustomerInspectionStore(SqlConnection connection, string company, int timeout)
{
    internal async Task<Dictionary<string, object?>> Customer(int id, CustomerAccess access, SqlTransaction tx, CancellationToken ct)
    {
        await using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@id", id);
        // MaterialService.Scope adds its parameters to q and returns a predicate on alias CAR. For
        // restricted access, each hidden type gets its own parameter, so HiddenTypes [4,9] appends
        // " AND CAR.Turu<>@type0 AND CAR.Turu<>@type1".
        string scope = MaterialService.Scope(q, access, "CAR");
        if (!access.Unrestricted)
            for (int i = 0; i < access.HiddenTypes.Count; i++)
            {
                q.Parameters.AddWithValue("@type" + i, access.HiddenTypes[i]);
                scope += " AND CAR.Turu<>@type" + i;
            }
        q.CommandText = "SELECT CAR.CariId id,CAR.Kodu code,CAR.Adi name FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND CAR.CariId=@id AND (" + scope + ")";
        await using var r = await q.ExecuteReaderAsync(ct);
        // A missing card and an out-of-scope card raise the same exception, so the caller cannot
        // tell which case occurred.
        if (!await r.ReadAsync(ct)) throw new ErpAccessDeniedException();
        return new() { ["id"] = r.GetInt32(0), ["code"] = r.IsDBNull(1) ? "" : r.GetString(1), ["name"] = r.IsDBNull(2) ? "" : r.GetString(2) };
    }

    internal async Task<object> Read(int id, CustomerAccess access, bool money, DateTime today, CancellationToken ct)
    {
        // Every later read gets this tx, so all sections are read at serializable isolation and
        // committed together.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var customer = await Customer(id, access, tx, ct);
        if (!money)
        {
            await tx.CommitAsync(ct);
            return new { customer, account = false, today };
        }
        var risk = await CustomerRiskReader.Read(connection, tx, company, id, timeout, ct);
        // Every query gets the @company, @id and @today parameters, whether or not its text uses
        // them.
        async Task<List<Dictionary<string, object?>>> sql(string text) => await SqlRowReader.Read(connection, tx, text, timeout, ct, ("@company", company), ("@id", id), ("@today", today));
        // A null date falls back to today, just as Decimal falls back to 0 and Text to an empty
        // string.
        DateTime Day(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v ? Convert.ToDateTime(v) : today;
        var movements = await sql("SELECT ID id,Tarih date,No number,Turu type,Aciklama description,Vade due,Borc debit,Alacak credit FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id ORDER BY ID");
        // Each movement's description is the MovementName of its type code, a space, then the
        // stored description.
        var account = CustomerInspectionRules.Calculate(movements.Select(r => new CustomerInspectionMovement(Convert.ToInt32(r["id"]), Day(r, "date"), Text(r, "number"), CustomerInspectionRules.MovementName(Convert.ToInt32(r["type"])) + " " + Text(r, "description"), Day(r, "due"), Decimal(r, "debit"), Decimal(r, "credit"))), today);
        // Return lines (ST.Turu 3) are subtracted. The date range covers the calendar year of
        // @today: DATEDIFF(year,0,@today) counts years from the base date, so the bounds are 1
        // January of that year (inclusive) and 1 January of the next year (exclusive).
        var monthly = await sql("""
SELECT MONTH(ST.Tarih) month,SUM(CASE WHEN ST.Turu<>3 THEN ST.Net ELSE -ST.Net END) amount
FROM dbo.BelgeDetaylari ST JOIN dbo.Belgeler B ON ST.BelgeId=B.BelgeId AND ST.SirketKodu=B.SirketKodu
JOIN dbo.Cariler C ON C.CariId=B.CariId AND C.SirketKodu=B.SirketKodu
JOIN dbo.Malzemeler M ON M.MalzemeId=ST.MalzemeId AND M.SirketKodu=ST.SirketKodu
WHERE B.SirketKodu=@company AND C.CariId=@id AND B.Durumu=0 AND B.Turu IN(8,3,7)
AND ST.Tarih>=DATEADD(year,DATEDIFF(year,0,@today),0) AND ST.Tarih<DATEADD(year,DATEDIFF(year,0,@today)+1,0)
GROUP BY MONTH(ST.Tarih) ORDER BY MONTH(ST.Tarih)
""");
        // Months with no rows get 0, so turnover always has 12 entries, and total is their sum.
        var turnover = Enumerable.Range(1, 12).Select(month => new { month, amount = monthly.Where(r => Convert.ToInt32(r["month"]) == month).Sum(r => Decimal(r, "amount")) }).ToArray();
        var checks = await sql("SELECT Id id,Vade due,SeriNo serial,Banka bank,Tutar amount,BorcluAdi debtor,Durumu status FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5) ORDER BY Vade,Id");
        var notes = await sql("SELECT Id id,Vade due,SeriNo serial,Tutar amount,BorcluAdi debtor,Durumu status FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7) ORDER BY Vade,Id");
        // The numeric status is replaced in place by the InstrumentStatus result for both checks
        // and notes.
        foreach (var row in checks.Concat(notes))
            row["status"] = CustomerInspectionRules.InstrumentStatus(Convert.ToInt32(row["status"]));
        // Open orders (Durumu 0) become label 1 events. Start and end share one timestamp, and
        // Tarih is used when EklemeZamani is null.
        var events = await sql("""
SELECT SiparisId id,COALESCE(EklemeZamani,Tarih) start,COALESCE(EklemeZamani,Tarih) [end],N'Sipariş Alındı.No:'+COALESCE(CONVERT(nvarchar(max),No),N'') subject,1 label,
(SELECT Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) location,
N'Açıklaması : '+COALESCE(CONVERT(nvarchar(max),Aciklama),N'') description,GenelToplam amount,Net net,MobilSistemeGelisTarihi sentAt
FROM dbo.Siparisler WHERE SirketKodu=@company AND CariId=@id AND Durumu=0
""");
        // orderCount is taken before any mobile or appended rows are added, so it counts orders
        // only.
        int orderCount = events.Count, visitCount = 0, collectionCount = 0;
        var warnings = new List<string>();
        foreach (string kind in new[] { "visit", "collection" })
        {
            string name = kind == "visit" ? "ST_TABLO_ZIYARET" : "ST_TABLO_TAHSILATFIS";
            // OBJECT_ID gives NULL when the table is absent, so the section is skipped with a
            // warning instead of failing the query.
            var exists = await sql($"SELECT OBJECT_ID(N'dbo.{name}',N'U') id");
            if (exists[0]["id"] == null) { warnings.Add((kind == "visit" ? "Mobil ziyaret" : "Mobil tahsilat") + " tablosu bulunamadı; bu bölüm okunamadı."); continue; }
            var sharedCodes = await sql("SELECT COUNT(*) n FROM dbo.Cariler other WHERE other.SirketKodu<>@company AND other.Kodu IN(SELECT Kodu FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id)");
            // Visit rows are matched only by CARIKOD. The visit section is skipped when any card
            // of another company has this customer's code. Collection rows are limited by
            // MobileCollectionCompany.Predicate instead.
            if (kind == "visit" && Convert.ToInt32(sharedCodes[0]["n"]) > 0) { warnings.Add("Mobil " + (kind == "visit" ? "ziyaret" : "tahsilat") + " kayıtlarında şirket alanı yok ve cari kodu şirketler arasında ortak; şirket kapsamı belirlenemediği için bölüm okunamadı."); continue; }
            var rows = await CustomerActivityReader.ReadOptional(connection, tx, company, id, timeout,
                kind == "visit" ? "Mobil ziyaret" : "Mobil tahsilat",
                kind == "visit"
                    ? """
SELECT ZIYARETZAMAN start,ZIYARETZAMAN [end],N'Ziyaret : '+COALESCE(CONVERT(nvarchar(max),SIPARISALMAMANEDEN),N'') subject,2 label,
(SELECT Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) location,
COALESCE(CONVERT(nvarchar(max),SIPARISALMAMANEDEN),N'')+N' Açıklaması :'+COALESCE(CONVERT(nvarchar(max),ACIKLAMA),N'') description
FROM dbo.ST_TABLO_ZIYARET WHERE CARIKOD IN(SELECT Kodu FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id)
"""
                    : "SELECT MOBILKAYITZAMAN start,MOBILKAYITZAMAN [end],N'Tahsilat Yapıldı.No:'+COALESCE(CONVERT(nvarchar(max),FISNO),N'') subject,3 label,\r\n(SELECT Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) location,\r\nN'Açıklaması : '+COALESCE(CONVERT(nvarchar(max),ACIKLAMA),N'') description,TOPLAM amount,AKTARIMZAMAN sentAt\r\nFROM dbo.ST_TABLO_TAHSILATFIS f WHERE " + MobileCollectionCompany.Predicate("f", "@company", "dbo.") + " AND DURUMU=1 AND CARIKOD IN(SELECT Kodu FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id)",
                warnings, ct);
            // The counts come from the rows ReadOptional returned, which also receives the
            // warnings list.
            if (kind == "visit") visitCount = rows.Count; else collectionCount = rows.Count;
            events.AddRange(rows);
        }
        // Rows appended here are not included in visitCount or collectionCount.
        await CustomerActivityReader.Append(connection, tx, company, id, timeout, events, warnings, ct);
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        for (int i = 0; i < events.Count; i++)
        {
            // Ids are renumbered 1..n in final list order, replacing the order ids read earlier.
            var row = events[i]; row["id"] = i + 1;
            string text = Text(row, "description");
            // Label 1 (orders) is labelled as the VAT-inclusive amount. Amounts use N2 in tr-TR,
            // so 1234.5 becomes "1.234,50".
            if (row.GetValueOrDefault("amount") is { } amount) text += (Convert.ToInt32(row["label"]) == 1 ? " Kdv Dahil Tutarı: " : " Toplam: ") + Convert.ToDecimal(amount).ToString("N2", culture);
            if (row.GetValueOrDefault("sentAt") is { } sent) text += " Gönderim Zamanı: " + Convert.ToDateTime(sent).ToString("g", culture);
            if (row.GetValueOrDefault("net") is { } net) text += " Net Tutarı: " + Convert.ToDecimal(net).ToString("N2", culture);
            row["description"] = text;
        }
        await tx.CommitAsync(ct);
        return new { customer, account = true, today, risk, moneyAccount = account, turnover, total = turnover.Sum(r => r.amount), checks, notes, events, counts = new { orderCount, visitCount, collectionCount }, warnings };
    }

    internal static decimal Decimal(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v ? Convert.ToDecimal(v) : 0m;
    internal static string Text(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
}
