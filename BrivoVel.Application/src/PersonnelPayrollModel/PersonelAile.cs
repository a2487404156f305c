/*
 * Plain family-member record for a person, made only of settable auto-properties, with no
 * validation, defaults or behaviour of its own.
 */
using System;

namespace BrivoVel.Application.PersonnelPayrollModel
{
    public sealed class PersonelAile
    {
        public int ID { get; set; }
        /// <summary>
        /// Nullable, so a row can exist without a linked person, and the bool? fields below
        /// likewise keep null apart from false.
        /// </summary>
        public int? PersonelId { get; set; }
        public string Adi { get; set; }
        public string TckNo { get; set; }
        public DateTime? DogumTarihi { get; set; }
        public string DogumYeri { get; set; }
        public string Yakınligi { get; set; }
        public string CocukIseDurumu { get; set; }
        public string Cinsiyet { get; set; }
        public string BabaAdi { get; set; }
        public string AnaAdi { get; set; }
        public string Uyrugu { get; set; }
        public bool? AdresKarttan { get; set; }
        public string Adres { get; set; }
        public string CepTel { get; set; }
        public bool? AgiTabii { get; set; }
    }
}
