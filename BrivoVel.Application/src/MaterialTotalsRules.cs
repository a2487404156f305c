/*
 * Builds one material's totals row from its card values and a list of stock movements, in either
 * an opening/closing-stock layout or a full totals layout. Calculate keeps the movements that are
 * in the filter's warehouses and not after its end, and splits off the in-period part. It fills
 * computed keys into a copy of the card, then projects the row onto OpeningFields or Fields and
 * adds id. The static arrays set that output order and mark which fields are numeric or monetary,
 * and every sum goes through Sum.
 */
namespace BrivoVel.Application;

/// <summary>Depo malzeme toplamı satır hesapları.</summary>
public sealed record MaterialTotalMovement(DateTime Date, int Direction, int Type, decimal? Quantity, decimal? Net, string Warehouse);

/// <summary>Eski toplam sorgusunun SQL tanım sırasıyla alan sözlüğünü üretir.</summary>
public static class MaterialTotalsRules
{
    public static readonly string[] CardFields = ["Aciklama1", "Aciklama2", "Adi", "AlisKdv", "AltKategorikodu", "Brm1", "Brm2", "Brm3", "Brm2Carpan", "Brm3Carpan", "GrupKodu", "Kategorikodu", "Kdv", "Kodu", "MalzemeId", "OdemeKodu", "Ozelkod1", "Ozelkod2", "Ozelkod3", "Ozelkod4", "Ozelkod5", "StokDurmaGunSayisi", "Aktif", "MalzemeSinifId", "GtipKodu", "En", "Boy", "Yukseklik", "OlcuBrm", "EkVergiKodu", "EkVergiOrani", "UretimYeriUlke", "EtiketBolen", "EtiketCarpan", "Brm1BrutKg", "Brm1NetKg"];

    public static readonly string[] Totals = ["ToplamGirisMiktar", "ToplamGirisNetTutar", "ToplamCikisMiktar", "ToplamCikisNetTutar", "ToplamAlisMiktar", "ToplamAlisNetTutar", "ToplamSatisMiktar", "ToplamSatisNetTutar", "ToplamSatisIadeMiktar", "ToplamSatisIadeNetTutar", "ToplamAlimIadeMiktar", "ToplamAlimIadeNetTutar"];

    public static readonly string[] OpeningFields = ["Kodu", "MalzemeAdı", "AltKategoriAdi", "KategoriAdi", "DevirStok", "SayimEksigi", "SayimFazlasi", "UretimMiktari", "SarfEdilen", "Fire", "IadeGelen", "IadeGiden", "SatisMiktari", "AlisMiktari", "SatisTutari", "AlisTutari", "SonStok", "TurAdi", "Aktif"];

    /// <summary>
    /// After the hand-listed keys, this takes CardFields from index 24 on (GtipKodu through
    /// Brm1NetKg) and then the twelve Totals. The card key Adi is not listed, so it reaches the
    /// output only as MalzemeAdı.
    /// </summary>
    public static readonly string[] Fields = [.. new[] { "Aciklama1", "Aciklama2", "MalzemeAdı", "AlisKdv", "AltKategorikodu", "AltKategoriAdi", "Brm1", "Brm2", "Brm3", "Brm2Carpan", "Brm3Carpan", "GrupKodu", "Kategorikodu", "KategoriAdi", "Kdv", "Kodu", "MalzemeId", "OdemeKodu", "Ozelkod1", "Ozelkod2", "Ozelkod3", "Ozelkod4", "Ozelkod5", "StokDurmaGunSayisi", "Aktif", "MalzemeSinifId", "Bakiye", "Brm1Barkodu", "Brm2Barkodu", "SatisFiyati", "AlisFiyati", "TurAdi" }
        .Concat(CardFields.Skip(24))
        .Concat(Totals)];

    /// <summary>
    /// Skip(4).Take(13) picks the OpeningFields entries DevirStok through SonStok, leaving out the
    /// leading text columns and TurAdi and Aktif.
    /// </summary>
    public static readonly HashSet<string> Numeric = [.. new[] { "AlisKdv", "Brm2Carpan", "Brm3Carpan", "Kdv", "StokDurmaGunSayisi", "Bakiye", "SatisFiyati", "AlisFiyati", "En", "Boy", "Yukseklik", "EkVergiOrani", "EtiketBolen", "EtiketCarpan", "Brm1BrutKg", "Brm1NetKg" }
        .Concat(Totals)
        .Concat(OpeningFields.Skip(4).Take(13))];

    /// <summary>
    /// Money fields are the four price and amount fields plus the six Totals names that end in
    /// NetTutar.
    /// </summary>
    public static readonly HashSet<string> Monetary = [.. new[] { "SatisFiyati", "AlisFiyati", "SatisTutari", "AlisTutari" }
        .Concat(Totals.Where(f => f.EndsWith("NetTutar"))) ];

    /// <summary>Tarih/depo penceresindeki açılış/dönem hareketlerinden malzeme toplam satırını üretir.</summary>
    public static Dictionary<string, object?> Calculate(
        StockStatusFilter filter,
        IReadOnlyDictionary<string, object?> card,
        IEnumerable<MaterialTotalMovement> source,
        bool opening)
    {
        StockStatusRules.Validate(filter);
        var start = filter.From.ToDateTime(TimeOnly.MinValue);
        var end = ReportPrintRules.End(filter.To);
        // moves keeps history from before the start so that balances include it. period is the
        // same set from start onward, and Q, T and the direction totals use it.
        var moves = source.Where(r => filter.Warehouses.Contains(r.Warehouse) && r.Date <= end).ToArray();
        var period = moves.Where(r => r.Date >= start).ToArray();
        // The row is a new dictionary, so the keys added below do not change the caller's card.
        var row = card.ToDictionary(p => p.Key, p => p.Value);
        row["id"] = card["MalzemeId"];
        row["MalzemeAdı"] = card.GetValueOrDefault("Adi");
        if (opening)
        {
            // Example: +10 before start and -4 inside the period give DevirStok 10 and SonStok 6.
            // A null Quantity makes the product null, and Sum skips it.
            row["DevirStok"] = Sum(moves.Where(r => r.Date < start), r => r.Quantity * r.Direction);
            row["SayimEksigi"] = Q([22]); row["SayimFazlasi"] = Q([21]);
            row["UretimMiktari"] = Q([26]); row["SarfEdilen"] = Q([25]); row["Fire"] = Q([27]);
            row["IadeGelen"] = Q([3, 13]); row["IadeGiden"] = Q([6, 16]);
            row["SatisMiktari"] = Q([8, 18]); row["AlisMiktari"] = Q([1, 11]);
            row["SatisTutari"] = T([8, 18]); row["AlisTutari"] = T([1, 11]);
            row["SonStok"] = Sum(moves, r => r.Quantity * r.Direction);
        }
        else
        {
            row["Bakiye"] = Sum(moves, r => r.Quantity * r.Direction);
            // A zero quantity counts as 1 here and in Q, while a null one is skipped. Rows whose
            // Direction is neither 1 nor -1 fall into neither total but still affect Bakiye.
            row["ToplamGirisMiktar"] = Sum(period.Where(r => r.Direction == 1), r => r.Quantity == 0 ? 1 : r.Quantity);
            row["ToplamGirisNetTutar"] = Sum(period.Where(r => r.Direction == 1), r => r.Net);
            row["ToplamCikisMiktar"] = Sum(period.Where(r => r.Direction == -1), r => r.Quantity == 0 ? 1 : r.Quantity);
            row["ToplamCikisNetTutar"] = Sum(period.Where(r => r.Direction == -1), r => r.Net);
            // Each pair of type codes fills one Toplam…Miktar and Toplam…NetTutar pair, which
            // covers the eight Totals names not set above.
            foreach (var (name, types) in new[] { ("Alis", new[] { 1, 11 }), ("Satis", new[] { 8, 18 }), ("SatisIade", new[] { 3, 13 }), ("AlimIade", new[] { 6, 16 }) })
            { row["Toplam" + name + "Miktar"] = Q(types); row["Toplam" + name + "NetTutar"] = T(types); }
        }
        // Fields missing from the row come out as null, and id is appended after the list, which
        // has no id key of its own.
        return (opening ? OpeningFields : Fields).ToDictionary(f => f, f => row.GetValueOrDefault(f)).Concat([new("id", row["id"])]).ToDictionary(p => p.Key, p => p.Value);

        // Both local functions read period, so the per-type totals never include movements from
        // before start.
        decimal? Q(int[] types) => Sum(period.Where(r => types.Contains(r.Type)), r => r.Quantity == 0 ? 1 : r.Quantity);
        decimal? T(int[] types) => Sum(period.Where(r => types.Contains(r.Type)), r => r.Net);
    }
    /// <summary>
    /// Returns null when no row yields a value, which keeps "no data" apart from a real zero. For
    /// example, 5, null and -2 give 3.
    /// </summary>
    static decimal? Sum(IEnumerable<MaterialTotalMovement> rows, Func<MaterialTotalMovement, decimal?> select)
    {
        var values = rows.Select(select).Where(v => v.HasValue).ToArray();
        return values.Length is 0 ? null : values.Sum(v => v!.Value);
    }
}
