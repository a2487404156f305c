/*
 * Routes a report print request to a provider chosen by module and type codes, and builds the cash
 * report itself when no other rule matches and the module is 4. Rules are tested top to bottom and
 * the first match wins, so specific module/type pairs sit above the broader module checks. The
 * transfer print and module 29 types 101/102 return before Demand runs, and every later branch
 * runs after it. On the cash path one SqlCommand is reused for two queries: the first checks the
 * selected cash accounts and the second reads their movements, then the rows are checked and
 * shaped into a single voucher row or into ReportPrintRules.Cash output.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    internal async Task<ReportDataSnapshot> Read(ReportPrintFilter input, CancellationToken ct)
    {
        // Only the snapshot from TransferPrint is returned; the voucher half of the tuple is
        // discarded.
        if (AccountingTransferPrint.IsMode(input.Module, input.Type))
        {
            var (voucher, snapshot) = await TransferPrint(input, ct);
            return snapshot;
        }
        // The pattern `is 101 or 102` applies to Type alone, so this matches module 29 with type
        // 101 or with type 102.
        if (input.Module == 29 && input.Type is 101 or 102)
            return await maintenance!.Print(input, ct);
        // The access object from Demand is passed to the warehouse, export, books-bank, customer
        // voucher, material, lot, company card and cash receipt providers, and it drives the
        // authorization scopes on the cash path.
        var access = await Demand(input, ct);
        // This is tested before the broader module 19 rule that goes to LotPrint.
        if (input.Module == 19 && input.Type == 7) return await WeighbridgePrint(input, ct);
        if (OperationalWorkOrderMode(input)) return await OperationalWorkOrderPrint(input, ct);
        // The mode is resolved before dispatch but is used only when the cash path builds its
        // result at the end.
        var mode = ReportDataCatalog.Mode(input.Module, input.Type);
        if (input.Module == 45) return await restaurant!.Snapshot(input, ct);
        // Type 203 is tested before the module 3 invoice (1, 2) and dispatch (3, 4) rules further
        // down.
        if (input.Module == 3 && input.Type == 203) return await InvoiceReports().Print(input, ct);
        if (input.Module == 26) return await SalesContractPrint(input, ct);
        if (input.Module == 30) return await SlaughterPrint(input, ct);
        if (input.Module == 24 && input.Type == 7) return await FinancePrint(input, ct);
        if (WarehousePrintMode(input)) return await WarehousePrint(input, access, ct);
        if (input.Module == 10) return await FixedAssetPrint(input, ct);
        // Module 9 types 6, 13 and 7 must stay above the plain module 9 rule, which takes every
        // other module 9 type.
        if (input.Module == 9 && input.Type is 6 or 13) return await WorkOrderPrint(input, ct);
        if (input.Module == 9 && input.Type == 7) return await productions!.Print(input, ct);
        if (input.Module == 9) return await production!.Print(input, catalog, ct);
        if (input.Module == 39) return await CooperativePrint(input, ct);
        if (input.Module == 18) return await PersonnelPrint(input, ct);
        // Module 11 types 7, 10 and 12 go to their own providers; any other module 11 type reaches
        // the accounting voucher rule below.
        if (input.Module == 11 && input.Type == 7) return await Statements().Read(input, ct);
        if (input.Module == 11 && input.Type == 10) return await BalancePlanReport(input, ct);
        if (input.Module == 11 && input.Type == 12) return await BalanceService().Print(BalancePrintInput(input), ct);
        if (input.Module == 7 && input.Type == 3) return await BankVouchers().VoucherPrint(input, ct);
        if (input.Module == 22) return await ExportPrint(input, access, ct);
        if (BooksBankMode(input.Module, input.Type)) return await BooksBank(input, access, ct);
        if (input.Module == 46) return await RiskAnalysis().Report(input, ct);
        if (CustomerGuideReportService.PrintMode(input.Module, input.Type) is not null)
            return (await GuideReports().Read(CustomerGuideReportService.Filter(input), ct)).Snapshot;
        if (input.Module == 2 && input.Type == 1)
            return await statements.Report(input, catalog, ct);
        if (input.Module == 2 && input.Type == 10)
            return await CustomerVoucherPrint(input, access, ct);
        if (input.Module == 2) return await Collection(input, ct);
        if (input.Module == 1) return await Materials(input, access, ct);
        if (input.Module == 19) return await LotPrint(input, access, ct);
        if (input.Module == 8) return await CompanyCardStatement(input, access, ct);
        if (input.Module == 3 && input.Type is 1 or 2) return await InvoicePrint(input, ct);
        if (input.Module == 3 && input.Type is 3 or 4) return await DispatchPrint(input, ct);
        if (input.Module == 14) return await QuotePrint(input, ct);
        if (input.Module == 5) return await OrderPrint(input, ct);
        if (input.Module == 11)
        {
            // "13-2-1" is used as the program code when InvoiceAccountingProgram yields null.
            var rows = await Accounting().PrintRows(input.DocumentId, ct, await InvoiceAccountingProgram(input, ct) ?? "13-2-1");
            return new ReportDataSnapshot("DataSetMuhasebe", "MuhasebeFisi", "XtraReportMuhasebeFisi", [catalog.Table("DataSetMuhasebe", "MuhasebeFisi", rows)]);
        }
        if (input.Module == 4 && input.Type is 3 or 4) return await CashReceipt(input, access, ct);
        // Past this point only module 4 requests remain, other than types 3 and 4.
        if (input.Module != 4) throw new CardRuleException("Rapor veri sağlayıcısı bulunamadı.");
        if (input.CashIds is not { Length: > 0 }) throw new ArgumentException("Yazdırılacak kasaları seçin.");
        if (input.Type == 2 && input.DocumentId <= 0) throw new ArgumentException("Yazdırılacak kasa fişini seçin.");
        // Parameters added for the account query (@company, @cashN and the cash code scope) stay
        // on the command and are referenced again by the movement query.
        await using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", db.SirketNo);
        // Duplicate ids are removed first. For example, [5,5,8] binds @cash0=5 and @cash1=8, so
        // ids.Length is 2.
        var ids = input.CashIds.Distinct().Select((id, i) => { var p = "@cash" + i; command.Parameters.AddWithValue(p, id); return p; }).ToArray();
        // CodeScope returns the authorization condition for k.YetkiKodu and adds its own
        // parameters to the same command.
        var cashScope = CodeScope(command, "k.YetkiKodu", access, "cashCode");
        command.CommandText = $"SELECT k.ID,k.KasaKodu,k.Adi,COALESCE(k.DovizTuru,1) Currency,COALESCE(d.MerkezBankasıKodu,N'') CurrencyName FROM dbo.KasaKartlari k LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=k.DovizTuru WHERE k.SirketKodu=@company AND k.ID IN({string.Join(',', ids)}) AND {cashScope} ORDER BY k.KasaKodu,k.ID";
        var accounts = new List<CashReportAccount>();
        // A null code or name becomes an empty string, and the SQL COALESCE makes currency 1 when
        // it is missing.
        await using (var reader = await command.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct)) accounts.Add(new(reader.GetInt32(0), reader.IsDBNull(1) ? "" : reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2), Convert.ToInt32(reader.GetValue(3)), reader.GetString(4)));
        // If any distinct id is not returned, whether it does not exist, belongs to another
        // company or is excluded by the code scope, the request is denied instead of reporting
        // only some accounts.
        if (accounts.Count != ids.Length) throw new ErpAccessDeniedException();
        // An unrestricted user passes null, so no department list is taken from access.
        var scope = CustomerFinancialReader.DepartmentScope(command, access.Unrestricted ? null : access.Departments);
        if (input.Departments is { Length: > 0 })
        {
            // The user-chosen departments further narrow h.BolumKodu on top of the access
            // department scope.
            var names = input.Departments.Distinct().Select((value, i) => { var p = "@dep" + i; command.Parameters.AddWithValue(p, value); return p; });
            scope += " AND h.BolumKodu IN(" + string.Join(',', names) + ")";
        }
        scope += " AND " + CodeScope(command, "cu.YetkiKodu", access, "customerCode");
        if (access.HiddenTypes.Count > 0)
        {
            // A hidden type list longer than 500 is denied outright before any parameters are
            // bound.
            if (access.HiddenTypes.Count > 500) throw new ErpAccessDeniedException();
            var types = access.HiddenTypes.Select((value, i) => { var p = "@hiddenType" + i; command.Parameters.AddWithValue(p, value); return p; });
            // Movements with no customer, or whose customer has no type, pass this filter.
            scope += " AND (cu.CariId IS NULL OR cu.Turu IS NULL OR cu.Turu NOT IN(" + string.Join(',', types) + "))";
        }
        var actual = await db.FiiliGercekBelgeYapisiAsync(ct);
        // "normal" keeps rows where GizliBelge is 0 or null. "hidden" keeps rows where it is 1,
        // and also null rows when FiiliGercekBelgeYapisiAsync returns true. Any other value adds
        // no filter.
        scope += input.Visibility switch { "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)", "hidden" => actual ? " AND (h.GizliBelge=1 OR h.GizliBelge IS NULL)" : " AND h.GizliBelge=1", _ => "" };
        // The cutoff comes from ReportPrintRules.End applied to To, so To must have a value here.
        command.Parameters.Add("@until", SqlDbType.DateTime2).Value = ReportPrintRules.End(input.To!.Value);
        command.Parameters.AddWithValue("@document", input.DocumentId);
        // When true, this disables the date cutoff in the query so a single voucher is found
        // whatever its date.
        command.Parameters.AddWithValue("@voucher", input.Type == 2);
        // TOP(50001) fetches one row past the 50,000 limit so the overflow can be detected below.
        // InvoiceType takes the linked document with the lowest BelgeId, and InvoiceCount counts
        // every link. @document=0 reads all movements.
        command.CommandText = $"""
SELECT TOP(50001) h.*,cu.Kodu CariKodu,cu.Adi CariAdi,d.MerkezBankasıKodu CurrencyName,p.Kodu ProjeKodu,p.Adi ProjeAdi,
  (SELECT TOP(1) b.Turu FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.KasaHareketId=h.ID ORDER BY b.BelgeId) InvoiceType,
  (SELECT COUNT(*) FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.KasaHareketId=h.ID) InvoiceCount
FROM dbo.KasaFisleri h LEFT JOIN dbo.Cariler cu ON cu.CariId=h.CariId AND cu.SirketKodu=@company
 LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru LEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=@company
WHERE h.SirketKodu=@company AND h.KasaId IN({string.Join(',', ids)}) AND (@voucher=1 OR h.Tarih<=@until) {scope}
 AND (@document=0 OR h.ID=@document) ORDER BY h.Tarih,h.ID
""";
        var raw = new List<Dictionary<string, object?>>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            // Because h.* returns whatever columns the table has, the required columns are checked
            // before any row is read, and the read aborts if one is missing.
            var known = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (new[] { "ID", "KasaId", "Tarih", "Borc", "Alacak", "Toplam", "DovizKuru", "DovizTuru", "Turu", "KurFarkinaDonustu", "ProjeId", "No", "Aciklama", "EkAciklama" }.Any(name => !known.Contains(name)))
                throw new CardRuleException("ERP kasa raporunun zorunlu alanları eksik; mali tutarlar varsayımla doldurulmadı.");
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // Each row is copied into a case-insensitive dictionary keyed by column name, with
                // DBNull stored as null.
                for (var index = 0; index < reader.FieldCount; index++) row[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
                raw.Add(row);
            }
        }
        // Getting 50,001 rows means the limit was passed, so the report fails instead of computing
        // a partial balance.
        if (raw.Count > 50000) throw new CardRuleException("Rapor 50.000 hareket sınırını aşıyor. Tarihi daraltın; kısmi bakiye hesaplanmadı.");
        // A movement linked to more than one document stops the report.
        if (raw.Any(row => Convert.ToInt32(row["InvoiceCount"], CultureInfo.InvariantCulture) > 1))
            throw new CardRuleException("Bir kasa hareketi birden çok faturaya bağlı. Yinelenen mali rapor üretilmedi; kayıt ilişkilerini kontrol edin.");
        // Voucher mode needs exactly one row; zero rows, such as a voucher filtered out by scope,
        // count as access denied.
        if (input.Type == 2 && raw.Count != 1) throw new ErpAccessDeniedException();
        var movements = raw.Select(row =>
        {
            int Int(string name) => Convert.ToInt32(row[name], CultureInfo.InvariantCulture);
            decimal Dec(string name) => Convert.ToDecimal(row[name], CultureInfo.InvariantCulture);
            return new CashReportMovement(
                Int("ID"), Int("KasaId"), (DateTime)row["Tarih"]!, Dec("Borc"), Dec("Alacak"), Dec("Toplam"), Dec("DovizKuru"), Int("DovizTuru"),
                Int("Turu"), row.GetValueOrDefault("KurFarkinaDonustu") is true, row.GetValueOrDefault("ProjeId") is { } pr ? Convert.ToInt32(pr, CultureInfo.InvariantCulture) : null,
                new Dictionary<string, object?>
                {
                    ["FisTuru"] = TypeName(Int("Turu"), input.Type == 2 ? 0 : Int("InvoiceType")), ["Aciklama"] = row["Aciklama"], ["EkAciklama"] = row["EkAciklama"],
                    ["FisNo"] = row["No"], ["CariKodu"] = row["CariKodu"], ["CariAdi"] = row["CariAdi"], ["DovizTuru"] = row["CurrencyName"],
                    ["KasaDovizTurKodu"] = Int("DovizTuru"), ["ProjeKodu"] = row["ProjeKodu"], ["ProjeAdi"] = row["ProjeAdi"]
                });
        }).ToArray();
        List<Dictionary<string, object?>> dtos;
        if (input.Type == 2)
        {
            // Single cannot fail here because the row count was checked, and the account lookup
            // succeeds because every movement's KasaId is among the verified ids.
            var voucher = movements.Single();
            var account = accounts.Single(a => a.Id == voucher.CashId);
            // RaporFiltreleri joins From and To with " / ".
            dtos = [new() { ["KasaKodu"] = account.Code, ["KasaAdi"] = account.Name, ["FisTuru"] = voucher.Fields["FisTuru"], ["Tarih"] = voucher.Date, ["Aciklama"] = voucher.Fields["Aciklama"], ["EkAciklama"] = voucher.Fields["EkAciklama"], ["Tutar"] = voucher.Total, ["Borc"] = voucher.Debit, ["Alacak"] = voucher.Credit, ["RaporFiltreleri"] = input.From + " / " + input.To, ["FisNo"] = voucher.Fields["FisNo"], ["CariAdi"] = voucher.Fields["CariAdi"] }
            ];
        }
        else dtos = ReportPrintRules.Cash(input, accounts, movements);
        return new ReportDataSnapshot(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, mode.Member, dtos)]);
    }
    /// <summary>
    /// Types 1 and 2 with a linked invoice type get invoice labels: type 1 with invoice type 9 and
    /// type 2 with invoice type 4 are service invoices, and anything else is a closed invoice
    /// payment. Type 72 has a fixed label, the listed types go to CashRules.TypeName, and all
    /// others give "". For example, (1,9) gives the service label, while (1,0) falls through to
    /// CashRules.TypeName(1).
    /// </summary>
    internal static string TypeName(int type, int invoiceType) => type switch { 1 when invoiceType > 0 => invoiceType == 9 ? "Verilen Hizmet Faturası" : "Kapalı Fatura Ödemesi ", 2 when invoiceType > 0 => invoiceType == 4 ? "Alınan Hizmet Faturası" : "Kapalı Fatura Ödemesi ", 72 => "Kendi Kredi Kartı Borç Ödemesi", 1 or 2 or 5 or 20 or 30 or 31 or 32 or 34 or 35 or 70 or 71 or 73 or 74 or 90 or 91 => CashRules.TypeName(type), _ => "" };
    /// <summary>
    /// A new service is built on each call, with an empty configuration when none was supplied.
    /// </summary>
    private CustomerOpenAccountsService OpenAccounts() => new(db, identities, settings, configuration ?? new ConfigurationBuilder().Build(), catalog);
    private Task<ReportDataSnapshot> Collection(ReportPrintFilter input, CancellationToken ct) => OpenAccounts().Read(CustomerOpenAccountsRules.FromPrint(input), ct);
    /// <summary>
    /// The key hashes the company, the active user id and the full collection snapshot, so it runs
    /// the whole collection read each time.
    /// </summary>
    private async Task<string> CollectionScopeKey(ReportPrintFilter input, CancellationToken ct) => AccountingVoucherStore.Version(
        new { Company = db.SirketNo, User = db.AktifKullanici.Id, Snapshot = await Collection(input, ct) });
    /// <summary>
    /// Throws when no guide report service was supplied.
    /// </summary>
    private CustomerGuideReportService GuideReports() => guideReports ?? throw new InvalidOperationException("Cari rapor servisi bulunamadı.");
    internal Task RecordCustomerGuidePrint(ReportPrintFilter filter, ReportDataSnapshot snapshot, CancellationToken ct) => GuideReports().RecordPrint(filter, snapshot, ct);
}
