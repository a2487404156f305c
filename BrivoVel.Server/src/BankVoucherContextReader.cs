/*
 * Loads the current user's flags and the company's settings, one row each, and combines them with
 * the bank context and the caller's permissions into a BankVoucherContext.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class BankVoucherContextReader {
  internal static async Task<BankVoucherContext> Read(SqlConnection connection,BankContext bank,bool admin,bool posPermission,int timeout,CancellationToken ct){
    // Single() throws when the user ID matches no row or more than one.
    var user=(await SqlRowReader.Read(connection,null,"SELECT OnaylanmisKayitlariDegistirebilsin,GizliBelgeKullanimi,GizliBelgeOndeger FROM dbo.Kullanicilar WHERE ID=@id",timeout,ct,("@id",bank.UserId))).Single();
    var row=(await SqlRowReader.Read(connection,null,"SELECT TumBelgelerdeNo16KarekterIleSinirla,GizliBelgeYapisiFiiliGercekSeklindeOlsun,AlislardaProjeKoduZorunlu,BelgelerdePlasiyerSecimiZorunlu,AlisBelgelerindePlasiyerZorunlu,BankaFisiOzelTarihAktif,OtomatikBankaFisAciklamasiOlussun,BankaOzelHesapKapatmaAcilsin,MuhasebelestirmeAnlikYapilsin FROM dbo.Sirketler WHERE ID=@id",timeout,ct,("@id",bank.CompanyId))).Single();
    // Arguments are positional and must follow the BankVoucherContext parameter order. The
    // hidden-document flag is forced true for admins whatever the user row says.
    return new(bank,admin,Bit(user,"OnaylanmisKayitlariDegistirebilsin"),admin||Bit(user,"GizliBelgeKullanimi"),Bit(user,"GizliBelgeOndeger"),Bit(row,"GizliBelgeYapisiFiiliGercekSeklindeOlsun"),Bit(row,"AlislardaProjeKoduZorunlu"),Bit(row,"BelgelerdePlasiyerSecimiZorunlu"),Bit(row,"AlisBelgelerindePlasiyerZorunlu"),Bit(row,"BankaFisiOzelTarihAktif"),Bit(row,"OtomatikBankaFisAciklamasiOlussun"),Bit(row,"BankaOzelHesapKapatmaAcilsin"),Bit(row,"MuhasebelestirmeAnlikYapilsin"),posPermission,Bit(row,"TumBelgelerdeNo16KarekterIleSinirla"));
  }
  /// <summary>
  /// A missing key, a NULL, or any value that is not a bool reads as false.
  /// </summary>
  internal static bool Bit(Dictionary<string,object?> row,string key)=>row.GetValueOrDefault(key) is bool b&&b;
}
