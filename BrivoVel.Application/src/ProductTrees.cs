/*
 * Holds the field lists for a product tree header, its lines and its operations. It also decides
 * which material types each picker kind may select, lists the supply-method labels, computes waste
 * as gross minus net, and checks the parent links between tree lines. HierarchyDepths walks each
 * line's parent chain up to a root, which is marked by parent id 0. It memoises depths so a line
 * already placed is not walked again. ValidateHierarchy calls it only for its exceptions and
 * discards the depths.
 */
namespace BrivoVel.Application
{
    /// <summary>Ürün ağacı alanları, malzeme seçim kuralları ve ağaç hiyerarşisi denetimi.</summary>
    public static class ProductTrees
    {
        /// <summary>Ürün, hizmet ve malzeme seçiminde aynı sınıflandırmayı kullanır.</summary>
        public static int[] MaterialTypes(string kind) => kind switch
        {
            "products" => new[] { 0, 2, 3 },
            "services" => new[] { 4 },
            "materials" => new[] { 0, 1, 2, 9, 10 },
            _ => throw new ArgumentException("Seçim türü geçersiz.")
        };

        /// <summary>
        /// "route-materials" is not a MaterialTypes kind, so it gets its own rule: any type outside
        /// 4..6 is allowed, for example 9 passes and 5 is rejected. Every other kind goes through
        /// MaterialTypes, so an unknown kind throws ArgumentException.
        /// </summary>
        public static bool AllowsMaterial(string kind, int type)
            => kind == "route-materials" ? type is not (>= 4 and <= 6) : MaterialTypes(kind).Contains(type);
        public static ProductionField[] Header => new ProductionField[]
        {
            new("No", "No", "text"), new("Tarih", "Tarih", "date"), new("Adi", "Ürün Ağacı İsmi", "text"), new("Aciklama", "Açıklama", "text"),
            new("AnaMalzemeId", "Ana Ürün/Mlz", "integer"), new("Aktif", "Aktif", "checkbox"), new("Taslak", "Taslak", "checkbox"), new("AmbarId", "Ambar", "integer"),
            new("SonUrunKaliteKontrolSetiId", "Son Ürün Kalite Kontrol", "integer"), new("AgacTipi", "Ürün Ağacı Tipi", "integer"), new("Oncelik", "Ürün Ağacı Önceliği", "integer"),
            new("Miktar", "Miktar", "decimal"), new("Birim", "Birim", "text"), new("BirimSira", "Birim Sırası", "integer"), new("BirimCarpan", "Birim Çarpanı", "decimal"),
            new("AlttakiSeriNumarasiUretimeTasinsin", "Alttaki Seri Numarası Taşı", "checkbox"), new("UretimSeriDavranimi", "Üretimde Seri Davranım", "integer")
        };
        public static ProductionField[] Lines => new ProductionField[]
        {
            new("MalzemeId", "Malzeme", "integer"), new("UstAgacDetayId", "Üst Kalem", "integer"), new("BrutMiktar", "Brüt Miktar", "decimal"), new("NetMiktar", "Net Miktar", "decimal"),
            new("Brm", "Birim", "text"), new("BrmSira", "Birim Sırası", "integer"), new("BrmCarpan", "Birim Çarpanı", "decimal"), new("KarsilamaSekli", "Karşılama Şekli", "integer"),
            new("VaryantMalzemeTabloId", "Varyant", "integer"), new("HizmetKalemi", "Hizmet Kalemi", "checkbox"), new("HizmetFiyat", "Hizmet Birim Fiyatı", "decimal"),
            new("Aciklama", "Açıklama", "text"), new("Sira", "Sıra", "integer"), new("GCKod", "Girdi/Çıktı Türü", "integer"), new("TuketimOperasyonId", "Tüketim Operasyonu", "integer"),
            new("KaliteKontrolId", "Kalite Kontrol", "integer"), new("AmbarKodu", "Ambar", "text"), new("IsIstasyonId", "İstasyon", "integer")
        };
        public static ProductionField[] Operations => new ProductionField[]
        {
            new("OperasyonId", "Operasyon", "integer"), new("AgacDetayId", "Malzeme Kalemi", "integer"), new("UstId", "Üst Operasyon", "integer"),
            new("HazirlikSuresiDk", "Hazırlık Süresi Dk", "decimal"), new("BirimIslemSuresiDk", "Birim İşlem Süresi Dk", "decimal"), new("DagitimAgirligi", "Dağıtım Ağırlığı", "decimal"),
            new("SiraNo", "Sıra", "integer"), new("OzelMakine", "Özel Makine", "checkbox"), new("OzelMakineId", "Makine", "integer"), new("IsIstasyonId", "İstasyon", "integer"),
            new("Fason", "Fason", "checkbox"), new("Aciklama", "Açıklama", "text")
        };
        public static string[] Supply => new[] { "Stoktan", "Üretimden İş Emri İle", "Üretimden Hemen Üretim", "Fason Üretim Talep Stok", "Alım Talep Oluşturup Stok" };
        /// <summary>
        /// Nothing is clamped here, so a net of 8.5 against a gross of 10 gives 1.5, and a net
        /// above the gross gives a negative value.
        /// </summary>
        public static decimal Waste(decimal gross, decimal net) => gross - net;
        /// <summary>Üst kalem bağlantıları aynı ağaca ait olmalıdır; döngüler reddedilir.</summary>
        public static void ValidateHierarchy(IEnumerable<(int Id, int UstId)> source)
            => HierarchyDepths(source);

        /// <summary>Bileşen ilişkilerinden, kök kalemler 0 olmak üzere ağaç derinliği üretir.</summary>
        public static IReadOnlyDictionary<int, int> HierarchyDepths(IEnumerable<(int Id, int UstId)> source)
        {
            // ToDictionary throws ArgumentException when two rows share an Id, so duplicate lines
            // fail before any walk starts.
            var parents = source.ToDictionary(r => r.Id, r => r.UstId);
            var cache = new Dictionary<int, int>();
            foreach (var id in parents.Keys)
            {
                // Lines that were already given a depth while walking an earlier line's chain are
                // skipped.
                if (cache.ContainsKey(id)) continue;
                var chain = new List<int>();
                // seen covers only the current walk. Meeting the same id twice in one walk means
                // the chain loops, including a line that names itself as its parent.
                var seen = new HashSet<int>();
                var current = id;
                // The walk stops at a root (parent 0) or at an ancestor whose depth is already
                // cached. That ancestor's depth then becomes the base for the whole chain.
                while (current != 0 && !cache.ContainsKey(current))
                {
                    // A parent id that is not the Id of any row in source ends the walk with an
                    // exception, so every link must point inside the same set of rows.
                    if (!parents.TryGetValue(current, out var parent)) throw new ArgumentException("Üst kalem bu ağaca ait değil.");
                    if (!seen.Add(current)) throw new ArgumentException("Ağaçta döngüsel bağlantı kurulamaz.");
                    chain.Add(current);
                    current = parent;
                }
                // Starting from -1 makes the top of a chain that reached a root get depth 0.
                // Otherwise numbering continues from the cached ancestor.
                var depth = current == 0 ? -1 : cache[current];
                // The chain was collected from the bottom up, so it is numbered from its end. For
                // rows (1,0), (2,1), (3,2), with 3 walked first, the chain is [3,2,1] and the
                // depths come out as 1→0, 2→1, 3→2.
                for (var i = chain.Count - 1; i >= 0; i--) cache[chain[i]] = ++depth;
            }
            // Every key in source ends up in the result, and empty input returns an empty
            // dictionary.
            return cache;
        }
    }
}
