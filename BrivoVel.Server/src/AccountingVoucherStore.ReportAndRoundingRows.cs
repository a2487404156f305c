/*
 * Builds accounting reports from voucher lines and loads vouchers for rounding, both through the
 * store's shared connection. Report opens a serializable transaction and stores it in the shared
 * transaction field so that Rows runs inside it. It then resolves the account plan, loads the
 * filtered lines and filters them again in memory against the user context. Finally it shapes the
 * lines per mode, and the field is cleared in finally. RoundingRows reads headers and lines under
 * UPDLOCK/HOLDLOCK and drops any voucher that has a line from another company or one the user
 * cannot see.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;

internal sealed partial class AccountingVoucherStore
{
    internal async Task<object> Report(AccountingReportFilter f, CancellationToken ct)
    {
        AccountingReportRules.Validate(f);
        // A hidden-only report needs CanHidden, and this is checked before any transaction is
        // opened.
        if (f.Visibility == "hidden" && !context.CanHidden) throw new ErpAccessDeniedException();
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // Rows reads this field, so it must be set before the first query; finally resets it
            // even when a query or rule throws.
            transaction = tx;
            // The project filter applies only when ProjectId is above zero, and it needs exactly
            // one active (Durumu=0) project of this company.
            if (f.ProjectId > 0 && (await Rows("SELECT Id FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company AND Durumu=0", ct, ("@id", f.ProjectId), ("@company", context.Company))).Count != 1) throw new ArgumentException("Seçilen proje bu şirkette aktif değil.");
            // An empty From selects every account. With a To value, codes are compared by string
            // with BETWEEN. With only From, it is a LIKE pattern, so "120%" selects 120 and its
            // sub-codes.
            var accountRows = await Rows(@"SELECT a.Id,a.Kod,a.Adi,a.NameEnglish,a.AnaHesap,a.OzelKodu,a.Aktif,
 CASE WHEN (@from=N'' OR @to<>N'' AND a.Kod BETWEEN @from AND @to OR @to=N'' AND a.Kod LIKE @from) THEN 1 ELSE 0 END Selected
FROM dbo.MuhasebeHesapPlani a WHERE a.SirketKodu=@company ORDER BY a.Kod,a.Id", ct,
                ("@company", context.Company), ("@from", f.CodeFrom), ("@to", f.CodeTo));
            // Excluded is a newline-separated list of codes; carriage returns are removed so CRLF
            // input splits the same way, and blank lines are dropped.
            var exclude = f.Excluded.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // An account counts as selected only when SQL flagged it and no excluded code matches
            // it through AccountingReportRules.Contains.
            var plan = accountRows.Select(a => new AccountingReportAccount(I(a, "Id"), S(a, "Kod"), S(a, "Adi"), S(a, "NameEnglish"),
                S(a, "AnaHesap"), S(a, "OzelKodu"), I(a, "Selected") == 1 && !exclude.Any(code => AccountingReportRules.Contains(code, S(a, "Kod"))), I(a, "Aktif"))).ToArray();
            var selected = plan.Where(a => a.Selected).ToArray();
            // Accounts under a selected parent are included by code, so sub-accounts are fetched
            // even when not selected themselves.
            var accountCodes = SqlXmlList.Serialize(plan.Where(a => selected.Any(parent => AccountingReportRules.Contains(parent.Code, a.Code))).Select(a => a.Id));
            // TOP(200001) fetches one row past the limit so that overflow can be detected. Ledger
            // mode drops the start bound and lets lines before From through the project test.
            // Analytic mode skips the account, status, closing-type and project conditions.
            var rows = await Rows($@"SELECT TOP(200001) d.*,f.No,f.Aciklama FisAciklama,f.Aciklama3 BelgeTuru,f.BolumKodu FisBolumKodu,f.GizliBelge FisGizliBelge,
  p.Kodu ProjeKodu,p.Adi ProjeAdi,m.Kodu MasrafMerkeziKodu,m.Adi MasrafMerkeziAdi,
  m.OzelKod1 MasrafMerkeziOzelKod1,m.OzelKod2 MasrafMerkeziOzelKod2,m.OzelKod3 MasrafMerkeziOzelKod3,
  c.MerkezBankasıKodu DovizTuruYazi,b.Adi Bolum
FROM dbo.MuhasebeFisDetaylari d
JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu
LEFT JOIN dbo.ProjeKodlari p ON p.Id=d.ProjeKoduId AND p.SirketKodu=d.SirketKodu
LEFT JOIN dbo.MasrafMerkezleri m ON m.Id=d.MasrafMerkeziId AND m.SirketKodu=d.SirketKodu
OUTER APPLY(SELECT TOP(1) MerkezBankasıKodu FROM dbo.Dovizturleri c WHERE c.DovizTuru=d.DovizTuru ORDER BY c.Id) c
LEFT JOIN dbo.Bolumler b ON b.BolumKodu=d.BolumKodu AND b.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND d.Tarih<=@end AND (@ledger=1 OR d.Tarih>=@start)
  AND (@analytic=1 OR d.HesapId IN(SELECT CONVERT(int,[value]) FROM {SqlXmlList.Rows("@accounts")}))
  AND (@allDepartments=1 OR ISNULL(d.BolumKodu,N'') IN(SELECT [value] FROM {SqlXmlList.Rows("@departments")}) AND ISNULL(f.BolumKodu,N'') IN(SELECT [value] FROM {SqlXmlList.Rows("@departments")}))
  AND (@canHidden=1 OR ISNULL(d.GizliBelge,0)=0 AND ISNULL(f.GizliBelge,0)=0)
  AND (@visibility=N'all' OR @visibility=N'normal' AND ISNULL(d.GizliBelge,0)=0 OR @visibility=N'hidden' AND (d.GizliBelge=1 OR @actual=1 AND d.GizliBelge IS NULL))
  AND (@analytic=1 OR d.Durumu=0 AND (@excludeClosing=0 OR d.Turu IN(1,2,3,4,90)))
  AND (@analytic=1 OR @project=0 OR @ledger=1 AND d.Tarih<@start OR d.ProjeKoduId=@project)
ORDER BY d.Tarih,f.No,d.Id", ct, ("@company", context.Company), ("@start", f.From.Date), ("@end", AccountingReportRules.End(f)),
           ("@ledger", f.Mode == "ledger"), ("@analytic", f.Mode == "analytic"), ("@accounts", accountCodes),
           ("@allDepartments", context.Access.Unrestricted), ("@departments", SqlXmlList.Serialize(context.Access.Departments)),
           ("@canHidden", context.CanHidden), ("@visibility", f.Visibility), ("@actual", context.TriState), ("@excludeClosing", f.ExcludeClosing), ("@project", f.ProjectId));
            // A 200,001st row means the result was cut, so the request fails with 409 instead of
            // returning partial totals.
            if (rows.Count > 200000) throw new CardRuleException("Rapor 200.000 kaynak hareketi aşıyor. Tarih/kod kapsamını daraltın; kısmi toplam gösterilmedi.", 409);
            // The context rules are checked again per row, on top of the SQL filter. A row must
            // pass both the voucher-header department and hidden checks and the requested
            // visibility.
            rows = rows.Where(r => context.Visible(r) && context.Department(r["FisBolumKodu"]) && (context.CanHidden || r["FisGizliBelge"] is not true)).Where(r => f.Visibility == "all" || (f.Visibility == "normal" ? r["GizliBelge"] is not true : r["GizliBelge"] is true || context.TriState && r["GizliBelge"] == null)).ToList();
            List<Dictionary<string, object?>> result;
            if (f.Mode == "analytic")
            {
                // Lines whose account is missing from the plan get empty account code, name and
                // main code.
                var by = plan.ToDictionary(a => a.Id);
                result = new();
                // Only lines whose department joined to a Bolumler row are reported.
                foreach (var r in rows.Where(r => r["Bolum"] != null))
                {
                    by.TryGetValue(I(r, "HesapId"), out var account);
                    var x = new Dictionary<string, object?>();
                    // Copies a fixed column list; a column absent from the row becomes null.
                    foreach (var y in new[] { "Id", "Aciklama", "Alacak", "BolumKodu", "Borc", "HesapId", "No", "FisAciklama", "GirisCikisKodu", "KarsiHesap", "Durumu", "KayitTarihi", "Aciklama2", "Aciklama3", "Aciklama4", "SirketKodu", "Tarih", "Turu", "Tutar", "Bolum", "FisId", "ProjeKodu", "ProjeAdi", "MasrafMerkeziKodu", "MasrafMerkeziAdi", "MasrafMerkeziOzelKod1", "MasrafMerkeziOzelKod2", "MasrafMerkeziOzelKod3", "DovizKuru", "DovizTutari" }) x[y] = r.GetValueOrDefault(y);
                    // Type 90 and 99 get fixed opening and closing labels; other types come from
                    // the Types map, or an empty string if unknown.
                    var d = (DateTime)r["Tarih"]!; x["Ay"] = d.Month; x["Yil"] = d.Year; x["KebirKodu"] = account?.Main ?? ""; x["HesapKodu"] = account?.Code ?? ""; x["HesapAdi"] = account?.Name ?? ""; x["DovizTuru"] = r["DovizTuruYazi"]; x["FisTuru"] = I(r,"Turu") == 90 ? "Açılış Fişi" : I(r,"Turu") == 99 ? "Kapanış Fişi" : AccountingVoucherRules.Types.GetValueOrDefault(I(r,"Turu"),""); result.Add(x);
                }
            }
            else
            {
                // A null Durumu becomes -1 so it cannot match a real status.
                var by = rows.Select(r => new AccountingReportMovement(I(r,"Id"),I(r,"HesapId"),(DateTime)r["Tarih"]!,I(r,"Turu"),r["Durumu"] == null ? -1 : I(r,"Durumu"),N(r,"Borc"),N(r,"Alacak"),N(r,"DovizTutari"),I(r,"DovizTuru"),S(r,"DovizTuruYazi"),I(r,"ProjeKoduId"),S(r,"ProjeKodu"),S(r,"ProjeAdi"),S(r,"No"),S(r,"Aciklama"),S(r,"BelgeTuru"),I(r,"FisId"))).ToArray();
                result = f.Mode == "trial" ? AccountingReportRules.Trial(plan,by,f) : AccountingReportRules.Ledger(plan,by,f);
            }
            await tx.CommitAsync(ct);
            // The rows are passed through Exact. The mixed flag is true when any row reports its
            // account currency as "Karma".
            return new { mode = f.Mode, rows = result.Select(Exact), scope = context.Scope, filter = f, mixed = result.Any(r => S(r, "HesapDovizTuru") == "Karma") };
        }
        finally { transaction = null; }
    }

    async Task<(List<Dictionary<string, object?>> Headers, List<Dictionary<string, object?>> Lines)> RoundingRows(AccountingTransferFilter f, CancellationToken ct)
    {
        // The upper bound is the start of the day after To, excluded, so every time on the To day
        // is included.
        var headers = await Rows("SELECT * FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<@to ORDER BY Tarih,Id", ct, ("@company", context.Company), ("@from", f.From.Date), ("@to", f.To.Date.AddDays(1)));
        headers = headers.Where(context.Visible).ToList();
        // The limit counts only visible vouchers, since hidden ones were removed just above.
        if (headers.Count > 10000) throw new CardRuleException("10.000 fiş sınırı aşıldı. Tarih aralığını daraltın.", 409);
        // Voucher ids are sent as a JSON array and expanded by OPENJSON. The left join keeps lines
        // whose account is not in the plan, with a null HesapKodu.
        var lines = await Rows("SELECT d.*,a.Kod HesapKodu FROM dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu WHERE d.FisId IN(SELECT CONVERT(int,value) FROM OPENJSON(@ids)) ORDER BY d.Id", ct, ("@ids", JsonSerializer.Serialize(headers.Select(h => I(h,"Id")))));
        // A voucher with any line from another company or not visible to the user is skipped as a whole.
        var blocked = lines.Where(d => S(d,"SirketKodu") != context.Company || !context.Visible(d)).Select(d => I(d,"FisId")).ToHashSet();
        headers = headers.Where(h => !blocked.Contains(I(h,"Id"))).ToList();
        // The allowed set is rebuilt from the remaining headers so that lines of skipped vouchers
        // are dropped as well.
        var allowed = headers.Select(h => I(h,"Id")).ToHashSet();
        return (headers, lines.Where(d => allowed.Contains(I(d,"FisId"))).ToList());
    }
}
