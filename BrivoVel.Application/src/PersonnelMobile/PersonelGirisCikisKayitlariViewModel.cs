/*
 * Mutable view model carrying a record's own fields alongside KonumEtiketi and Personel fields.
 * KonumLat and KonumLan are strings, and GirisCikisTuru comes both as a nullable int and as text.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class PersonelGirisCikisKayitlariViewModel
{
    public int Id { get; set; }
    public DateTime? Tarih { get; set; }
    public string? KonumLat { get; set; }
    public string? KonumLan { get; set; }
    public int? PersonelId { get; set; }
    public int? KonumEtiketId { get; set; }
    public int? GirisCikisTuru { get; set; }
    public string? KonumEtiketiYerGrubu { get; set; }
    /// <summary>
    /// KonumEtiketiKodu, PersonelKodu and DeviceData are declared non-nullable but have no
    /// initializer, so they are null until set.
    /// </summary>
    public string KonumEtiketiKodu { get; set; }
    public string? PersonelAdi { get; set; }
    public string PersonelKodu { get; set; }
    public string? GirisCikisTuruYazi { get; set; }
    public string DeviceData { get; set; }
}
