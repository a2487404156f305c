/*
 * Mutable data holder with an Id, and with BaslangicSaat and BitisSaat kept as nullable strings
 * that are not parsed here.
 */
namespace BrivoVel.Application.PersonnelDailyModel;

public sealed class PersonelVardiya
{
    public int Id { get; set; }
    public string? Aciklama { get; set; }
    public string? BaslangicSaat { get; set; }
    public string? BitisSaat { get; set; }
    public string? SirketKodu { get; set; }
}
