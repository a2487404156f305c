/*
 * Runs one query over BelgeDetaylari lines for the context's company, narrowed by material,
 * customer, access scope and an optional single line id. It works in one of two modes. With kind
 * "outstanding" it returns only Emanet=1 lines, with no date range. Otherwise it also takes lines
 * that have an EmanetSevkId, bounded by Tarih. Each row carries derived quantities, such as
 * shipped and remaining amounts and unit prices. Rows are read through MaterialService.Read,
 * ordered by Tarih and then ID.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ConsignmentMaterialStore(SqlConnection connection, BankContext context, int timeout) {
internal async Task<List<Dictionary<string,object?>>> Read(string kind, int materialId, int customerId, DateTime? from, DateTime? to, CancellationToken ct, int? lineId=null) {
// The command has no transaction, so nothing it reads is locked.
using var q=new SqlCommand{Connection=connection,CommandTimeout=timeout};
q.Parameters.AddWithValue("@company",context.Company);
q.Parameters.AddWithValue("@material",materialId);
q.Parameters.AddWithValue("@customer",customerId);
// A material or customer id of 0 turns off that filter. A line is kept if it has no document or
// its document has Durumu 0. The scope fragments from MaterialService are built with this command
// and the caller's access and become part of the WHERE text.
var where="h.SirketKodu=@company AND (@material=0 OR h.MalzemeId=@material) AND (@customer=0 OR h.CariHesapId=@customer) AND (b.BelgeId IS NULL OR b.Durumu=0) AND "+
MaterialService.Scope(q,context.Access,"m")+" AND "+MaterialService.MovementScope(q,context.Access);
where+=kind=="outstanding"?" AND h.Emanet=1":" AND (h.Emanet=1 OR ISNULL(h.EmanetSevkId,0)>0) AND h.Tarih>=@from AND h.Tarih<@to";
// Given a line id, the same query returns at most that one line.
if(lineId is int filter){q.Parameters.AddWithValue("@lineId",filter);where+=" AND h.ID=@lineId";}
// A missing from defaults to the fixed start date in the code, and a missing to defaults to today.
// The to date is moved to midnight of the next day and compared with <, so the whole last day is
// included: a to in the afternoon of some day becomes the start of the day after.
if(kind=="tracking"){q.Parameters.AddWithValue("@from",(from??new DateTime(2000,1,1)).Date);q.Parameters.AddWithValue("@to",(to??DateTime.Today).Date.AddDays(1));}
// Sevk sums the AnaMiktari of every line whose EmanetSevkId points at this line, and Kalan
// subtracts it. For example, 10 received with shipments of 3 and 4 gives Sevk 7 and Kalan 3. In
// the price columns a zero quantity is divided as 1, so Net 50 over AnaMiktari 0 gives 50, not
// null. The join to Bolumler is an inner join, so lines without a matching section row are left
// out.
q.CommandText="SELECT h.*,b.GizliBelge,b.BelgeId WebInvoiceId,b.Turu WebInvoiceType,m.Kodu MKodu,m.Adi MAdi,m.Brm1 MBrm1,m.TeknikServisTakipli,c.Kodu CKodu,c.Adi CAdi,c.CariId,\r\n" +
"p.Kodu PKodu,p.Adi PAdi,a.Adi AmbarAdi,bol.Adi Bolum,\r\n"+
"CASE WHEN h.GirisCikisKodu=1 THEN h.Miktar ELSE 0 END Giren,\r\n"+
"CASE WHEN h.GirisCikisKodu=-1 THEN h.Miktar ELSE 0 END Cikan,\r\n"+
"h.GirisCikisKodu*h.AnaMiktari AnaMiktariGC,\r\n"+
"h.AnaMiktari Emanet,h.Miktar EmanetBrm,\r\n"+
"COALESCE(s.Sevk,0) Sevk,COALESCE(s.SevkBrm,0) SevkBrm,\r\n"+
"h.AnaMiktari-COALESCE(s.Sevk,0) Kalan,h.Miktar-COALESCE(s.SevkBrm,0) KalanBrm,\r\n"+
"CASE WHEN h.Emanet=1 THEN COALESCE(h.Miktar,0) ELSE 0 END EmaneteAlinan,\r\n"+
"CASE WHEN ISNULL(h.EmanetSevkId,0)>0 THEN COALESCE(h.Miktar,0) ELSE 0 END GonderilenMiktar,\r\n"+
"CASE WHEN h.Turu<=10 THEN 3 ELSE 1 END HareketModul,\r\n"+
"CASE WHEN h.Turu>10 THEN i.Aciklama ELSE b.Aciklama END FisGenelAciklama,\r\n"+
"b.Ozelkod BelgeOzelKodu,i.Ozelkod IrsaliyeOzelKodu,\r\n"+
"mm.Kodu MasmerKodu,mm.Adi MasmerAdi,mk.Kodu KarsiMasmerKodu,mk.Adi KarsiMasmerAdi,\r\n"+
"lot.LOTNO LotNo,lot.URETIMPARTINO LotPartiNo,pr.Kodu ProjeKodu,pr.Adi ProjeAdi,\r\n"+
"m.Kategorikodu,m.AltKategorikodu,m.GrupKodu,\r\n"+
"h.Net/NULLIF(CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END,0) NetAnaBrmFiyat,\r\n"+
"h.Net/NULLIF(CASE WHEN h.Miktar=0 THEN 1 ELSE h.Miktar END,0) NetBrmFiyat,\r\n"+
"h.Net/NULLIF(CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END,0)+COALESCE(h.YansiyanDisTicaretMasraflariFiyat,0)-COALESCE(h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,0) MasrafDahilNetBrmMaliyeti\r\n"+
"FROM dbo.BelgeDetaylari h\r\n"+
"LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu\r\n"+
"JOIN dbo.Bolumler bol ON bol.SirketKodu=h.SirketKodu AND bol.BolumKodu=h.BolumKodu\r\n"+
"LEFT JOIN dbo.Belgeler b ON b.BelgeId=h.BelgeId AND b.SirketKodu=h.SirketKodu\r\n"+
"LEFT JOIN dbo.MalzemeFisleri i ON i.Id=h.IrsaliyeId AND i.SirketKodu=h.SirketKodu\r\n"+
"LEFT JOIN dbo.Cariler c ON c.CariId=h.CariHesapId AND c.SirketKodu=h.SirketKodu\r\n"+
"LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu\r\n"+
"LEFT JOIN dbo.MalzemeAmbarlari a ON a.AmbarKodu=h.AmbarKodu AND a.SirketKodu=h.SirketKodu\r\n"+
"LEFT JOIN dbo.MasrafMerkezleri mm ON mm.Id=h.MasrafMerkeziId\r\n"+
"LEFT JOIN dbo.MasrafMerkezleri mk ON mk.Id=h.MasrafMerkeziIdKarsi\r\n"+
"LEFT JOIN dbo.TBL_DEPO_LOTURUNYERI lot ON lot.ID=h.LotId\r\n"+
"LEFT JOIN dbo.ProjeKodlari pr ON pr.Id=h.ProjeId\r\n"+
"OUTER APPLY(SELECT SUM(x.AnaMiktari) Sevk,SUM(x.Miktar) SevkBrm FROM dbo.BelgeDetaylari x WHERE x.EmanetSevkId=h.ID AND x.SirketKodu=h.SirketKodu) s\r\n"+
"WHERE "+where+" ORDER BY h.Tarih,h.ID";
return await MaterialService.Read(q,ct);
}
}
