/*
 * Two mutable shapes for a personnel record. PersonelViewModel has many non-nullable fields.
 * CreateOrUpdatePersonelRequest makes every field nullable, so a caller can leave any of them
 * unset, and it has no Id property.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class PersonelViewModel
{
    public int Id { get; set; }
    public string Adi { get; set; }
    public string DepartmanKodu { get; set; }
    public int? VardiyaId { get; set; }
    public bool? Aktif { get; set; }

    public string? CepTelNo { get; set; }


    public decimal Maasi { get; set; }
    public bool Ayrildi { get; set; }
    public string TckNo { get; set; }
    public string Kodu { get; set; }
    public string Cinsiyet { get; set; }

    public int YillikIzinGunSayisi { get; set; }

    /// <summary>
    /// SonGirisTarihi and SonCikisTarihi are non-nullable, so an unset value reads as
    /// DateTime.MinValue rather than null.
    /// </summary>
    public DateTime SonGirisTarihi { get; set; }
    public DateTime SonCikisTarihi { get; set; }

    /// <summary>
    /// AktiflikDurumu is a string separate from the nullable Aktif flag; nothing here keeps the two
    /// consistent.
    /// </summary>
    public string AktiflikDurumu { get; set; }



    public DateTime? AyrilmaTarihi { get; set; }

    public DateTime? DogumTarihi { get; set; }

    public DateTime? SigortaBaslangicTarihi { get; set; }

    public DateTime? IseBaslangicTarihi { get; set; }

    /// <summary>
    /// Admin is a nullable bool, while MobilAdminKullanici is a plain bool that defaults to false.
    /// </summary>
    public bool? Admin { get; set; }
    public bool MobilAdminKullanici { get; set; }
}

public class CreateOrUpdatePersonelRequest
{

    public string? Kodu { get; set; }
    public string? TckNo { get; set; }
    public string? SirketKodu { get; set; }
    public string? DepartmanKodu { get; set; }
    public string? Adi { get; set; }
    public string? Cinsiyet { get; set; }
    public DateTime? DogumTarihi { get; set; }
    public DateTime? IseBaslangicTarihi { get; set; }
    public DateTime? SigortaBaslangicTarihi { get; set; }
    public DateTime? AyrilmaTarihi { get; set; }

    /// <summary>
    /// Ayrildi, Maasi and YillikIzinGunSayisi are nullable here but non-nullable in
    /// PersonelViewModel, so copying a request into the view model needs a value for null.
    /// </summary>
    public bool? Ayrildi { get; set; }
    public decimal? Maasi { get; set; }
    public string? CepTelNo { get; set; }
    public bool? Aktif { get; set; }
    public bool? Admin { get; set; }

    public int? YillikIzinGunSayisi { get; set; }
    public int? VardiyaId { get; set; }
}
