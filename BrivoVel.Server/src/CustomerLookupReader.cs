/*
 * Builds parameterized card queries for one company. CustomerListSqlFilters turns a validated type
 * filter into a predicate on Turu. ReadCards searches cards under SqlAccessScope and reads them
 * through MaterialService.Read. Read builds its own access conditions, picks cards in a TOP(101)
 * CTE, then joins the salesperson and, on request, balance and last-document summaries through
 * OUTER APPLY. Rows come back as dictionaries keyed by column alias, with DBNull as null. Demo
 * returns one fixed sample row.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CustomerListSqlFilters
{
    internal static string TypeCondition(SqlCommand command, string type)
    {
        if (!CustomerListFilters.IsValid(type))
            throw new ArgumentException("Cari tür filtresi geçersiz.");
        if (type == "all") return "1=1";
        if (type == "standard") return "Turu NOT IN (" + string.Join(',', CustomerListFilters.StandardExcluded) + ")";
        if (type == "with-lawyer") return "Turu IN (" + string.Join(',', CustomerListFilters.WithLawyerTypes) + ")";
        command.Parameters.Add("@type", SqlDbType.SmallInt).Value = short.Parse(type);
        return "Turu=@type";
    }
}

// Cari arama ve doldurma: görünüm kapsamı ve en çok 101 satırlık okuma.
internal static class CustomerLookupReader
{
    internal static async Task<List<Dictionary<string, object?>>> ReadCards(
        SqlConnection connection, string company, CustomerAccess access, string search, int timeout, CancellationToken ct, bool existingCustomers = false)
    {
        // The 100-character limit matches the NVarChar(100) size of @search.
        if (search.Length > 100) throw new ArgumentException("Cari araması en fazla 100 karakter olabilir.");
        await using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        string where = SqlAccessScope.Customer(command, access, "c");
        // existingCustomers keeps cards whose PotansiyelMusteri is null or 0 and sorts by name
        // instead of code. CariId breaks ties so the order is stable. An empty search matches
        // every card.
        command.CommandText = "SELECT c.CariId id,c.Kodu code,c.Adi name,c.Il city,c.Ilce district FROM dbo.Cariler c WHERE c.SirketKodu=@company AND "
            + where + (existingCustomers ? " AND (c.PotansiyelMusteri IS NULL OR c.PotansiyelMusteri=0)" : "")
            + " AND (@search=N'' OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),c.Adi))>0) ORDER BY " + (existingCustomers ? "c.Adi" : "c.Kodu") + ",c.CariId";
        command.Parameters.Add("@company", SqlDbType.VarChar, 100).Value = company;
        command.Parameters.Add("@search", SqlDbType.NVarChar, 100).Value = search;
        return await MaterialService.Read(command, ct);
    }

    internal static object[] Demo() => [new
    {
        id = 1, code = "DEMO001", name = "Örnek cari", district = 7,
        salesperson = "Örnek temsilci", city = "Antalya", town = "Muratpaşa",
        balance = 1200m, lastVoucher = new DateTime(2026, 10, 1), lastVoucherAmount = 1500m,
        lastSettlement = new DateTime(2026, 10, 2), lastSettlementAmount = 300m
    }];

    internal static async Task<List<Dictionary<string, object?>>> Read(
        SqlConnection connection, string company, CustomerAccess access, string search, int timeout, CancellationToken ct,
        bool includeUntypedCustomers = false, bool includeFinancial = true, bool requireExplicitActive = false)
    {
        await using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        command.Parameters.Add("@company", SqlDbType.VarChar, 100).Value = company;
        command.Parameters.Add("@search", SqlDbType.NVarChar, 100).Value = search;
        // A null Aktif counts as active. requireExplicitActive adds Aktif=1, which drops those
        // null rows.
        var conditions = new List<string> {
            "c.SirketKodu=@company","(c.Aktif IS NULL OR c.Aktif=1)","(@search=N'' OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),c.Adi))>0)" };
        if (requireExplicitActive) conditions.Add("c.Aktif=1");
        if (!access.Unrestricted)
        {
            // Blank or null field values always pass. Departments ["A","B"] gives "(c.[BolumKodu]
            // IS NULL OR c.[BolumKodu]='' OR c.[BolumKodu] IN (@dept0,@dept1))", and an empty list
            // leaves only the blank test.
            string List(string field, IReadOnlyList<string> values, string prefix)
            {
                // 500'den fazla yetki değeri erişim reddi sayılır.
                if (values.Count > 500) throw new ErpAccessDeniedException();
                var names = values.Select((value, i) => { string n = "@" + prefix + i; command.Parameters.Add(n, SqlDbType.NVarChar, 200).Value = value; return n; });
                // names is lazy, so the parameters are added when string.Join enumerates it. A
                // second enumeration would add the same names again.
                string inside = string.Join(',', names);
                return $"(c.[{field}] IS NULL OR c.[{field}]=''" + (inside.Length > 0 ? $" OR c.[{field}] IN ({inside})" : "") + ")";
            }
            conditions.Add(List("BolumKodu", access.Departments, "dept"));
            conditions.Add(List("YetkiKodu", access.Codes, "code"));
            for (int i = 0; i < access.HiddenTypes.Count; i++)
            {
                string p = "@type" + i;
                command.Parameters.Add(p, SqlDbType.SmallInt).Value = access.HiddenTypes[i];
                // NULL<>@p is not true in SQL, so cards with no type pass only when
                // includeUntypedCustomers is set.
                conditions.Add(includeUntypedCustomers ? $"(c.Turu IS NULL OR c.Turu<>{p})" : $"c.Turu<>{p}");
            }
        }
        // Balance is debit minus credit, and 0 when there are no movements. The last invoice is
        // the newest active document of type 7, 8 or 9. The last receipt is the newest movement of
        // the listed types, with its credit.
        string extra = includeFinancial ? ", COALESCE(b.balance,0) balance,f.Tarih lastInvoiceDate,f.GenelToplam lastInvoiceAmount,r.Tarih lastReceiptDate,r.Alacak lastReceiptAmount" : "";
        string apply = includeFinancial ? """

 OUTER APPLY(SELECT SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) balance FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=c.CariId)b
 OUTER APPLY(SELECT TOP(1) d.Tarih,d.GenelToplam FROM dbo.Belgeler d WHERE d.SirketKodu=@company AND d.CariId=c.CariId AND ISNULL(d.Durumu,0)=0 AND d.Turu IN(7,8,9) ORDER BY d.Tarih DESC,d.BelgeId DESC)f
 OUTER APPLY(SELECT TOP(1) h.Tarih,h.Alacak FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=c.CariId AND h.Turu IN(1,2,5,39,61,65,71,72,75) ORDER BY h.Tarih DESC,h.ID DESC)r
""" : "";
        // TOP(101) is applied in the CTE before the joins, so the APPLY subqueries run for at most
        // 101 cards. The outer ORDER BY sets the order of the final rows.
        command.CommandText = $"""
WITH cards AS (SELECT TOP(101) c.CariId,c.Kodu,c.Adi,c.Il,c.Ilce,c.PlasiyerId,c.GizliBelgeOndeger FROM dbo.Cariler c WHERE {string.Join(" AND ", conditions)} ORDER BY c.Kodu,c.CariId)
 SELECT c.CariId id,c.Kodu code,c.Adi name,c.Il city,c.Ilce district,c.PlasiyerId salespersonId,c.GizliBelgeOndeger hiddenDefault,p.Adi salesperson{extra}
 FROM cards c LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=@company
 {apply} ORDER BY c.Kodu,c.CariId
""";
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            // The keys are the column aliases, such as id, code and salesperson.
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
