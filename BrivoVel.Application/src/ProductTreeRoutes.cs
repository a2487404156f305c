/*
 * Defines the input fields for a production slip header and for the route, material and operation
 * rows of a product tree. Each entry pairs a column key with a label and an input kind: text,
 * date, integer, decimal or checkbox. Every list property builds a fresh array on each read. Scale
 * folds a unit factor into the quantity and then hands the work to
 * RestaurantProductionRules.Scale.
 */
namespace BrivoVel.Application
{
    public static class ProductTreeProduction
    {
        public static ProductionField[] Header => new ProductionField[]
        {
            new("No", "Fiş No", "text"), new("Tarih", "Tarih", "date"), new("BolumKodu", "Şb/Bölüm", "text"),
            new("Durumu", "İşlem Durumu", "integer"), new("Miktar", "Üretilecek Miktar", "decimal"), new("Brm", "Birim", "text"), new("BrmSira", "Birim Sırası", "integer"), new("BrmCarpani", "Birim Çarpanı", "decimal"),
            new("PartiNo", "Parti No", "text"), new("SktTarihi", "SKT", "date"),
            new("Ozelkod", "Özel Kodu", "text"), new("Aciklama", "Açıklama", "text"), new("UretimYapan1", "Üretim Yapanlar 1", "text"),
            new("UretimYapan2", "Üretim Yapanlar 2", "text"), new("UretimMuduru", "Üretim Müdürü", "text")
        };
        /// <summary>
        /// The factor is multiplied into the quantity before delegating, while treeBase and
        /// component pass through unchanged. For example, quantity 3 with factor 12 reaches
        /// RestaurantProductionRules.Scale as quantity 36.
        /// </summary>
        public static decimal Scale(decimal treeBase, decimal quantity, decimal factor, decimal component) => RestaurantProductionRules.Scale(treeBase, quantity * factor, component);
    }
    public static class ProductTreeRoutes
    {
        public static ProductionField[] Routes => new ProductionField[]
        {
            new("HatId", "Üretim Hattı", "integer"), new("Sira", "Sıra", "integer"), new("HattaBeklemeSuresiDk", "Hatta Bekleme Süresi Dk", "decimal"),
            new("KaliteKontrolVarmi", "Kalite Kontrol Var", "checkbox"), new("SeriZorunlumu", "Seri Zorunlu", "checkbox"), new("KaliteKontrolKriterId", "Kalite Kontrol Kriteri", "integer")
        };
        /// <summary>
        /// Material and operation rows both carry UrunAgacHatDetayId, which ties each row to one
        /// route item from the Routes list.
        /// </summary>
        public static ProductionField[] Materials => new ProductionField[]
        {
            new("UrunAgacHatDetayId", "Rota Kalemi", "integer"), new("MalzemeId", "Malzeme", "integer"), new("GCKod", "Girdi/Çıktı Türü", "integer"), new("Miktar", "Miktar", "decimal"),
            new("Brm", "Birim", "text"), new("BrmSira", "Birim Sırası", "integer"), new("BrmCarpan", "Birim Çarpanı", "decimal"), new("AmbarId", "Ambar", "integer"),
            new("SeriNoZorunlu", "Seri No Zorunlu", "checkbox")
        };
        public static ProductionField[] Operations => new ProductionField[]
        {
            new("UrunAgacHatDetayId", "Rota Kalemi", "integer"), new("OperasyonId", "Operasyon", "integer"), new("HazirlikSuresiDk", "Hazırlık Süresi Dk", "decimal"),
            new("BirimIslemSuresiDk", "Birim İşlem Süresi Dk", "decimal"), new("OzelMakineId", "Özel Makine", "integer"), new("SeriNoZorunlu", "Seri No Zorunlu", "checkbox")
        };
    }
}
