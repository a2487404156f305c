/*
 * Plain mutable record of one work entry: Id is a required int and every other field is nullable.
 * GirisSaati and CikisSaati are strings, so any parsing or time format is up to the code that
 * reads them.
 */
namespace BrivoVel.Application.PersonnelDailyModel;

public sealed class PersonelCalisma
{
    public int Id { get; set; }
    public int? PersonelId { get; set; }
    public DateTime? Tarih { get; set; }
    public int? VardiyaId { get; set; }
    public int? Depertman { get; set; }
    public string? DepertmanAdi { get; set; }
    public string? GorevAdi { get; set; }
    public int? MainId { get; set; }
    public int? GorevId { get; set; }
    public decimal? EksikCalismaSaat { get; set; }
    public decimal? FazlaCalismaSaat { get; set; }
    public string? Aciklama { get; set; }
    public string? GirisSaati { get; set; }
    public string? CikisSaati { get; set; }
    public int? ProjeId { get; set; }
    public bool? TamCalisma { get; set; }
}
