/*
 * Holds one KanunId with its KanunKodu and KanunAdi strings, with no behaviour.
 */
namespace BrivoVel.Application.PersonnelPayrollModel;

public sealed class PersonelKanunTanimlari
{
    public int KanunId { get; set; }

    public string KanunKodu { get; set; }

    public string KanunAdi { get; set; }
}
