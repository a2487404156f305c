/*
 * Maps each voucher selection kind to the table, id, code and name columns and the company-scoped
 * filter used to look its rows up. It also lists which header fields draw on those kinds.
 */
using System;
namespace BrivoVel.Server;

internal sealed record MaterialVoucherLookup(string Table,string Key,string Code,string Name,string Scope);
internal static class MaterialVoucherLookups
{
    /// <summary>
    /// An unknown kind throws ArgumentException instead of falling back, so callers must pass one
    /// of the ten listed keys. For example, "drivers" reads its codes from the Plaka column.
    /// </summary>
    internal static MaterialVoucherLookup Definition(string kind)=>kind switch
    {
        "materials"=>new("Malzemeler","MalzemeId","Kodu","Adi","SirketKodu=@company AND Aktif=1 AND Turu NOT IN(4,5)"),
        "customers"=>new("Cariler","CariId","Kodu","Adi","SirketKodu=@company"),
        "personnel"=>new("Personel","PersonelId","Kodu","Adi","SirketKodu=@company"),
        "machines"=>new("Makineler","Id","Kodu","Adi","SirketKodu=@company"),
        "projects"=>new("ProjeKodlari","Id","Kodu","Adi","SirketKodu=@company AND Durumu=0"),
        "locations"=>new("DepoAdresUrunYerleriListesi","Id","Kodu","Aciklama","SirketKodu=@company"),
        "imports"=>new("DisTicaretIthalatFisleri","Id","No","CariHesapAdi","SirketKodu=@company"),
        "bonded"=>new("AntrepoTransferTakipKodlari","Id","No","Aciklama","SirketKodu=@company"),
        "carriers"=>new("TasiyiciFirma","Id","Kodu","Adi","SirketKodu=@company"),
        "drivers"=>new("TasiyiciPersoneller","Id","Plaka","Adi","SirketKodu=@company"),
        _=>throw new ArgumentException("Fiş seçim türü geçersiz.")
    };
    /// <summary>
    /// Each entry links a client-side field name to its database column, a lookup kind and a
    /// display label. Every Kind here resolves in Definition.
    /// </summary>
    internal static readonly (string Client,string Column,string Kind,string Label)[] Header=
    [("CustomerId","CariId","customers","Cari Hesap"),
     ("PersonnelId","PersonelId","personnel","Teslim Alan Personel"),
     ("MachineId","MakineId","machines","Teslim Edilen Makine"),
     ("BondedTrackingId","AntrepoTransferTakipId","bonded","Antrepo Takip Kodu"),
     ("CarrierId","TasiyiciFirmaId","carriers","Taşıyıcı Firma"),
     ("DriverId","TasiciPersonelId","drivers","Taşıyıcı Araç Personel")];
}
