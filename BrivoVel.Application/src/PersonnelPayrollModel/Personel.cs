/*
 * Carries one personnel row as a sealed, mutable set of auto-properties with no constructor,
 * validation or methods, so every rule about which values belong together lies with whatever code
 * fills or reads it. Apart from PersonelId, every value-typed member is nullable, so a missing
 * date, amount or flag stays null and is distinct from zero, false or DateTime.MinValue. The
 * string and byte-array members have no initializer and start as null on a new instance.
 */
namespace BrivoVel.Application.PersonnelPayrollModel;

public sealed class Personel
{
    /// <summary>
    /// PersonelId is the only non-nullable number, so a freshly constructed instance reads 0 here
    /// until a caller assigns a value.
    /// </summary>
    public int PersonelId { get; set; }

    public string Kodu { get; set; }

    public string Adi { get; set; }

    public string TckNo { get; set; }

    /// <summary>
    /// Each date is DateTime? and keeps whatever Kind and time of day the caller supplies; the
    /// class compares no date with another, so it does not check AyrilmaTarihi against
    /// IseBaslangicTarihi.
    /// </summary>
    public DateTime? DogumTarihi { get; set; }

    public DateTime? IseBaslangicTarihi { get; set; }

    public DateTime? SigortaBaslangicTarihi { get; set; }

    public DateTime? AyrilmaTarihi { get; set; }

    /// <summary>
    /// Amounts are decimal? with no range or sign checks; null means unset and 0m is a stored zero,
    /// so a sum over these needs a coalescing step such as Maasi ?? 0m.
    /// </summary>
    public decimal? Maasi { get; set; }

    public string MaasAciklama { get; set; }

    /// <summary>
    /// TanimliPrim1 to 3 and TanimliEkOdeme1 to 3 each pair a decimal? with a string of the same
    /// stem ending in Aciklama; the two halves are set independently, so one can be null while the
    /// other holds a value.
    /// </summary>
    public decimal? TanimliPrim1 { get; set; }

    public string TanimliPrim1Aciklama { get; set; }

    public decimal? TanimliPrim2 { get; set; }

    public string TanimliPrim2Aciklama { get; set; }

    public decimal? TanimliPrim3 { get; set; }

    public string TanimliPrim3Aciklama { get; set; }

    public decimal? TanimliEkOdeme1 { get; set; }

    public string TanimliEkOdeme1Aciklama { get; set; }

    public decimal? TanimliEkOdeme2 { get; set; }

    public string TanimliEkOdeme2Aciklama { get; set; }

    public decimal? TanimliEkOdeme3 { get; set; }

    public string TanimliEkOdeme3Aciklama { get; set; }

    public string CepTelNo { get; set; }

    public string CepTelKisaKod { get; set; }

    public string CepTelOparator { get; set; }

    public string CepTelTarife { get; set; }

    public string EmailAdres { get; set; }

    public string Facebook { get; set; }

    public string Twitter { get; set; }

    public string AracLimit { get; set; }

    public string AracPlaka { get; set; }

    public string DepartmanKodu { get; set; }

    public string IsTanimi { get; set; }

    public string Aciklama { get; set; }

    /// <summary>
    /// Resim1 to Resim3 store the array reference they are given, so a caller that later changes
    /// that array also changes what this instance exposes.
    /// </summary>
    public byte[] Resim1 { get; set; }

    public byte[] Resim2 { get; set; }

    public byte[] Resim3 { get; set; }

    public string Adres { get; set; }

    /// <summary>
    /// Aktif, IstenAyrildi and AyrilmaTarihi are separate members with no logic linking them, so
    /// they can disagree unless the code that writes them keeps them in step.
    /// </summary>
    public bool? Aktif { get; set; }

    public string SirketKodu { get; set; }

    public string WebSite { get; set; }

    public string PersonelDerece { get; set; }

    public string PersonelKademe { get; set; }

    public decimal? ZiraatKasaTazminati { get; set; }

    public decimal? ZiraatMakamTazminati { get; set; }

    public decimal? ZiraatTabanAylik { get; set; }

    public decimal? ZiraatGosterge { get; set; }

    public decimal? DevirMatrahiSSk { get; set; }

    public bool? ZiraatOdaPersoneli { get; set; }

    /// <summary>
    /// UcretTuru is short? while UcretNevi, NetBrut and the other numeric codes are int?, so moving
    /// a value from an int code into this one needs an explicit cast.
    /// </summary>
    public short? UcretTuru { get; set; }

    public decimal? ZiraatAileYardimi { get; set; }

    public string SskSicilNo { get; set; }

    public decimal? ZiraatOzelHizmetTazminati { get; set; }

    public bool? CalismaPlanindaGorunmez { get; set; }

    /// <summary>
    /// Onay, Onaylayan and OnayZamani have plain setters; nothing stamps the time or the name when
    /// Onay changes.
    /// </summary>
    public string Onaylayan { get; set; }

    public bool? Onay { get; set; }

    public DateTime? OnayZamani { get; set; }

    public bool? YabanciUyruklu { get; set; }

    public string OzelKodu { get; set; }

    public bool? IstenAyrildi { get; set; }

    public string Cinsiyet { get; set; }

    /// <summary>
    /// The Ekleyen and Duzelten groups each keep a name string, an int? id and a DateTime? side by
    /// side, and the class fills none of them automatically.
    /// </summary>
    public string EkleyenKullaniciAdiSoyadi { get; set; }

    public int? EkleyenKullaniciId { get; set; }

    public DateTime? EklemeZamani { get; set; }

    public string DuzeltenKullaniciAdiSoyadi { get; set; }

    public int? DuzeltenKullaniciId { get; set; }

    public DateTime? DuzeltmeZamani { get; set; }

    public string MuhasebeKodu { get; set; }

    public string HizmetKoduMaas { get; set; }

    public string HizmetKoduSgk { get; set; }

    public string HizmetKoduGelirVergisi { get; set; }

    public string HizmetKoduAgi { get; set; }

    public string HizmetKoduDiger { get; set; }

    public string MasrafMerkeziKodu { get; set; }

    public string HizmetKoduFazlaCalisma { get; set; }

    public string HizmetKoduHaftaTatili { get; set; }

    public string HizmetKoduYillikIzin { get; set; }

    public string HizmetKoduSgkIsveren { get; set; }

    public string HizmetKoduIssizlikIsveren { get; set; }

    public string HizmetKoduKidem { get; set; }

    public string HizmetKoduIhbar { get; set; }

    public string HizmetKoduDamgaVergisi { get; set; }

    public int? DevirId { get; set; }

    public string HizmetKoduKesinti1 { get; set; }

    public string HizmetKoduKesinti2 { get; set; }

    public string HizmetKoduKesinti3 { get; set; }

    public string Soyad { get; set; }

    /// <summary>
    /// Each string ending in Yazi sits beside an int? or bool? of the same stem, such as
    /// OgrenimDurumu, SGKCikisNedeni, IstihdamDurumu, UcretNevi and NetBrut; nothing derives the
    /// text from the code, so updating one leaves the other unchanged.
    /// </summary>
    public int? OgrenimDurumu { get; set; }

    public string OgrenimDurumuYazi { get; set; }

    public string Unvan { get; set; }

    public int? MeslekId { get; set; }

    public int? SigortaId { get; set; }

    public string GorevKodu { get; set; }

    public int? IsyeriId { get; set; }

    public decimal? GecmisGelirVMatrahi { get; set; }

    /// <summary>
    /// GecmisGVMatrahiKullan is a bool? kept apart from the GecmisGelirVMatrahi amount; an amount
    /// can be present while the flag is null or false, and neither implies the other here.
    /// </summary>
    public bool? GecmisGVMatrahiKullan { get; set; }

    public int? SGKCikisNedeni { get; set; }

    public string SGKCikisNedeniYazi { get; set; }

    public int? IskurCikisNedeni { get; set; }

    public string IskurCikisNedeniYazi { get; set; }

    public string VergiKimlikNo { get; set; }

    public int? IstihdamDurumu { get; set; }

    public string IstihdamDurumuYazi { get; set; }

    public bool? AsgariUcret { get; set; }

    public int? UcretNevi { get; set; }

    public string UcretNeviYazi { get; set; }

    public int? NetBrut { get; set; }

    public string NetBrutYazi { get; set; }

    public int? SSKGrupId { get; set; }

    /// <summary>
    /// SSK, Issizlik, Gelir, Damga and BordroHesapla are three-state bool? values, so a reader must
    /// decide how to treat null; a test like SSK == true counts null as false.
    /// </summary>
    public bool? SSK { get; set; }

    public bool? Issizlik { get; set; }

    public bool? Gelir { get; set; }

    public bool? Damga { get; set; }

    public bool? BordroHesapla { get; set; }

    /// <summary>
    /// KanunId shares its name and int base type with PersonelKanunTanimlari.KanunId, but here it
    /// is nullable, so a personnel row can hold no value while every PersonelKanunTanimlari
    /// instance holds one, 0 by default.
    /// </summary>
    public int? KanunId { get; set; }

    public bool? EskiHukumlu { get; set; }

    public string GelirVerYontemi { get; set; }

    public bool? SakatlikIndUyg { get; set; }

    public string Seri { get; set; }

    public string AnneAdi { get; set; }

    public string BabaAdi { get; set; }

    public string DogumYeri { get; set; }

    public string MedeniHali { get; set; }

    public string KanGrubu { get; set; }

    public string Uyruk { get; set; }

    public string Dini { get; set; }

    public string Il { get; set; }

    public string Ilce { get; set; }

    public string MahalleKoy { get; set; }

    public string AileSiraNo { get; set; }

    public string VerildigiYer { get; set; }

    public string KayitNo { get; set; }

    public string No { get; set; }

    public string CiltNo { get; set; }

    public string SiraNo { get; set; }

    public string VerilisNedeni { get; set; }

    public DateTime? VerilisTarihi { get; set; }

    public string Cadde { get; set; }

    public string IcKapi { get; set; }

    public string DisKapi { get; set; }

    public string SakatlikIndUygYazi { get; set; }

    public int? SK2821GorevId { get; set; }

    public string SK2821GorevYazi { get; set; }

    public bool? MobilAdminKullanici { get; set; }

    public int? VardiyaId { get; set; }

    public int? UstYoneticiPersonelId { get; set; }
}
