/*
 * Lookup row pairing an Id with a string SSKGrupKodu and its display text.
 */
namespace BrivoVel.Application.PersonnelPayrollModel
{
    public sealed class PersonelSSKGrupKodlari
    {
        public int Id { get; set; }
        public string SSKGrupKodu { get; set; }
        public string SSKGrupYazi { get; set; }
    }
}
