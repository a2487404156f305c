/*
 * Saves profitability cost and profit onto document lines in the caller's transaction, with one
 * UPDATE per DataTable row. Each update is limited to the company, to open documents (Durumu 0)
 * and to the permitted departments, must touch exactly one line, and is then logged.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;

namespace BrivoVel.Server;

internal sealed class ProfitabilityCostStore(
SqlConnection c,string company,int timeout,CustomerAccess access)
{
 internal async Task Write(DataTable table,SqlTransaction tx,int user,
 string actor,CancellationToken ct)
 {
  foreach(DataRow row in table.Rows){
   // NOCOUNT stays on while the department list is materialized, so the affected-row count checked
   // below counts only the UPDATE. Cost 100 on AnaMiktari 4 gives 25, and a zero or null quantity
   // keeps the old value.
   using var cmd=new SqlCommand("SET NOCOUNT ON; "
    +SqlXmlList.Materialize("@departments")+"SET NOCOUNT OFF; "
    +"UPDATE d SET KzAnalizMaliyetiAnaMiktar=CASE WHEN ISNULL(d.AnaMiktari,0)<>0 THEN @cost/d.AnaMiktari ELSE d.KzAnalizMaliyetiAnaMiktar END,"
    +"KzAnalizMaliyetiMiktar=CASE WHEN ISNULL(d.Miktar,0)<>0 THEN @cost/d.Miktar ELSE d.KzAnalizMaliyetiMiktar END,"
    +"KzAnalizNetKarKalemToplami=@profit,KzAnalizTarihi=@now FROM BelgeDetaylari d JOIN Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu WHERE d.ID=@id AND d.SirketKodu=@company AND b.Durumu=0 AND "
    +DynamicSalesStore.DepartmentSql(access,SqlXmlList.Rows).Replace("{{header}}","b"),c,tx){
    CommandTimeout=timeout};cmd.Parameters.AddWithValue("@cost",row["Maliyet"]);
   cmd.Parameters.AddWithValue("@profit",row["Kar"]);
   cmd.Parameters.AddWithValue("@now",TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
    DateTime.UtcNow,"Turkey Standard Time"));cmd.Parameters.AddWithValue("@id",row["LineId"]);
   cmd.Parameters.AddWithValue("@company",company);
   cmd.Parameters.Add("@departments",SqlDbType.Xml).Value=SqlXmlList.Serialize(access.Departments).Xml;
   // Any other count means the line changed or is out of reach, and throwing lets the transaction
   // roll back.
   if(await cmd.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException(
    "Belge kalemi değişti veya erişilemiyor; kayıt geri alındı.",409);
   await ErpBusinessLog.Write(c,tx,timeout,company,user,actor,2,3,
    Convert.ToInt32(row["LineId"]),"Karlılık Analizi kalem maliyet/kâr kaydı",
    false,ct);
  }
 }
}

internal sealed record ProfitabilityCostSave(
 ProfitabilityFilter Filter,string Fingerprint);
