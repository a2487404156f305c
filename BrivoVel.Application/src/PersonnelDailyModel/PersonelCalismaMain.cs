/*
 * Mutable data holder with an int Id and nullable fields. It carries both a numeric Durumu and a
 * text DurumYazi, and has no behaviour of its own.
 */
namespace BrivoVel.Application.PersonnelDailyModel;

public sealed class PersonelCalismaMain
{
    public int Id { get; set; }
    public string? Aciklama { get; set; }
    public DateTime? Tarih { get; set; }
    public int? VardiyaId { get; set; }
    public int? Durumu { get; set; }
    public string? DurumYazi { get; set; }
    public string? Onaylayan { get; set; }
    public bool? Onay { get; set; }
    public DateTime? OnayZamani { get; set; }
    public int? ProjeId { get; set; }
}
