/*
 * Serves paged grid data for cash cards and for one card's movements. Command builds the shared
 * command with company, paging and search parameters. Scope adds parameterized authority
 * conditions for non-admin users. The two field maps whitelist sort columns and describe the
 * filterable fields for GridSqlFilters.Build. Cards and Movements each send one multi-statement
 * batch that stages rows in temp tables and then read its result sets in order: Movements reads a
 * totals row first, both read a row count, and Items turns the final page into dictionaries.
 */
using System.Data.Common;
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CashReadStore
{
    private readonly SqlConnection
        connection;

    private readonly CashWriteContext
        context;

    private readonly int
        timeout;

    public CashReadStore(SqlConnection connection, CashWriteContext context, int timeout)
    {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
    }

    private string Scope(SqlCommand
            q,
        string
            field,
        IReadOnlyList<string>
            values,
        string prefix,
        bool
            empty =
                true)
    {
        if (values.Count > 500)
            throw new
                ErpAccessDeniedException();

        string[] items = values.Select((s, i) =>
                                  {
                                      string p = "@" + prefix + i;
                                      q.Parameters.AddWithValue(p, s);

                                      return p;
                                  })
                              .ToArray();

        return "(" + (empty ? field + " IS NULL OR " + field + "=N'' OR " : "") + (items.Length == 0 ? "1=0" : field + " IN(" + string.Join(',', items) + ")") + ")";
    }

    private SqlCommand Command(CashGridRequest
        input)
    {
        input.Validate();

        var q = new SqlCommand
        {
            Connection =
                connection,

            CommandTimeout
                = timeout
        };

        q.Parameters.AddWithValue("@company", context.Company);

        q.Parameters.AddWithValue("@skip",
                                  (input.Page - 1) * input.PageSize);

        q.Parameters.AddWithValue("@take",
                                  input.PageSize);

        q.Parameters.AddWithValue("@search",
                                  input.Search ?? "");

        return q;
    }

    /// <summary>
    /// Parsed from name:type pairs. The sort name is interpolated into ORDER BY only after it is
    /// found among these keys, and the map is also the field schema GridSqlFilters.Build receives.
    /// </summary>
    private static readonly Dictionary<string, string>
        CardFields =
            "id:number,code:text,name:text,currency:text,currencyId:number,balance:number,tryBalance:number,active:boolean,department:text,specialCode:text,authorityCode:text,accountingCode:text,lockDate:date"
                .Split(',')
                .Select(s => s.Split(':'))
                .ToDictionary(
                    s => s[0],
                    s => s[1]);

    private static readonly Dictionary<string, string>
        MovementFields =
            "id:number,date:date,number:text,type:number,typeName:text,description:text,debit:number,credit:number,balance:number,tryBalance:number,total:number,rate:number,currencyTotal:number,currency:text,documentNumber:text,customerCode:text,customerName:text,department:text,accounted:boolean,hidden:boolean,createdBy:text,createdAt:date,modifiedBy:text,modifiedAt:date,status:number,approved:boolean,converted:boolean,extraDescription:text,specialCode:text,statusName:text,projectCode:text,projectName:text,dueDate:date"
                .Split(',')
                .Select(s => s.Split(':'))
                .ToDictionary(
                    s => s[0],
                    s => s[1]);

    /// <summary>
    /// Reads every remaining row of the current result set, keyed by column alias. Database nulls
    /// become null values despite the non-nullable dictionary type.
    /// </summary>
    private static async Task<List<Dictionary<string, object>>> Items(SqlDataReader r, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object>>();

        while (await r.ReadAsync(ct))
        {
            var row = new Dictionary<string, object>();

            for (int i = 0; i < r.FieldCount; i++)
                row[r.GetName(i)] = r.IsDBNull(i) ? null! : r.GetValue(i);

            rows.Add(row);
        }

        return rows;
    }

    internal async Task<CashReadPage> Cards(CashGridRequest input, CancellationToken ct)
    {
        using var q = Command(input);

        string
            sort =
                input.Sort ??
                "code";

        if (!CardFields.ContainsKey(sort))
            throw new ArgumentException("Kasa sıralaması geçersiz.");

        // Admins see every card of the company. Other users see cards whose authority code is
        // empty or among their codes.
        string authority = context.Admin
                               ? "1=1"
                               : Scope(q, "k.YetkiKodu", context.Codes, "cash");

        string filter =
            GridSqlFilters.Build(
                input.Filters,
                q,
                CardFields);

        // Any status other than "active" or "passive" returns cards in both states.
        string
            status =
                input.Status == "active"
                    ? "active=1"
                    : input.Status == "passive"
                        ? "active=0"
                        : "1=1";

        // Each card's balance is the sum of debit minus credit over its movements. The tryBalance
        // column passes the movement's currency, then the card's, then 1 to
        // CashBalanceSql.TryAmount. MAX yields one currency code per id, and a missing code
        // becomes an empty string. SELECT INTO returns no result set, so the first set is the
        // count. Id breaks ties so pages stay stable.
        q.CommandText = $"SELECT k.ID id,k.KasaKodu code,k.Adi name,k.Aktif active,k.BolumKodu department,k.OzelKodu specialCode,k.YetkiKodu authorityCode,k.MuhasebeKodu accountingCode,k.KilitTarihi lockDate,k.DovizTuru currencyId,\r\nCOALESCE((SELECT MAX(d.[MerkezBankasıKodu]) FROM dbo.Dovizturleri d WHERE d.DovizTuru=k.DovizTuru),N'') currency,COALESCE(m.balance,0) balance,COALESCE(m.tryBalance,0) tryBalance INTO #cards\r\nFROM dbo.KasaKartlari k OUTER APPLY(SELECT SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) balance,SUM({
                CashBalanceSql.TryAmount("COALESCE(h.DovizTuru,rateCard.DovizTuru,1)")
            }) tryBalance FROM dbo.KasaFisleri h JOIN dbo.KasaKartlari rateCard ON rateCard.ID=h.KasaId AND rateCard.SirketKodu=@company WHERE h.KasaId=k.ID AND h.SirketKodu=@company)m\r\nWHERE k.SirketKodu=@company AND {authority};\r\nSELECT * INTO #filtered FROM #cards WHERE {filter} AND {status} AND (@search=N'' OR CHARINDEX(@search,code)>0 OR CHARINDEX(@search,name)>0);\r\nSELECT COUNT(*) FROM #filtered;\r\nSELECT * FROM #filtered ORDER BY [{sort}] {(input.Descending ? "DESC" : "ASC")}{(sort == "id" ? "" : ",id")} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";

        await using var r =
            await q.ExecuteReaderAsync(ct);

        // The first result set holds the filtered row count; NextResultAsync then moves to the
        // page rows.
        await r.ReadAsync(ct);

        int count = r.GetInt32(0);

        await r.NextResultAsync(ct);

        // Cards carry no totals, so all six are zero.
        return new(
            await Items(r, ct),
            count,
            0,
            0,
            0,
            0,
            0,
            0);
    }

    internal async Task<CashReadPage> Movements(int cashId, DateTime? start, DateTime? end, CashGridRequest input, CancellationToken ct)
    {
        // Comparisons with a null date are false, so start after end is rejected only when both
        // bounds are given; either bound may be omitted.
        if (start > end ||
            start < new DateTime(1753, 1, 1) ||
            end < new DateTime(1753, 1, 1) ||
            end?.Year >= 9999)
            throw new ArgumentException("Tarih aralığı geçersiz.");

        using var q = Command(input);

        q.Parameters.AddWithValue("@cash", cashId);

        string authority = context.Admin
                               ? "1=1"
                               : Scope(q, "k.YetkiKodu", context.Codes, "cash");

        // The first query fetches the card's currency id. No row means the card is missing,
        // belongs to another company or is outside the user's authority, and each of these is
        // reported as access denied. The parameters stay on the command for the main batch.
        q.CommandText = "SELECT DovizTuru FROM dbo.KasaKartlari k WHERE k.ID=@cash AND k.SirketKodu=@company AND " + authority;

        object?
            rate =
                await q.ExecuteScalarAsync(ct) ??
                throw new ErpAccessDeniedException();

        // A card without a currency id is treated as currency 1.
        q.Parameters.AddWithValue(
            "@currency",
            rate is DBNull
                ? 1
                : rate);

        q.Parameters.AddWithValue("@start", start?.Date ?? new(1753, 1, 1));

        // The end bound is exclusive at midnight after the end day, so movements at any time on
        // that day are included. Without bounds the range runs from the datetime minimum to the
        // last day of year 9999.
        q.Parameters.AddWithValue("@until", end?.Date.AddDays(1) ?? new(9999, 12, 31));

        // For non-admin users, movements without a department or with one missing from Bolumler
        // are excluded, while movements without a customer still pass, because the unmatched join
        // leaves c.YetkiKodu null. Admins see every movement of the desk, as in the card balance.
        string department = context.Admin
                                ? "1=1"
                                : Scope(q, "h.BolumKodu", context.Departments, "dept", false) + " AND " + Scope(q, "c.YetkiKodu", context.Codes, "customer") + " AND EXISTS(SELECT 1 FROM dbo.Bolumler b WHERE b.BolumKodu=h.BolumKodu AND b.SirketKodu=@company)";

        string
            sort =
                input.Sort ??
                "date";

        if (!MovementFields.ContainsKey(sort))
            throw new ArgumentException("Hareket sıralaması geçersiz.");

        string filter =
            GridSqlFilters.Build(
                input.Filters,
                q,
                MovementFields);

        // Builds one WHEN branch per configured document type and doubles single quotes so each
        // name stays a valid SQL literal. CASE takes the first matching branch, so these branches
        // take precedence over the fixed names for 20, 38 and 85.
        string
            types =
                string.Join(
                                  ' ',
                                  CashDocumentRules.Types
                                                   .Select(t
                                                               => $"WHEN {t} THEN N'{CashRules.TypeName(t).Replace("'", "''")}'"));

        // #movements holds every movement up to @until, including those before @start. The running
        // balances in #running therefore start from the first movement and ignore the grid filter
        // and search. With a net of +100 before start and +50 within range, opening is 100, debit
        // is 50, closing is 150, and the in-range row shows a balance of 150. Only #filtered drops
        // rows before @start.
        q.CommandText = $"SELECT h.ID id,h.Tarih date,h.No number,h.Turu type,CASE h.Turu {types} WHEN 20 THEN N'Perakende Tahsilat Girişi' WHEN 38 THEN N'Dekont Fişi' WHEN 85 THEN N'Kur Farkı Fişi' ELSE CONCAT(N'İşlem #',h.Turu) END typeName,\r\nh.Aciklama description,COALESCE(h.Borc,0) debit,COALESCE(h.Alacak,0) credit,h.Toplam total,h.DovizKuru rate,h.DovizToplami currencyTotal,h.Durumu status,h.Muhasebelesti accounted,h.GizliBelge hidden,h.Onaylandi approved,h.KurFarkinaDonustu converted,h.DekontId dekontId,\r\nh.Ozelkod specialCode,CASE h.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END statusName,p.Kodu projectCode,p.Adi projectName,h.VadeTarihi dueDate,\r\nh.BolumKodu department,h.BelgeNo documentNumber,c.Kodu customerCode,c.Adi customerName,h.EkAciklama extraDescription,h.EkleyenKullaniciAdiSoyadi createdBy,h.EklemeZamani createdAt,h.DuzeltenKullaniciAdiSoyadi modifiedBy,h.DuzeltmeZamani modifiedAt,\r\nCOALESCE((SELECT MAX(d.[MerkezBankasıKodu]) FROM dbo.Dovizturleri d WHERE d.DovizTuru=COALESCE(h.DovizTuru,@currency)),N'') currency,\r\n{
            CashBalanceSql.TryAmount("COALESCE(h.DovizTuru,@currency)")
        } tryAmount\r\nINTO #movements FROM dbo.KasaFisleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company LEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=@company\r\nWHERE h.SirketKodu=@company AND h.KasaId=@cash AND h.Tarih<@until AND {department};\r\nSELECT *,SUM(debit-credit) OVER(ORDER BY date,id ROWS UNBOUNDED PRECEDING) balance,SUM(tryAmount) OVER(ORDER BY date,id ROWS UNBOUNDED PRECEDING) tryBalance INTO #running FROM #movements;\r\nSELECT COALESCE(SUM(CASE WHEN date<@start THEN debit-credit ELSE 0 END),0) opening,COALESCE(SUM(CASE WHEN date<@start THEN tryAmount ELSE 0 END),0) openingTry,\r\nCOALESCE(SUM(CASE WHEN date>=@start THEN debit ELSE 0 END),0) debit,COALESCE(SUM(CASE WHEN date>=@start THEN credit ELSE 0 END),0) credit,COALESCE(SUM(debit-credit),0) closing,COALESCE(SUM(tryAmount),0) closingTry FROM #movements;\r\nSELECT * INTO #filtered FROM #running WHERE date>=@start AND {filter} AND (@search=N'' OR CHARINDEX(@search,number)>0 OR CHARINDEX(@search,description)>0 OR CHARINDEX(@search,customerName)>0 OR CHARINDEX(@search,typeName)>0);\r\nSELECT COUNT(*) FROM #filtered;\r\nSELECT * FROM #filtered ORDER BY [{sort}] {(input.Descending ? "DESC" : "ASC")}{(sort == "id" ? "" : ",id")} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";

        await using var r =
            await q.ExecuteReaderAsync(ct);

        // Result sets arrive as totals, then count, then page. COALESCE turns each total into zero
        // when no movements match.
        await r.ReadAsync(ct);

        decimal
            opening =
                r.GetDecimal(0),
            openingTry =
                r.GetDecimal(1),
            debit =
                r.GetDecimal(2),
            credit =
                r.GetDecimal(3),
            closing =
                r.GetDecimal(4),
            closingTry =
                r.GetDecimal(5);

        await r.NextResultAsync(ct);
        await r.ReadAsync(ct);

        int count = r.GetInt32(0);

        await r.NextResultAsync(ct);

        return new(
            await Items(r, ct),
            count,
            opening,
            openingTry,
            debit,
            credit,
            closing,
            closingTry);
    }
}
