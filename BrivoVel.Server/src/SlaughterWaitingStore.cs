/*
 * Reads today's waiting animals for one company: entered during the day, weighed and not yet
 * shipped, newest weighing first.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class SlaughterWaitingStore{
 /// <summary>
 /// The end bound is inclusive, so an entry stamped exactly at the next midnight also counts. Equal
 /// weighing times fall back to Id descending.
 /// </summary>
 internal static async Task<List<Dictionary<string,object?>>> Read(SqlConnection c,string company,CustomerAccess access,DateTime today,int timeout,CancellationToken ct){using var q=new SqlCommand("",c){CommandTimeout=timeout};var scope=SlaughterScope.CustomerPredicate(q,access);q.CommandText="SELECT h.Id id,h.CariKasapNoOzelKod1,h.CariAdi,h.BesiciAdiSoyadi,h.Tur,h.KucukbasAdet,h.SicakTartimKg,h.SicakTartimKgNet FROM dbo.MezbaaHayvanlar h WHERE h.SirketKodu=@company AND h.GirisTarihi>=@start AND h.GirisTarihi<=@end AND h.SevkEdildi=0 AND h.TartimYapildi=1 AND "+scope+" ORDER BY h.TartimZamani DESC,h.Id DESC";q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@start",today.Date);q.Parameters.AddWithValue("@end",today.Date.AddDays(1));return await MaterialService.Read(q,ct);}
}
