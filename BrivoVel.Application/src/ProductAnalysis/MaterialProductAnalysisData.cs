/*
 * Holds the loaded rows and lookup tables for a set of materials in one object. Every list and
 * dictionary starts empty rather than null, so each can be enumerated without a null check.
 */
using System.Collections.Generic;

namespace BrivoVel.Application.ProductAnalysis
{
    public sealed class MaterialProductAnalysisData
    {
        public List<Malzeme> malzemeler { get; set; } = new();
        public List<MalzemeDetayliUrunAnalizAmbar> ambarlar { get; set; } = new();
        public List<MalzemeResimleri> resimler { get; set; } = new();
        public List<MalzemeAlternatifKodlari> alternatifler { get; set; } = new();
        public List<MalzemeMusteriKodu> musteriKodlari { get; set; } = new();
        public List<MalzemeTedarikciListesi> tedarikciler { get; set; } = new();
        public List<Fiyatlar> fiyatlar { get; set; } = new();
        public List<MalzemeDetayliUrunAnalizCari> cariler { get; set; } = new();
        public List<MalzemeDetayliUrunAnalizBelge> faturalar { get; set; } = new();
        public List<MalzemeDetayliUrunAnalizBelge> irsaliyeler { get; set; } = new();
        public List<MalzemeDetayliUrunAnalizBelge> siparisler { get; set; } = new();
        public List<MalzemeDetayliUrunAnalizBelge> teklifler { get; set; } = new();
        /// <summary>
        /// These maps are keyed by short, matching the nullable DovizTuru fields, so a null must be
        /// handled before lookup. The indexer throws KeyNotFoundException for a missing key, and
        /// TryGetValue avoids that.
        /// </summary>
        public Dictionary<short, string> dovizler { get; set; } = new();
        public Dictionary<short, decimal> guncelKurAlis { get; set; } = new();
        public Dictionary<short, decimal> guncelKurSatis { get; set; } = new();
        /// <summary>
        /// A nested map from an int key to a string-keyed table of decimals. Reading a missing
        /// outer key through the indexer throws.
        /// </summary>
        public Dictionary<int, Dictionary<string, decimal>> Stocks { get; set; } = new();
    }
}
