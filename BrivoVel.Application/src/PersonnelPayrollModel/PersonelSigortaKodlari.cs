/*
 * Lookup row pairing an Id with a string SigortaKodu and its text, with no validation of either.
 */
namespace BrivoVel.Application.PersonnelPayrollModel
{
    /// <summary>
    /// Sigorta kodları sınıfı
    /// </summary>
    public sealed class PersonelSigortaKodlari
    {
        public int Id { get; set; }
        public string SigortaKodu { get; set; }
        public string SigortaYazi { get; set; }
    }
    
}
