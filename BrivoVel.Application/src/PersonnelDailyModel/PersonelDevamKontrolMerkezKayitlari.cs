/*
 * Mutable data holder for one record, with a nullable PuantajAktarildi flag and a free-text
 * DeviceData string.
 */
namespace BrivoVel.Application.PersonnelDailyModel;

public sealed class PersonelDevamKontrolMerkezKayitlari
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public int? KonumId { get; set; }
    public DateTime? Tarih { get; set; }
    public string? GirisSaati { get; set; }
    public string? CikisSaati { get; set; }
    /// <summary>
    /// The Dt properties sit alongside the string GirisSaati and CikisSaati; nothing here keeps the
    /// two forms in step.
    /// </summary>
    public DateTime? GirisSaatiDt { get; set; }
    public DateTime? CikisSaatiDt { get; set; }
    public int? PersonelId { get; set; }
    public int? MerkezId { get; set; }
    public bool? PuantajAktarildi { get; set; }
    public string? DeviceData { get; set; }
}
