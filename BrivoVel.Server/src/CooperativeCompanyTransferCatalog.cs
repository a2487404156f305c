/*
 * Holds a fixed catalog describing a set of tables and how their rows link, plus record types for
 * a transfer between companies. Tables gives each table its key column and a permission code.
 * Edges links a column in one table to another table, with a condition text that picks which rows
 * the link covers. References names columns that point into lookup tables, together with each
 * lookup table's code column. The catalog is static data only and performs no lookups itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Server {
/// <summary>
/// Field is the referring column and Table, Key and Code name the lookup table, its key column and
/// its code column. Scoped defaults to true, and only the entries that pass false opt out.
/// </summary>
internal sealed record CooperativeTransferReference(string Field, string Table, string Key, string Code, bool Scoped = true);

internal static class CooperativeCompanyTransferCatalog {
    /// <summary>
    /// The key column name differs in case between tables ("Id" versus "ID"), so it should be used
    /// exactly as listed. Several tables share one permission code, for example the four split and
    /// document tables all carry 4-2-4. Lookup by table name uses the default case-sensitive
    /// comparer.
    /// </summary>
    internal static readonly Dictionary<string, (string Key, string Permission)> Tables = new(){
        ["SicilKartlari"]=("Id","39-001"),["SicilKartlariAile"]=("Id","39-001"),["SicilKartResimleri"]=("Id","39-001"),["SicilKartHareketleri"]=("Id","39-002"),
        ["SicilKartTopluFisler"]=("Id","39-010"),["SicilKartTopluFisDetaylari"]=("Id","39-010"),
        ["CekParcalama"]=("Id","4-2-4"),["SenetParcalama"]=("Id","4-2-4"),["ParcaliSenetTahsilati"]=("Id","4-2-4"),["CekSenetBordroDokumanBelge"]=("Id","4-2-4"),
        ["KasaFisleri"]=("ID","4-2-2"),["BankaHareketleri"]=("ID","4-2-3"),["BankaFisleri"]=("ID","4-2-3"),["Cekler"]=("Id","4-1-9"),["Senetler"]=("Id","4-1-10"),
        ["CekSenetHareketleri"]=("Id","4-2-4"),["CekSenetBordrolari"]=("ID","4-2-4"),["CariHareketleri"]=("ID","4-2-5"),["CariHareketFisleri"]=("ID","4-2-1"),
        ["MuhasebeFisleri"]=("Id","13-2-1"),["MuhasebeFisDetaylari"]=("Id","13-2-1")};
    /// <summary>
    /// Each edge reads as source table, referring column, target table and a SQL-style condition,
    /// where "1=1" means the link applies to every row. One column can point to several targets
    /// that are told apart by the condition. KasaFisleri.CekSenId goes to Cekler when Turu is 30 or
    /// 31 and to Senetler when Turu is 32, 34 or 35. BankaHareketleri.HareketBelgeId is split by
    /// HareketModul values 39, 7, 6 and 2. SicilKartHareketleri also links to itself through
    /// FaizHesapAnaHareketId. The Concat adds one MuhasebeFisId edge to MuhasebeFisleri for each of
    /// five tables. Every source and target is a key of Tables.
    /// </summary>
    internal static readonly CooperativeTransferEdge[] Edges = new[]{
        new CooperativeTransferEdge("CekParcalama","CekId","Cekler","1=1"), new CooperativeTransferEdge("SenetParcalama","SenetId","Senetler","1=1"),
        new CooperativeTransferEdge("ParcaliSenetTahsilati","SenetId","Senetler","1=1"), new CooperativeTransferEdge("ParcaliSenetTahsilati","KasaFisId","KasaFisleri","1=1"), new CooperativeTransferEdge("ParcaliSenetTahsilati","CariFisId","CariHareketFisleri","1=1"),
        new CooperativeTransferEdge("CekSenetBordroDokumanBelge","BelgeId","CekSenetBordrolari","1=1"),
        new CooperativeTransferEdge("KasaFisleri","CekSenId","Cekler","Turu IN(30,31)"),new CooperativeTransferEdge("KasaFisleri","CekSenId","Senetler","Turu IN(32,34,35)"),
        new CooperativeTransferEdge("SicilKartlariAile","SicilId","SicilKartlari","1=1"),new CooperativeTransferEdge("SicilKartResimleri","SicilId","SicilKartlari","1=1"),new CooperativeTransferEdge("SicilKartHareketleri","SicilId","SicilKartlari","1=1"),
        new CooperativeTransferEdge("SicilKartTopluFisler","SicilId","SicilKartlari","1=1"),new CooperativeTransferEdge("SicilKartTopluFisDetaylari","SicilId","SicilKartlari","1=1"),
        new CooperativeTransferEdge("SicilKartHareketleri","TopluOdemeFisId","SicilKartTopluFisler","1=1"),new CooperativeTransferEdge("SicilKartTopluFisDetaylari","TopluOdemeFisId","SicilKartTopluFisler","1=1"),
        new CooperativeTransferEdge("SicilKartHareketleri","FaizHesapAnaHareketId","SicilKartHareketleri","1=1"),new CooperativeTransferEdge("SicilKartHareketleri","CekId","Cekler","1=1"),new CooperativeTransferEdge("SicilKartHareketleri","SenetId","Senetler","1=1"),
        new CooperativeTransferEdge("SicilKartTopluFisDetaylari","CekId","Cekler","1=1"),new CooperativeTransferEdge("SicilKartTopluFisDetaylari","SenetId","Senetler","1=1"),
        new CooperativeTransferEdge("KasaFisleri","KooperatifSicilFisId","SicilKartHareketleri","1=1"),new CooperativeTransferEdge("BankaHareketleri","HareketBelgeId","SicilKartHareketleri","HareketModul=39"),
        new CooperativeTransferEdge("CekSenetHareketleri","CekSenetId","Cekler","Cek=1"),new CooperativeTransferEdge("CekSenetHareketleri","CekSenetId","Senetler","(Senet=1 OR (Tur=16 AND ISNULL(Cek,0)=0))"),
        new CooperativeTransferEdge("CekSenetHareketleri","BordroId","CekSenetBordrolari","1=1"),new CooperativeTransferEdge("CekSenetHareketleri","BankHarId","BankaHareketleri","1=1"),
        new CooperativeTransferEdge("CekSenetHareketleri","KasaFisId","KasaFisleri","1=1"),new CooperativeTransferEdge("CekSenetHareketleri","CariHesapFisId","CariHareketFisleri","1=1"),
        new CooperativeTransferEdge("BankaHareketleri","BankaFisId","BankaFisleri","1=1"),new CooperativeTransferEdge("BankaHareketleri","VisaPosVirmanFisId","BankaFisleri","1=1"),
        new CooperativeTransferEdge("BankaHareketleri","HareketBelgeId","BankaFisleri","HareketModul=7"),new CooperativeTransferEdge("BankaHareketleri","HareketBelgeId","CekSenetBordrolari","HareketModul=6"),new CooperativeTransferEdge("BankaHareketleri","HareketBelgeId","CariHareketFisleri","HareketModul=2"),
        new CooperativeTransferEdge("CariHareketleri","HareketBelgeId","BankaHareketleri","HareketModul=7"),new CooperativeTransferEdge("CariHareketleri","HareketBelgeId","KasaFisleri","HareketModul=4"),new CooperativeTransferEdge("CariHareketleri","HareketBelgeId","CekSenetBordrolari","HareketModul=6"),new CooperativeTransferEdge("CariHareketleri","HareketBelgeId","CariHareketFisleri","HareketModul=2"),
        new CooperativeTransferEdge("MuhasebeFisDetaylari","FisId","MuhasebeFisleri","1=1"),new CooperativeTransferEdge("MuhasebeFisDetaylari","KaynakBelgeReferans","SicilKartTopluFisler","KaynakBelgeTuru=39")}.Concat(new[]{"KasaFisleri","BankaFisleri","BankaHareketleri","CekSenetBordrolari","CariHareketFisleri"}.Select(t=>new CooperativeTransferEdge(t,"MuhasebeFisId","MuhasebeFisleri","1=1"))).ToArray();
    /// <summary>
    /// Different fields can resolve through the same lookup table, as the four bank-account columns
    /// that all map to BankaHesaplari by HesapKodu. The first entry's field name is not a column of
    /// the form used by the others. Only IlceId and the three currency fields set Scoped to false.
    /// </summary>
    internal static readonly CooperativeTransferReference[] References={
        new("__BankDefinition","Bankalar","ID","Kodu"),
        new("IlceId","Ilceler","Id","IlceKodu",false),
        new("MahalleId","ZiraatMahalle","Id","No"),
        new("BolumKodu","Bolumler","ID","BolumKodu"),
        new("GrupKodu","SicilKartGruplari","Id","GrupKodu"),
        new("ProjeId","ProjeKodlari","Id","Kodu"),
        new("ProjeKoduId","ProjeKodlari","Id","Kodu"),
        new("PlasiyerId","Plasiyer","PlasiyerId","Kodu"),
        new("ZimmetPlasiyerId","Plasiyer","PlasiyerId","Kodu"),
        new("BankaId","BankaHesaplari","ID","HesapKodu"),
        new("BankaHesapId","BankaHesaplari","ID","HesapKodu"),
        new("GirisBankaId","BankaHesaplari","ID","HesapKodu"),
        new("TahsileCikilanBankaHesapId","BankaHesaplari","ID","HesapKodu"),
        new("KasaId","KasaKartlari","ID","KasaKodu"),
        new("PosId","VisaPoslar","PosId","Kodu"),
        new("VisaPosId","VisaPoslar","PosId","Kodu"),
        new("CariId","Cariler","CariId","Kodu"),
        new("VerenCariId","Cariler","CariId","Kodu"),
        new("VerilenCariId","Cariler","CariId","Kodu"),
        new("MuhasebeHesapId","MuhasebeHesapPlani","Id","Kod"),
        new("MuhasebeHesapId2","MuhasebeHesapPlani","Id","Kod"),
        new("IslemFisiMuhasebeHesapId","MuhasebeHesapPlani","Id","Kod"),
        new("HesapId","MuhasebeHesapPlani","Id","Kod"),
        new("KarsiHesap","MuhasebeHesapPlani","Id","Kod"),
        new("MasrafMerkeziId","MasrafMerkezleri","Id","Kodu"),
        new("OdemeTipi","KooperatifOdemeTipleri","Id","OdemeTuru"),
        new("DovizTuru","Dovizturleri","DovizTuru","MerkezBankasıKodu",false),
        new("GirisBankaDovizTuru","Dovizturleri","DovizTuru","MerkezBankasıKodu",false),
        new("RaporlamaDovizTuru","Dovizturleri","DovizTuru","MerkezBankasıKodu",false)
    };
    /// <summary>
    /// Matching ignores case, so a column named "kullaniciid" is also a member of this set.
    /// </summary>
    internal static readonly HashSet<string> GlobalIds=new("EkleyenKullaniciId DuzeltenKullaniciId KullaniciId".Split(' '),StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Pairs a numeric id with a code string.
/// </summary>
internal sealed record CooperativeCompanyCode(int Id,string Code);
/// <summary>
/// Records, for one table, a key from the source side and the key it corresponds to on the target
/// side, both kept as strings.
/// </summary>
internal sealed record CooperativeCompanyMap(string Table,string SourceKey,string TargetKey);
/// <summary>
/// Version and Codes and Maps may be null, and Confirmed starts false unless the caller sets it.
/// </summary>
internal sealed record CooperativeCompanyTransfer(int Id,int TargetId,string Scope,string? Version=null,bool Confirmed=false,CooperativeCompanyCode[]? Codes=null,CooperativeCompanyMap[]? Maps=null);
}
