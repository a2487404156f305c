/*
 * Request shape with a required int Id and nullable Tarih, PersonelId and GirisCikisTuru values.
 */
namespace BrivoVel.Application.PersonnelMobile;

public sealed class GirisCikisGuncelleRequest
{
    public int Id { get; set; }
    public DateTime? Tarih { get; set; }
    public int? PersonelId { get; set; }
    public int? GirisCikisTuru { get; set; }  // opsiyonel
}
