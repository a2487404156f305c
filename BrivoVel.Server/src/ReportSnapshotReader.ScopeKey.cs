/*
 * ScopeKey turns a print request into a key string by sending it to one print or snapshot routine
 * chosen by its Module and Type numbers. In most branches the snapshot is wrapped with SirketNo
 * and the active user id before it goes to a Version method. The checks run top to bottom and the
 * first match wins, so specific module and type pairs must stay above the module-only branches
 * they overlap. A request that matches no branch is treated as a cash-register print: its
 * registers are checked against the user's access codes and then hashed directly.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Every branch awaits its routine before building the key, so any failure or exception in that
    /// routine ends the call without a key. Most wrappers put SirketNo and the user id next to the
    /// snapshot, so the same report read by another user or company gives a different input to
    /// Version.
    /// </summary>
    internal async Task<string> ScopeKey(ReportPrintFilter input,CancellationToken ct)
    {
        // This test runs before Demand, so the transfer path never gets the access result here.
        // Only the second item of the returned tuple goes into the key.
        if(AccountingTransferPrint.IsMode(input.Module,input.Type))
        {
            var transfer=await TransferPrint(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=transfer.Item2});
        }
        // The access result is reused below by the warehouse, export, books-bank,
        // customer-voucher, material, lot, company-card, module-11 and cash branches.
        var access=await Demand(input,ct);
        // This must stay above the module-19 lot branch further down, or module 19 type 7 would be
        // taken by that branch. The mode is stored on its own, so one snapshot read under two
        // modes gives two different inputs.
        if(input.Module==19&&input.Type==7)
        {
            var mode=input.WeighbridgeMode;
            var snapshot=await WeighbridgePrint(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Mode=mode,Snapshot=snapshot});
        }
        if(OperationalWorkOrderMode(input))
        {
            var snapshot=await OperationalWorkOrderPrint(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==45)
        {
            var snapshot=await restaurant.Snapshot(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==3&&input.Type==203)
        {
            var snapshot=await InvoiceReports().Print(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==26)
        {
            var snapshot=await SalesContractPrint(input,ct);
            // Module 26 also adds the active company id to SirketNo. The module 10, 18 and
            // module-11 type 7 and 10 branches do the same.
            return AccountingVoucherStore.Version(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==30)
        {
            var snapshot=await SlaughterPrint(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==24&&input.Type==7)
        {
            // Only the snapshot is passed here, with no company or user fields added. The module-9
            // type 7 and module-7 type 3 branches work the same way.
            var snapshot=await FinancePrint(input,ct);return AccountingVoucherStore.Version(snapshot);
        }
        if(WarehousePrintMode(input))
        {
            var snapshot=await WarehousePrint(input,access,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==10)
        {
            var snapshot=await FixedAssetPrint(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        // Module 9 types 6, 13 and 7 are tested before the branch that catches every other module
        // 9 type.
        if(input.Module==9&&(input.Type==6||input.Type==13))
        {
            var snapshot=await WorkOrderPrint(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==9&&input.Type==7)
        {
            var snapshot=await productions.Print(input,ct);return AccountingVoucherStore.Version(snapshot);
        }
        if(input.Module==9)
        {
            var snapshot=await production.Print(input,catalog,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==39)
        {
            var snapshot=await CooperativePrint(input,ct);
            // Cooperative prints are versioned by CooperativeStore instead of
            // AccountingVoucherStore.
            return CooperativeStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==18)
        {
            var snapshot=await PersonnelPrint(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==11&&input.Type==7)
        {
            var snapshot=await Statements().Read(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==11&&input.Type==10)
        {
            var snapshot=await BalancePlanReport(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==11&&input.Type==12)
        {
            var snapshot=await BalanceService().Print(BalancePrintInput(input),ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==7&&input.Type==3)
        {
            var snapshot=await BankVouchers().VoucherPrint(input,ct);return AccountingVoucherStore.Version(snapshot);
        }
        if(input.Module==22)
        {
            var snapshot=await ExportPrint(input,access,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(BooksBankMode(input.Module,input.Type))
        {
            var snapshot=await BooksBank(input,access,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==46)
        {
            var snapshot=await RiskAnalysis().Report(input,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(CustomerGuideReportService.PrintMode(input.Module,input.Type)is not null)
        {
            var guide=await GuideReports().Read(CustomerGuideReportService.Filter(input),ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=guide.Snapshot});
        }
        // The module-2 branches name the value Report rather than Snapshot, so the serialized
        // shape differs from the other branches.
        if(input.Module==2&&input.Type==1)
        {var snapshot=await statements.Report(input,catalog,ct);return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Report=snapshot});}
        if(input.Module==2&&input.Type==10)
        {var snapshot=await CustomerVoucherPrint(input,access,ct);return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Report=snapshot});}
        // Module 2 types 1 and 10 are caught above, so only other module-2 types reach
        // CollectionScopeKey.
        if(input.Module==2) return await CollectionScopeKey(input,ct);
        if(input.Module==1) return await MaterialScopeKey(input,access,ct);
        if(input.Module==19)
        {
            var snapshot=await LotPrint(input,access,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});
        }
        if(input.Module==8)
        {
            // The result of this call is not used. The key is built from the document id and the
            // access fields instead of a snapshot.
            await CompanyCardStatement(input,access,ct);
            return AccountingVoucherStore.Version(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,input.DocumentId,access.Unrestricted,access.Departments,access.Codes,access.HiddenTypes});
        }
        if(input.Module==3&&input.Type is 1 or 2) return await InvoicePrintScope(input,ct);
        if(input.Module==3&&input.Type is 3 or 4) return await DispatchPrintScope(input,ct);
        if(input.Module==14)
        {var snapshot=await QuotePrint(input,ct);return AccountingVoucherStore.Version(new{db.SirketNo,UserId=db.AktifKullanici.Id,Snapshot=snapshot});}
        if(input.Module==5) return await OrderPrintScope(input,ct);
        // Module 11 types other than 7, 10 and 12 read no data here. Their key comes only from the
        // document id and the access lists.
        if(input.Module==11)
            return AccountingVoucherStore.Version(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,input.DocumentId,access.Unrestricted,access.Departments,access.Codes});
        // Any module not matched above ends up here. A null or empty register list raises
        // ArgumentException before a connection is opened.
        var ids=input.CashIds;if(ids is null||ids.Length==0)throw new ArgumentException("Yazdırılacak kasaları seçin.");
        using var connection=db.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        using var command=new SqlCommand{Connection=connection,CommandTimeout=settings.CommandTimeoutSeconds};
        // Duplicates are removed first, so each register gets one parameter. For ids [5,5,9],
        // @id0=5 and @id1=9, and names.Length is 2.
        var names=ids.Distinct().Select((value,i)=>{var name="@id"+i;command.Parameters.AddWithValue(name,value);return name;}).ToArray();
        command.Parameters.AddWithValue("@company",db.SirketNo);
        // The count is limited to the active company and to the authorization filter that
        // CodeScope builds on k.YetkiKodu for the user's access.
        command.CommandText="SELECT COUNT(*) FROM dbo.KasaKartlari k WHERE k.SirketKodu=@company AND k.ID IN("+string.Join(',',names)+") AND "+CodeScope(command,"k.YetkiKodu",access,"code");
        // Every distinct id must be counted. For [5,9] where only 5 matches the company and scope,
        // the count is 1, not 2, so access is denied.
        if(Convert.ToInt32(await command.ExecuteScalarAsync(ct))!=names.Length)throw new ErpAccessDeniedException();
        // The key holds the company, the user, the distinct register ids and the access data. The lists are sorted so the same
        // registers and rights in any order give the same 64-character uppercase SHA-256 hex.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{db.SirketNo,CompanyId=db.AktifSirket.Id,UserId=db.AktifKullanici.Id,CashIds=ids.Distinct().Order(),access.Unrestricted,Codes=access.Codes.Order(),Departments=access.Departments.Order(),HiddenTypes=access.HiddenTypes.Order()})));
    }
}
