/*
 * Builds the lookup lists a bank voucher form needs for one company: bank accounts, currencies,
 * departments, projects and salespeople. Each list comes from its own query, awaited one after
 * another on the shared connection, with @company taken from the context's bank. Bank accounts are
 * then narrowed by the context's authority-code check, and departments by its department check.
 * The result is an anonymous object with one property per list.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class BankVoucherCatalogReader {
  internal static async Task<object> Read(SqlConnection connection,BankVoucherContext context,int timeout,CancellationToken ct,bool contract=false,object[]? sourceDepartments=null){
    string company=context.Bank.Company;
    Task<List<Dictionary<string,object?>>> Rows(string sql)=>SqlRowReader.Read(connection,null,sql,timeout,ct,("@company",company));
    // With contract set, only accounts with HesapTuru 0 are returned and the Aktif filter is not
    // applied; otherwise accounts count as active when Aktif is 1 or NULL.
    var banks=await Rows("SELECT ID id,HesapKodu code,HesapAdi name,DovizTuru currencyId,YetkiKodu authorityCode FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND "+(contract?"HesapTuru=0":"ISNULL(Aktif,1)=1")+" ORDER BY HesapKodu");
    var currencies=await Rows("SELECT DovizTuru id,[MerkezBankasıKodu] name FROM dbo.Dovizturleri ORDER BY DovizTuru");
    var projects=await Rows("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu");
    var salespeople=await Rows("SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company"+(contract?" AND ISNULL(Aktif,1)=1":"")+" ORDER BY Kodu");
    // A non-null sourceDepartments, even an empty one, is returned as given, with no query and no
    // Department filter.
    var sources=sourceDepartments??(await Rows("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu")).Where(row=>context.Department(row["code"])).Cast<object>().ToArray();
    // authorityCode is used only for filtering and is left out of each returned bank row.
    return new{banks=banks.Where(row=>context.Code(row["authorityCode"])).Select(row=>new{id=row["id"],code=row["code"],name=row["name"],currencyId=row["currencyId"]}),currencies,sources,projects,salespeople};
  }
}
