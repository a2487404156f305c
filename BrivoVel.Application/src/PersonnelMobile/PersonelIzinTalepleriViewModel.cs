/*
 * Mutable view model that mixes non-nullable dates with nullable IslemTarihi, IzınGerceklesti and
 * ToplamGun.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class PersonelIzinTalepleriViewModel
{
    public int Id { get; set; }
    public int? PersonelId { get; set; }
    /// <summary>
    /// IzınBitis, IzınBaslangic, IzınGerceklesti and IzınTuru are spelled with a dotless ı, unlike
    /// IzinDurumu, so serialized names and mappings must use that exact spelling.
    /// </summary>
    public DateTime IzınBitis { get; set; }
    public DateTime IzınBaslangic { get; set; }
    public DateTime TalepTarihi { get; set; }
    public string Aciklama { get; set; }
    public bool? IzınGerceklesti { get; set; }
    public string IzinDurumu { get; set; }
    public string IslemYapan { get; set; }
    public DateTime? IslemTarihi { get; set; }
    public string PersonelAdi { get; set; }
    public decimal? ToplamGun { get; set; }
    public string IzınTuru { get; set; }
    public string OnayAciklama { get; set; }
}
