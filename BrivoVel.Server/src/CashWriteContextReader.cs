/*
 * Reads a user's permission flags, the company's option flags and its department codes over one
 * connection, then merges them with the caller's access lists into a CashWriteContext.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
/// <summary>
/// Single() throws unless exactly one user row and one company row match.
/// </summary>
internal static class CashWriteContextReader{internal static async Task<CashWriteContext>Read(SqlConnection connection,string company,int companyId,int userId,string name,bool admin,CustomerAccess access,int timeout,CancellationToken ct,bool includeCashLimit=false){var user=(await SqlRowReader.Read(connection,null,"SELECT OnaylanmisKayitlariDegistirebilsin,KasaTarihKilitYetkisiVar,GizliBelgeKullanimi,GizliBelgeOndeger FROM dbo.Kullanicilar WHERE ID=@id",timeout,ct,("@id",userId))).Single();var options=(await SqlRowReader.Read(connection,null,"SELECT NakitTahsilatLimiti,AlislardaProjeKoduZorunlu,BelgelerdePlasiyerSecimiZorunlu,AlisBelgelerindePlasiyerZorunlu,MuhasebelestirmeAnlikYapilsin,TumBelgelerdeNo16KarekterIleSinirla,GizliBelgeYapisiFiiliGercekSeklindeOlsun,NakitOzelHesapKapatmaAcilsin FROM dbo.Sirketler WHERE ID=@id",timeout,ct,("@id",companyId))).Single();var bolumler=await SqlRowReader.Read(connection,null,"SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company",timeout,ct,("@company",company));
// Admins always get hidden-document use. The cash limit is read only when requested and is zero
// otherwise. Null department codes become empty strings. Arguments are positional, so their order
// must match the CashWriteContext constructor.
return new(company,companyId,userId,name,admin,Flag(user,"OnaylanmisKayitlariDegistirebilsin"),Flag(user,"KasaTarihKilitYetkisiVar"),access.Codes,access.Departments,Flag(options,"AlislardaProjeKoduZorunlu"),Flag(options,"BelgelerdePlasiyerSecimiZorunlu"),Flag(options,"AlisBelgelerindePlasiyerZorunlu"),access.HiddenTypes,Flag(options,"MuhasebelestirmeAnlikYapilsin"),Flag(options,"TumBelgelerdeNo16KarekterIleSinirla"),admin||Flag(user,"GizliBelgeKullanimi"),Flag(user,"GizliBelgeOndeger"),Flag(options,"GizliBelgeYapisiFiiliGercekSeklindeOlsun"),bolumler.Select(row=>Convert.ToString(row["BolumKodu"])??string.Empty).ToArray(),Flag(options,"NakitOzelHesapKapatmaAcilsin"),includeCashLimit?Convert.ToDecimal(options.GetValueOrDefault("NakitTahsilatLimiti")??0):0);}
/// <summary>
/// Only a boolean true counts; a missing key, null, or a non-bool value such as 1 gives false.
/// </summary>
internal static bool Flag(Dictionary<string,object?> row,string key){object?v=row.GetValueOrDefault(key);return v is bool&&(bool)v;}}
