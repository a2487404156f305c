/*
 * Mutable request shape with non-nullable dates, strings and flags. The strings have no
 * initializer, so they stay null until set. ToplamGun is a decimal, so fractional values fit, and
 * nothing here ties it to IzinBaslangic and IzinBitis.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class CreateOrUpdatePersonelIzinTalebiRequest
{
    public int Id { get; set; }
    public int PersonelId { get; set; }
    public DateTime IzinBaslangic { get; set; }
    public DateTime IzinBitis { get; set; }
    public DateTime TalepTarihi { get; set; }
    public string IzinTuru { get; set; }
    public string IzinDurumu { get; set; }
    public string Aciklama { get; set; }
    public decimal ToplamGun { get; set; }
    public bool RaporluIzin { get; set; }
    public bool YillikIzin { get; set; }
}
