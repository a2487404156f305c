/*
 * Produces the editor field lists for production recipes. The header and line lists change with
 * the advanced and common flags, and the packaging, expense, byproduct, stage, stage control and
 * quality lists are fixed. CommonLines and CommonOutputs derive the field sets used when the
 * common flag applies.
 */
namespace BrivoVel.Application
{
    public static class ProductionRecipeSchema
    {
        /// <summary>
        /// The two flags give four shapes. Common alone yields 7+4 = 11 fields, common with
        /// advanced 7+4+8 = 19, neither flag 7+6+1+3 = 17, and advanced alone 7+6+8+3 = 24.
        /// </summary>
        public static ProductionField[] Header(bool advanced, bool common)
        {
            var f = new List<ProductionField>
            {
                new("No", "No", "text"), new("Tarih", "Tarih", "date"), new("BolumKodu", "Şb / Bölüm", "department"),
                new("AmbarId", "Ambar", "integer"), new("Aktif", "Aktif", "checkbox"), new("Ozelkod", "Özel Kodu", "text"), new("Aciklama", "Açıklama", "text")
            };
            // Common swaps the product, quantity and unit block for output warehouse, general
            // waste rate and labour-cost fields. AmbarCiktiId appears in both branches, but with a
            // different label in each.
            f.AddRange(common
                ? new ProductionField[] { new("AmbarCiktiId", "Üretim Ambarı", "integer"), new("FireOrani", "Genel Fire Oranı", "decimal"), new("IscilikMasrafOrani", "İşçilik Masraf Oranı", "decimal"), new("IscilikMasrafMalzemeId", "İşçilik Masrafı", "integer") }
                : new ProductionField[] { new("MalzemeId", "Ürün", "integer"), new("Miktar", "Miktar", "decimal"), new("Brm", "Birimi", "text"), new("BrmSira", "Birim Sırası", "integer"), new("BrmCarpani", "Birim Çarpanı", "decimal"), new("AmbarCiktiId", "Ürün Ambarı", "integer") });
            // Advanced adds three extra special codes, currency, exchange rate and three cost
            // percentages. Without advanced, only a non-common recipe gets Yogunluk, and a common
            // one gets nothing.
            f.AddRange(advanced
                ? new ProductionField[] { new("Ozelkod2", "Özel Kodu 2", "text"), new("Ozelkod3", "Özel Kodu 3", "text"), new("Ozelkod4", "Özel Kodu 4", "text"), new("DovizTuru", "Döviz Türü", "integer"), new("DovizKuru", "Döviz Kuru", "decimal"), new("GumrukOran", "Gümrükleme Masraf %", "decimal"), new("FobMasrafOran", "FOB Masraf %", "decimal"), new("KomisyonOran", "Komisyon Masraf %", "decimal") }
                : common ? Array.Empty<ProductionField>() : new ProductionField[] { new("Yogunluk", "Yoğunluk", "decimal") });
            // These two cost ratios and the profit ratio appear only on non-common recipes. Their
            // labels gain a "Diğer" prefix when advanced is on.
            f.AddRange(common ? Array.Empty<ProductionField>() : new ProductionField[] { new("Diger1Oran", advanced ? "Diğer Masraf 1 %" : "Masraf 1 %", "decimal"), new("Diger2Oran", advanced ? "Diğer Masraf 2 %" : "Masraf 2 %", "decimal"), new("KarlilikOran", "Kârlılık Oranı", "decimal") });
            return f.ToArray();
        }
        /// <summary>
        /// Lines start with 9 fields, and advanced appends 5 more for 14 in all.
        /// </summary>
        public static ProductionField[] Lines(bool advanced)
        {
            var f = new List<ProductionField>
            {
                new("MalzemeId", "Malzeme", "integer"), new("Miktar", "Miktar", "decimal"), new("Brm", "Birimi", "text"), new("BrmSira", "Birim Sırası", "integer"),
                new("BrmCarpani", "Birim Çarpanı", "decimal"), new("AmbarId", "Ambar", "integer"), new("FireOran", "Fire Oranı", "decimal"), new("Aciklama", "Satır Açıklaması", "text"),
                new("BrmFiyati", "Birim Fiyatı", "decimal")
            };
            f.AddRange(advanced ? new ProductionField[] { new("KontrolFiyati", "Kontrol Fiyatı", "decimal"), new("DovizliFiyat", "Dövizli Fiyat", "decimal"), new("DovizTuru", "Döviz Türü", "integer"), new("FiyatRecetesiId", "Fiyat Bağlantısı", "integer"), new("FireHesaplanmayacak", "Fire Hesaplanmayacak", "checkbox") } : Array.Empty<ProductionField>());
            return f.ToArray();
        }
        public static ProductionField[] Packaging => new ProductionField[]
        {
            new("MalzemeId", "Malzeme", "integer"), new("AmbalajAdi", "Ambalaj Adı", "text"), new("KgOran", "Kg Oran", "decimal"), new("KgKullanim", "Kg Kullanım", "decimal"), new("Miktar", "Miktar", "decimal"),
            new("Brm", "Birimi", "text"), new("BrmSira", "Birim Sırası", "integer"), new("BrmCarpani", "Birim Çarpanı", "decimal"), new("AmbarId", "Ambar", "integer"), new("BrmFiyati", "Birim Fiyatı", "decimal"),
            new("ToplamAgirligaEkle", "Toplam Ağırlığa Ekle", "checkbox"), new("Aciklama", "Açıklama", "text"), new("KontrolFiyati", "Kontrol Fiyatı", "decimal")
        };
        /// <summary>
        /// MalzemeId is relabelled here as the expense item rather than a material.
        /// </summary>
        public static ProductionField[] Expenses => new ProductionField[]
        {
            new("MalzemeId", "Gider", "integer"), new("BrmFiyati", "Miktar Başı Gider", "decimal"), new("ToplamTutar", "Toplam Tutar", "decimal"), new("Aciklama", "Açıklama", "text")
        };
        public static ProductionField[] Byproducts => new ProductionField[]
        {
            new("MalzemeId", "Malzeme", "integer"), new("Miktar", "Miktar", "decimal"), new("Brm", "Birimi", "text"), new("BrmSira", "Birim Sırası", "integer"),
            new("BrmCarpani", "Birim Çarpanı", "decimal"), new("AmbarId", "Ambar", "integer"), new("Aciklama", "Satır Açıklaması", "text")
        };
        public static ProductionField[] Stages => new ProductionField[]
        {
            new("Sira", "Sıra", "integer"), new("Adi", "Adı", "text"), new("AsamaSuresiDk", "Aşama Süresi (Dk)", "decimal"), new("EkHazirlikSuresiDk", "Ek Hazırlık Süresi (Dk)", "decimal"),
            new("MakineId", "Makine", "integer"), new("DetayliYazi", "Detaylı Yazı", "text"), new("OzelKodu", "Özel Kodu", "text"), new("AsamaMiktari", "Aşama Miktarı", "decimal"), new("Aktif", "Aktif", "checkbox")
        };
        public static ProductionField[] StageControls => new ProductionField[]
        {
            new("Aciklama", "Açıklama", "text"), new("Turu", "Türü", "integer"), new("OnayTxt", "Onay Metni", "text"), new("RedTxt", "Red Metni", "text"),
            new("AralikDegerBasi", "Aralık Değer Başı", "decimal"), new("AralikDegerSonu", "Aralık Değer Sonu", "decimal"), new("KesinDeger", "Kesin Değer", "decimal"),
            new("KesinDegerSapma", "Kesin Değer Sapma", "decimal"), new("Grup", "Grup", "text"), new("Birim", "Birim", "text")
        };
        /// <summary>
        /// Built from the non-advanced line list with BrmFiyati removed, which leaves 8 fields, so
        /// common lines carry no unit price.
        /// </summary>
        public static ProductionField[] CommonLines => Lines(false).Where(f => f.Field != "BrmFiyati").ToArray();
        public static ProductionField[] CommonOutputs
        {
            get
            {
                var f = new List<ProductionField> { new("UretilecekUrunId", "Üretilecek Ürün", "integer"), new("Miktar", "Miktar", "decimal"), new("UretilecekUrunBirim", "Birimi", "text"), new("UretimAmbarId", "Üretim Ambarı", "integer") };
                // Twelve packaging pairs with two-digit numbering follow the four fixed output
                // fields. For example, i=1 gives AmbalajId01 and AmbalajMiktar01, and i=12 gives
                // AmbalajId12, for 28 fields in all.
                f.AddRange(Enumerable.Range(1, 12).SelectMany(i => new ProductionField[] { new($"AmbalajId{i:00}", $"Ambalaj {i:00}", "integer"), new($"AmbalajMiktar{i:00}", $"Ambalaj {i:00} Miktarı", "decimal") }));
                return f.ToArray();
            }
        }
        public static ProductionField[] Quality => new ProductionField[] { new("Kriter", "Kriter", "text"), new("OlmasiGerekenDeger", "Olması Gereken Değer", "text") };
    }
}
