/*
 * Mutable view model with a non-nullable Tarih and Cevaplandi, and nullable CevaplamaZamani and
 * BeklemeSuresi.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class PersonelTalepViewModel
{
    public int Id { get; set; }
    public DateTime Tarih { get; set; }
    public int? PersonelId { get; set; }
    public string Eposta { get; set; }
    public string Konu { get; set; }
    public string Detay { get; set; }
    public bool Cevaplandi { get; set; }
    public string Cevaplayan { get; set; }
    public DateTime? CevaplamaZamani { get; set; }
    /// <summary>
    /// PersonelAdi is typed object, so any value can be assigned, and readers must cast or format
    /// it themselves.
    /// </summary>
    public object PersonelAdi { get; set; }

    public int? BeklemeSuresi { get; set; }
    public string CevapAciklama { get; set; }
}
