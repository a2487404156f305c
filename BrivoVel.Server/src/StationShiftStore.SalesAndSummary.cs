/*
 * Builds two read-only views of one station shift, each inside a serializable transaction: a
 * filtered list of its sale rows, and a totals summary. Both views first take a snapshot of the
 * shift header under that transaction, so the version they return matches the rows they read.
 * Every aggregate query gets its access limits from scope helpers that append SQL predicates and
 * add parameters to the same command, so each predicate must be built on the command that runs it.
 * The summary adds bank debit movements from the shift's date window to the transfer total,
 * leaving out those already tied to this shift's collections.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;
internal sealed partial class StationShiftStore
{
    /// <summary>
    /// The filter must be one of the three literal values, or it throws before any transaction
    /// opens. Each kept row is copied under a fixed key list, with Faturalandi forced to null and
    /// lowercase id and version added.
    /// </summary>
    internal async Task<object> Sales(int id, string filter, CancellationToken ct)
    {
        if(filter is not "Tümü" and not "TRANSFER Hariç" and not "Sadece TRANSFER") throw new ArgumentException("Transfer filtresi geçersiz.");
        // Serializable isolation keeps the header snapshot and the sale rows consistent with each
        // other until the commit at the end.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var parent=await Snapshot(id,tx,ct);
        var all=await SaleRows(id,tx,ct); var items=new List<Dictionary<string,object?>>();
        // The transfer test uses the raw FiloAdi value, and a blank value becomes "" instead of
        // going through Fleet. For example, with "TRANSFER Hariç", a row for which Transfer
        // returns true is skipped.
        foreach(var r in all){var macine=Convert.ToString(r["FiloAdi"])??"";var transfer=StationAutomationRules.Transfer(macine);if(filter=="TRANSFER Hariç"&&transfer)continue;if(filter=="Sadece TRANSFER"&&!transfer)continue;var d=new Dictionary<string,object?>();foreach(var k in new[]{"Id","Faturalayan","Plaka","Tutar","CariId","Cpu","Fiyat","Tbc","VeresiyeOnayladi","Litre","FisNo","Kodu","Personel","Tarih","MalzemeId"})d[k]=r[k];d["FiloAdi"]=string.IsNullOrWhiteSpace(macine)?"":StationAutomationRules.Fleet(macine);d["Faturalandi"]=null;d["CariAdi"]=r["__CustomerName"]??"";d["MalzemeAdi"]=r["__MaterialName"];d["id"]=r["Id"];d["version"]=SaleVersion(r);items.Add(d);}
        await tx.CommitAsync(ct);return new{items,company=context.Scope,version=parent.Version,parent=new{id,openedAt=parent.Header["AcilisTarihi"]},filter};
    }
    /// <summary>
    /// A credit row with no positive CariHareketId passes on its own customer, material and person
    /// checks. Otherwise its CariHareketleri row must also be in this company and department and
    /// have a visible customer.
    /// </summary>
    private string CreditScope(SqlCommand q,string alias)=>VisibleCustomer(q,$"{alias}.CariId")+" AND "+VisibleMaterial(q,$"{alias}.MalzemeId")+" AND "+VisiblePerson($"{alias}.Personeld")+$" AND (ISNULL({alias}.CariHareketId,0)<=0 OR EXISTS(SELECT 1 FROM dbo.CariHareketleri cl WHERE cl.ID={alias}.CariHareketId AND cl.SirketKodu=@company AND {SqlAccessScope.Department(q,context.Access,"cl")} AND {VisibleCustomer(q,"cl.CariId")}))";
    /// <summary>
    /// BankaId and GirisBankaId must both be visible. A movement with a positive BankaFisId also
    /// needs its receipt to be in this company and department with a visible bank.
    /// </summary>
    private string BankMovementScope(SqlCommand q,string alias)=>SqlAccessScope.Department(q,context.Access,alias)+" AND "+VisibleBank(q,$"{alias}.BankaId")+" AND "+VisibleBank(q,$"{alias}.GirisBankaId")+" AND "+VisiblePos(q,$"{alias}.VisaPosId")+" AND "+VisibleCustomer(q,$"{alias}.CariId")+$" AND (ISNULL({alias}.BankaFisId,0)<=0 OR EXISTS(SELECT 1 FROM dbo.BankaFisleri bf WHERE bf.ID={alias}.BankaFisId AND bf.SirketKodu=@company AND {SqlAccessScope.Department(q,context.Access,"bf")} AND {VisibleBank(q,"bf.BankaId")}))";
    /// <summary>
    /// Rows whose Tur is not 6, and Tur 6 rows with no link, need only ListIncomeScope. A linked
    /// Tur 6 row passes only if a linked receipt of Turu 2 is in scope and none of that receipt's
    /// movements is in another company or outside BankMovementScope, so one hidden movement hides
    /// the whole collection.
    /// </summary>
    private string ManagementIncomeScope(SqlCommand q,string alias)=>ListIncomeScope(q,alias)+$" AND ({alias}.Tur<>6 OR NOT EXISTS(SELECT 1 FROM dbo.WebStationBankReceiptLink bl WHERE bl.CollectionId={alias}.Id) OR EXISTS(SELECT 1 FROM dbo.WebStationBankReceiptLink bl JOIN dbo.BankaFisleri bf ON bf.ID=bl.BankReceiptId WHERE bl.CollectionId={alias}.Id AND bl.CompanyCode=@company AND bf.SirketKodu=@company AND bf.Turu=2 AND {SqlAccessScope.Department(q,context.Access,"bf")} AND {VisibleBank(q,"bf.BankaId")} AND NOT EXISTS(SELECT 1 FROM dbo.BankaHareketleri lh WHERE lh.BankaFisId=bf.ID AND (ISNULL(lh.SirketKodu,'')<>@company OR NOT({BankMovementScope(q,"lh")})))))";
    internal async Task<object> Summary(int id,string retailCustomerCode,CancellationToken ct)
    {
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var snapshot=await Snapshot(id,tx,ct);
        // An aggregate with no GROUP BY always returns exactly one row, which makes Single safe
        // here. Customer and fleet sales are split out of the fuel total by literal Personel
        // values.
        await using var fuel=Query("",tx);fuel.Parameters.AddWithValue("@id",id);fuel.CommandText="SELECT SUM(d.Tutar) Fuel,SUM(CASE WHEN d.Personel=N'Cari Satış' THEN d.Tutar ELSE 0 END) CustomerSales,SUM(CASE WHEN d.Personel=N'Filo Satış' THEN d.Tutar ELSE 0 END) FleetSales FROM dbo.IstasyonVardiyaDetay d WHERE d.VardiyaId=@id AND "+FuelScope(fuel,"d");var f=(await SqlRowReader.Read(fuel,ct)).Single();
        // SQL's AND binds tighter than OR, so UnlinkedPos flags Tur 2 rows, or Tur 3 rows with a
        // positive VisaPosId, that lack a positive KartCariFisId. Each MAX acts as an "any row"
        // flag of 0 or 1.
        await using var income=Query("",tx);income.Parameters.AddWithValue("@id",id);income.CommandText="SELECT SUM(CASE WHEN g.Tur=1 THEN g.Tutar ELSE 0 END) Cash,SUM(CASE WHEN g.Tur=2 THEN g.Tutar ELSE 0 END) Card,SUM(CASE WHEN g.Tur=3 THEN g.Tutar ELSE 0 END) Expenses,SUM(CASE WHEN g.Tur=3 AND g.TurYazi=N'Nakit Ödeme' THEN g.Tutar ELSE 0 END) CashExpenses,SUM(CASE WHEN g.Tur=6 THEN g.Tutar ELSE 0 END) Transfers,SUM(CASE WHEN g.Tur=4 OR g.TurYazi LIKE N'%Açık%' THEN g.Tutar ELSE 0 END) Shortage,SUM(CASE WHEN g.Tur=5 OR g.TurYazi LIKE N'%Fazla%' THEN g.Tutar ELSE 0 END) Surplus,MAX(CASE WHEN g.Tur=6 AND ml.CollectionId IS NULL THEN 1 ELSE 0 END) UnlinkedTransfers,MAX(CASE WHEN (g.Tur=2 OR g.Tur=3 AND ISNULL(g.VisaPosId,0)>0) AND ISNULL(g.KartCariFisId,0)<=0 THEN 1 ELSE 0 END) UnlinkedPos FROM dbo.IstasyonVardiyaGelirleri g LEFT JOIN dbo.WebStationBankReceiptLink ml ON ml.CollectionId=g.Id WHERE g.VardiyaId=@id AND "+ManagementIncomeScope(income,"g");var g=(await SqlRowReader.Read(income,ct)).Single();
        // Credits with no detail row, or whose detail Personel is not 'Filo Satış' or is null, go
        // to Credit. 'Filo Satış' details go to FleetCredit. A linked detail must belong to this
        // shift and pass FuelScope.
        await using var credits=Query("",tx);credits.Parameters.AddWithValue("@id",id);credits.CommandText="SELECT SUM(CASE WHEN d.Id IS NULL OR d.Personel<>N'Filo Satış' OR d.Personel IS NULL THEN v.Tutar ELSE 0 END) Credit,SUM(CASE WHEN d.Personel=N'Filo Satış' THEN v.Tutar ELSE 0 END) FleetCredit FROM dbo.IstasyonVardiyaVeresiye v LEFT JOIN dbo.IstasyonVardiyaDetay d ON d.Id=v.VardiyaDetayId WHERE v.VardiyaId=@id AND "+CreditScope(credits,"v")+" AND (d.Id IS NULL OR d.VardiyaId=@id AND "+FuelScope(credits,"d")+")";var c=(await SqlRowReader.Read(credits,ct)).Single();
        await using var documents=Query("",tx);documents.Parameters.AddWithValue("@id",id);documents.CommandText="SELECT h.Turu,h.GenelToplam,c.Kodu CustomerCode FROM dbo.Belgeler h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company WHERE h.IstasyonVardiyaId=@id AND h.Turu IN(4,7,9) AND h.GenelToplam IS NOT NULL AND "+DocumentScope(documents,"h");var docs=await SqlRowReader.Read(documents,ct);
        // The tr-TR culture is used for uppercasing so that the comparison below matches: for
        // example, "i" becomes "İ".
        var retail=retailCustomerCode.Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        // Turu 7 documents count unless their trimmed, uppercased customer code equals the retail
        // code. For example, " abc " matches "ABC" and is left out. An empty retail code, or a
        // document with no customer code, always counts.
        var commodity=docs.Where(r=>Convert.ToInt32(r["Turu"])==7&&(retail.Length==0||string.IsNullOrEmpty(Convert.ToString(r["CustomerCode"]))||Convert.ToString(r["CustomerCode"])?.Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))!=retail)).Sum(r=>Number(r,"GenelToplam"));
        decimal b=Number(g,"Transfers");
        bool invalidTransferDate=false;
        // The bank part runs only when both opening and closing dates are DateTime values.
        // Otherwise transfers come only from income, and invalidTransferDate stays false.
        if(snapshot.Header["AcilisTarihi"]is DateTime start&&snapshot.Header["KapanisTarihi"]is DateTime end)
        {
            // The window ends one second before the next midnight, so a closing time of 08:00
            // gives an end of 23:59:59 that day. Overflow at the maximum date sets
            // invalidTransferDate and skips the bank query.
            DateTime? transferEnd=null;try{transferEnd=end.AddDays(1).AddSeconds(-1);}catch(ArgumentOutOfRangeException){invalidTransferDate=true;}
            if(transferEnd.HasValue)
            {
            await using var bank=Query("",tx);
            bank.Parameters.AddWithValue("@start",start);bank.Parameters.AddWithValue("@end",transferEnd.Value);bank.Parameters.AddWithValue("@retail",retail);bank.Parameters.AddWithValue("@id",id);
            // The first NOT EXISTS drops movements of receipts already linked to this shift's
            // visible Tur 6 collections. The second drops Turu 22 movements whose document matches
            // a visible card collection's KartCariFisId. Both keep money counted in income from
            // being added again.
            bank.CommandText="SELECT SUM(bh.Borc) Transfers FROM dbo.BankaHareketleri bh LEFT JOIN dbo.Cariler bc ON bc.CariId=bh.CariId AND bc.SirketKodu=@company WHERE bh.SirketKodu=@company AND bh.Tarih>=@start AND bh.Tarih<=@end AND bh.Turu IN(22,1,2,3,4) AND bh.Borc>0 AND (@retail='' OR UPPER(LTRIM(RTRIM(bc.Kodu)))=@retail) AND "+BankMovementScope(bank,"bh")+" AND NOT EXISTS(SELECT 1 FROM dbo.WebStationBankReceiptLink dl JOIN dbo.IstasyonVardiyaGelirleri dg ON dg.Id=dl.CollectionId WHERE dl.CompanyCode=@company AND dl.BankReceiptId=bh.BankaFisId AND bh.HareketModul=7 AND bh.HareketBelgeId=dl.BankReceiptId AND dg.VardiyaId=@id AND dg.Tur=6 AND "+ManagementIncomeScope(bank,"dg")+") AND NOT EXISTS(SELECT 1 FROM dbo.IstasyonVardiyaGelirleri pg WHERE pg.VardiyaId=@id AND pg.Tur IN(2,3) AND pg.KartCariFisId=bh.HareketBelgeId AND bh.HareketModul=2 AND bh.Turu=22 AND "+ManagementIncomeScope(bank,"pg")+")";
            b+=Number((await SqlRowReader.Read(bank,ct)).Single(),"Transfers");
            }
        }
        // The arguments are positional, so their order must match the StationShiftSummary
        // constructor. Turu 9 and Turu 4 document totals sit between fleet credit and transfers.
        var totals=new StationShiftSummary(Number(f,"CustomerSales"),Number(f,"FleetSales"),commodity,Number(f,"Fuel"),Number(g,"Cash"),Number(g,"Card"),Number(c,"Credit"),Number(c,"FleetCredit"),docs.Where(r=>Convert.ToInt32(r["Turu"])==9).Sum(r=>Number(r,"GenelToplam")),docs.Where(r=>Convert.ToInt32(r["Turu"])==4).Sum(r=>Number(r,"GenelToplam")),b,Number(g,"Expenses"),Number(g,"CashExpenses"),Number(g,"Shortage"),Number(g,"Surplus"));
        // The chief is looked up by the header's SefId. When there is no matching person, the name
        // becomes "".
        var chief=(await Rows(tx,"SELECT Adi,Soyad FROM dbo.Personel WHERE PersonelId=@id AND SirketKodu=@company",ct,("@id",snapshot.Header["SefId"]),("@company",context.Company))).SingleOrDefault();
        // hasFuel checks for any detail row without FuelScope. canCloseAndApprove is true only
        // when no detail rows exist and the shift is not closed.
        var detail=await Rows(tx,"SELECT TOP(1) Id FROM dbo.IstasyonVardiyaDetay WHERE VardiyaId=@id",ct,("@id",id));bool hasFuel=detail.Count>0;await tx.CommitAsync(ct);return new{company=context.Scope,version=snapshot.Version,station=new{id,openedAt=snapshot.Header["AcilisTarihi"],closedAt=snapshot.Header["KapanisTarihi"],closed=snapshot.Header["Kapandi"]is true,approved=snapshot.Header["Onaylandi"]is true,chief=chief==null?"":(Convert.ToString(chief["Adi"])?.Trim()+" "+Convert.ToString(chief["Soyad"])?.Trim()).Trim()},totals,hasFuel,canCloseAndApprove=!hasFuel&&snapshot.Header["Kapandi"]is not true,unlinkedTransferMovements=Number(g,"UnlinkedTransfers")>0m,unlinkedPosCollections=Number(g,"UnlinkedPos")>0m,invalidTransferDate};
    }
    private static int UndoId(Dictionary<string,object?> row,string field)=>MaterialVoucherStore.I(row,field);
    /// <summary>
    /// Shares this store's connection, user and access settings, but uses the given company id and
    /// admin flag.
    /// </summary>
    private MaterialVoucherStore LinkedMaterialStore(int companyId,bool admin)=>new(connection,new MaterialVoucherContext(context.Company,companyId,context.UserId,context.UserName,admin,context.Access),timeout,new Dictionary<string,object?>(),null);
}
