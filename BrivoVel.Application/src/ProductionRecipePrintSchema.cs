/*
 * Builds the column list for the production recipe list report. Column names are grouped by data
 * type ("string", "int", "boolean", "dateTime", "decimal"), and each group's names are appended in
 * turn.
 */
namespace BrivoVel.Application
{
    /// <summary>Üretim reçetesi listesinin rapor veri sütunları.</summary>
    public static class ProductionRecipePrintSchema
    {
        public static ReportDataColumn[] ListColumns
        {
            get
            {
                var c = new List<ReportDataColumn>();
                // Each group is a comma-separated literal split in place. The final order follows
                // the group order and then the order of names inside each literal, and a new array
                // is built on each read.
                c.AddRange("Aciklama,BolumKodu,Brm,SirketKodu,Ozelkod,MKodu,MAdi,DovizTuruYazi,DovizAciklamaYazi,No,Brm2,Brm3,Degistiren,DegistirenAdiSoyadi,Ekleyen,EkleyenAdiSoyadi".Split(',').Select(n => new ReportDataColumn(n, "string")));
                c.AddRange("ReceteId,AmbarId,BrmSira,MalzemeId".Split(',').Select(n => new ReportDataColumn(n, "int")));
                c.AddRange("Aktif,Kullanimda".Split(',').Select(n => new ReportDataColumn(n, "boolean")));
                c.AddRange("Tarih,GuncellemeTarihi,DegistirmeTarihi,EklemeTarihi".Split(',').Select(n => new ReportDataColumn(n, "dateTime")));
                c.AddRange("AnaMiktari,BrmCarpani,Miktar,DovizliToplam,BrmMaliyet,BrmMaliyetDovizli,Bmaliyet2,Bmaliyet3,BrmMaliyetDovizli2,BrmMaliyetDovizli3,ToplamTutar".Split(',').Select(n => new ReportDataColumn(n, "decimal")));
                return c.ToArray();
            }
        }
    }
}
