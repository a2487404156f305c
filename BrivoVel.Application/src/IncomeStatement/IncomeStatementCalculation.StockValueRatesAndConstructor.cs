/*
 * Values the closing stock, inserts extra expense-category rows and works out monthly sales
 * percentages for an income statement. The constructor must run first: it validates the filter and
 * stores the snapshot, filter, category list and cancellation token, which every method here
 * reads. It also builds the movements dictionary, grouping document-detail rows by material id.
 * StokDegeriGetir multiplies each material's signed balance by a unit price chosen by filter.Cost.
 * IncludeExpenseCategories changes the row list it is given and returns that same list.
 */
namespace BrivoVel.Application.IncomeStatement;

public sealed partial class IncomeStatementCalculation
{
    /// <summary>
    /// Sums balance times unit price over the materials whose category code is in kategoriler,
    /// counting movements dated up to SonTarih in the filter's warehouses.
    /// </summary>
    private decimal StokDegeriGetir(DateTime SonTarih)
    {
        // When SonTarih falls on the last day of a year, it moves to midnight of the next January
        // 1, so the Tarih <= SonTarih filters also take in movements stamped exactly at that
        // midnight.
        var gun = SonTarih.AddDays(1);
        if (new DateTime(gun.Year, 1, 1).Date == gun.Date)
        {
            SonTarih = new DateTime(gun.Year, 1, 1).Date;
        }

        // With Cost 0, stock is valued by LastPurchaseStock instead of the per-material loop
        // below.
        if (filter.Cost == 0)
        {
            return LastPurchaseStock(SonTarih);
        }

        // A movement counts only if its AmbarKodu is in this array, so an empty array gives every
        // material a zero balance and null prices.
        string[] ambarkodlari = filter.Warehouses;
        // Only materials whose Turu is one of these codes, and which belong to erp.Company, are
        // valued.
        int[] listelenecekturler = [0, 1, 2, 3, 7, 8, 9, 10];

        // Every flag is true, so each query below runs; a false flag would put 0 in that field.
        bool sonalisgoster = true, sonuretimdengiris = true, sondevirgirisi = true, toplamgiris = true, songiris = true, stokgoster = true;
        var malzemeler = erp.Malzemeler.Where(malzeme => listelenecekturler.Contains(malzeme.Turu) && malzeme.SirketKodu == erp.Company).Select(malzeme =>
        {
            string kategoriAdi = malzeme.Aciklama1;
            string altkategoriAdi = malzeme.Aciklama2;
            string malzemeAdi = malzeme.Adi;
            decimal? kdv = malzeme.AlisKdv;
            string kategori = malzeme.Kategorikodu;
            string birim = malzeme.GrupKodu;

            // The latest Turu 1 movement gives the price as Net divided by AnaMiktari, with a zero
            // quantity replaced by 1. For example, Net 500 with quantity 0 gives 500. No matching
            // movement gives null.
            decimal? AlisFiyati = sonalisgoster == true ? Movements(malzeme.MalzemeId).Where(har => har.Turu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= SonTarih).
                                OrderByDescending(har => har.Tarih).Select(s =>
                                {
                                    int payda = 1;
                                    decimal? birimfiyat = s.Net / ((s.AnaMiktari == 0 ? payda : s.AnaMiktari));
                                    return birimfiyat;
                                }).FirstOrDefault() : 0;
            // Same unit-price rule, using the latest Turu 26 movement.
            decimal? UretimGiris = sonuretimdengiris == true ? Movements(malzeme.MalzemeId).Where(har => har.Turu == 26 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= SonTarih).
                                OrderByDescending(har => har.Tarih).Select(s =>
                                {
                                    int payda = 1;
                                    decimal? birimfiyat = s.Net / ((s.AnaMiktari == 0 ? payda : s.AnaMiktari));
                                    return birimfiyat;
                                }).FirstOrDefault() : 0;
            // Same unit-price rule, using the latest Turu 90 movement.
            decimal? YayinlanmamisGiris = sondevirgirisi == true ? Movements(malzeme.MalzemeId).Where(har => har.Turu == 90 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= SonTarih).
                                OrderByDescending(har => har.Tarih).Select(s =>
                                {
                                    int payda = 1;
                                    decimal? birimfiyat = s.Net / ((s.AnaMiktari == 0 ? payda : s.AnaMiktari));
                                    return birimfiyat;
                                }).FirstOrDefault() : 0;
            // Same unit-price rule, using the latest movement with GirisCikisKodu 1 of any Turu.
            decimal? Sonstiglirisifiyati = songiris == true ? Movements(malzeme.MalzemeId).Where(har => har.GirisCikisKodu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= SonTarih).
                                OrderByDescending(har => har.Tarih).Select(s =>
                                {
                                    int payda = 1;
                                    decimal? birimfiyat = s.Net / ((s.AnaMiktari == 0 ? payda : s.AnaMiktari));
                                    return birimfiyat;
                                }).FirstOrDefault() : 0;
            // Each quantity is multiplied by its GirisCikisKodu, so the balance is a signed sum.
            // An empty set sums to 0, not null.
            decimal? Bakiye = stokgoster == true ? Movements(malzeme.MalzemeId).Where(har => har.SirketKodu == erp.Company && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= SonTarih)
                                .Sum(har => har.AnaMiktari * har.GirisCikisKodu) : 0;

            string gtipKodu = malzeme.GtipKodu;
            decimal? En = malzeme.En;
            decimal? Boy = malzeme.Boy;
            decimal? Yukseklik = malzeme.Yukseklik;
            string Brm1OlcuBr = malzeme.OlcuBrm;
            string eVergiKodu = malzeme.EkVergiKodu;
            decimal? eVergiOrani = malzeme.EkVergiOrani;
            string uretiUlke = malzeme.UretimYeriUlke;
            decimal? EtiketBolen = malzeme.EtiketBolen;
            decimal? EtiketCarpan = malzeme.EtiketCarpan;
            decimal? Brm1BrutKg = malzeme.Brm1BrutKg;
            decimal? Brm1NetKg = malzeme.Brm1NetKg;
            int StokDurumu = malzeme.MalzemeId;
            decimal? FiyatDovizliMaliyet1 = malzeme.FiyatDovizliMaliyet1;
            int? FiyatDovizli = malzeme.FiyatDovizliMaliyet1DovizTuru;
            decimal? FiyatM1 = malzeme.FiyatM1;
            double SonAlisFiyati = 0;

            // Counts each zero-quantity entry as 1. For example, entry quantities 5, 0 and 3 give
            // 9.
            decimal? ToplamGiris = toplamgiris == true ? Movements(malzeme.MalzemeId).Where(har => har.GirisCikisKodu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= SonTarih)
                                .OrderByDescending(har => har.Tarih).Select(s =>
                                {
                                    int kur = 1;
                                    decimal? kodeger = s.AnaMiktari == 0 ? kur : s.AnaMiktari;
                                    return kodeger;
                                }).Sum(f => f) : 0;
            // Adds up Net over the same entry movements that ToplamGiris uses.
            decimal? Aciklama4YtlIThl = toplamgiris == true ? Movements(malzeme.MalzemeId).Where(har => har.GirisCikisKodu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= SonTarih)
                                .OrderByDescending(har => har.Tarih).Select(s => s.Net).Sum(f => f) : 0;

            return new
            {
                Aciklama1 = kategoriAdi,
                Aciklama2 = altkategoriAdi,
                Adi = malzemeAdi,
                AlisKdv = kdv,
                Kategorikodu = kategori,
                GrupKodu = birim,
                SonAlisFiyati = AlisFiyati,
                SonUretimdenGirisFiyati = UretimGiris,
                SonDevirGirisFiyati = YayinlanmamisGiris,
                SonGirisFiyati = Sonstiglirisifiyati,
                Bakiye = Bakiye,

                GtipKodu = gtipKodu,
                En = En,
                Boy = Boy,
                Yukseklik = Yukseklik,
                Brm1OlcuBr = Brm1OlcuBr,
                EVergiKodu = eVergiKodu,
                EVergiOrani = eVergiOrani,
                UretiUlke = uretiUlke,
                EtiketBolen = EtiketBolen,
                EtiketCarpan = EtiketCarpan,
                Brm1BrutKg = Brm1BrutKg,
                Brm1NetKg = Brm1NetKg,
                MalzemeId = StokDurumu,
                FiyatDovizliMaliyet1 = FiyatDovizliMaliyet1,
                FiyatDovizliMaliyet1DovizTuru = FiyatDovizli,
                FiyatM1 = FiyatM1,
                SonSatisFiyati = SonAlisFiyati,
                ToplamGiris = ToplamGiris,
                Aciklama4YtlIThl = Aciklama4YtlIThl

            };
        });
        // The categories are copied to an array once, so every Contains check below reads the same
        // list.
        var kategoriKodlari = kategoriler.ToArray();
        // malzemeler is lazy, so the per-material movement scans run only for these categories, during
        // the loop.
        var kategoridekiMalzemeler = malzemeler.Where(s => kategoriKodlari.Contains(s.Kategorikodu));

        decimal SonucToplam = 0;
        foreach (var veri in kategoridekiMalzemeler)
        {
            // Both start at 0, so a material without a usable balance or price adds nothing to the
            // total.
            decimal Adet = 0, fiyat = 0;
            // A null Bakiye makes Value throw; the empty catch leaves Adet at 0.
            try { Adet = veri.Bakiye.Value; } catch { }
            try
            {
                // Price sources are tried in order until one is non-zero: last purchase, last
                // production entry, last entry, FiyatM1, foreign-currency cost, then the Turu 90
                // entry. Convert.ToDecimal turns a null into 0, which moves on to the next source.
                if (filter.Cost == 0)
                {
                    try { fiyat = Convert.ToDecimal(veri.SonAlisFiyati); } catch { }
                    if (fiyat == 0)
                    {
                        try { fiyat = Convert.ToDecimal(veri.SonUretimdenGirisFiyati); } catch { }
                    }
                    if (fiyat == 0)
                    {
                        try { fiyat = Convert.ToDecimal(veri.SonGirisFiyati); } catch { }
                    }
                    if (fiyat == 0)
                    {
                        try { fiyat = Convert.ToDecimal(veri.FiyatM1); } catch { }
                    }
                    if (fiyat == 0)
                    {
                        // The foreign-currency cost is used only when its currency type is 1.
                        try { if (veri.FiyatDovizliMaliyet1DovizTuru == 1) { fiyat = Convert.ToDecimal(veri.FiyatDovizliMaliyet1); } } catch { }
                    }
                    if (fiyat == 0)
                    {
                        try { fiyat = Convert.ToDecimal(veri.SonDevirGirisFiyati); } catch { }
                    }
                }
                else if (filter.Cost == 1)
                {
                    // Fifo gets the warehouse code only when exactly one is selected; otherwise it
                    // gets an empty string.
                    if (ambarkodlari.Length == 1)
                    {
                        fiyat = Fifo(veri.MalzemeId, SonTarih, ambarkodlari[0]);
                    }
                    else
                    {
                        fiyat = Fifo(veri.MalzemeId, SonTarih, "");
                    }
                    // A FIFO result of zero or less falls back to the last purchase price, then
                    // the last production-entry price.
                    if (fiyat <= 0)
                    {
                        try { fiyat = Convert.ToDecimal(veri.SonAlisFiyati); } catch { }
                        if (fiyat == 0)
                        {
                            try { fiyat = Convert.ToDecimal(veri.SonUretimdenGirisFiyati); } catch { }
                        }
                    }
                }
            }
            catch { }
            // For example, a balance of 10 at price 2.5 adds 25; a negative balance lowers the
            // total.
            SonucToplam = SonucToplam + Adet * fiyat;
        }
        return SonucToplam;
    }

    /// <summary>
    /// For Opex and then Capex, adds one row for each known service category that has some non-zero
    /// monthly expense. Each row is placed just before that type's total row.
    /// </summary>
    private List<RaporVerisiGelirTablosu> IncludeExpenseCategories(List<RaporVerisiGelirTablosu> rows)
    {
        foreach (var type in new[] { "Operasyonel Giderler(Opex)", "Yatırım Giderleri (Capex)" })
        {
            var suffix = type == "Operasyonel Giderler(Opex)" ? "Opex" : "Capex";
            // Collects the expense categories that this company's materials actually use for the
            // current type.
            var definedCategories = erp.Malzemeler
                .Where(m => m.SirketKodu == erp.Company && m.GiderTuru == type)
                .Select(m => m.GiderKategorisi)
                .ToHashSet(StringComparer.Ordinal);
            List<RaporVerisiGelirTablosu> extraRows = [];
            // Rows follow the order of ServiceExpenseCategories.All; categories no material uses
            // are skipped.
            foreach (var category in ServiceExpenseCategories.All.Where(definedCategories.Contains))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Opex categories listed in Existing are skipped, because they are assumed to
                // already have rows of their own; Capex categories get no such check.
                if (suffix == "Opex" && ServiceExpenseCategories.Existing.Contains(category)) { continue; }

                var row = new RaporVerisiGelirTablosu { VeriTuru = category + " (" + suffix + ")" };
                bool hasData = false;
                for (var month = 1; month <= 12; month++)
                {
                    // Each month runs from its first moment to one millisecond before the next
                    // month starts, within filter.Year.
                    var start = new DateTime(filter.Year, month, 1);
                    var value = GiderGetirTurKategori(start, start.AddMonths(1).AddMilliseconds(-1), type, category);
                    // The row is kept only if at least one month has a non-zero value.
                    hasData |= value != 0;
                    row = VeriAta(row, month, value);
                }
                row.Toplam = row.Topla();
                if (hasData)
                {
                    extraRows.Add(row);
                }
            }

            // The rows go in just before the "<suffix> Giderleri Toplamı" row. If that row is
            // missing, FindIndex gives -1 and InsertRange throws.
            rows.InsertRange(rows.FindIndex(r => r.VeriTuru == suffix + " Giderleri Toplamı"), extraRows);
        }
        return rows;
    }

    /// <summary>
    /// Validates the filter, stores the inputs in the fields the other methods read, and indexes
    /// document details by material id.
    /// </summary>
    public IncomeStatementCalculation(IncomeSnapshot snapshot, IncomeStatementFilter input, CancellationToken cancellationToken = default)
    {
        // Validation runs before any field is assigned.
        input.Validate();
        erp = snapshot;
        filter = input;
        kategoriler = input.Categories;
        this.cancellationToken = cancellationToken;
        // Detail rows without a MalzemeId are dropped. Each group's array keeps the rows in their
        // original order.
        movements = snapshot.BelgeDetaylari
            .Where(r => r.MalzemeId.HasValue)
            .GroupBy(r => r.MalzemeId!.Value)
            .ToDictionary(g => g.Key, g => g.ToArray());
    }

    /// <summary>
    /// Returns twelve percentages, index 0 for January, each being gross sales divided by total
    /// gross sales for that month.
    /// </summary>
    public decimal[] CalculateRates()
        => Enumerable.Range(1, 12).Select(month =>
        {
            var start = new DateTime(filter.Year, month, 1);
            var end = start.AddMonths(1).AddMilliseconds(-1);
            var totalSales = ToplamSatisGetirBrut(start, end);
            // A month with zero total sales gives 0 instead of dividing by zero. Otherwise the
            // ratio is clamped to 0–100 and rounded to two places with banker's rounding; for
            // example, 1 of 3 gives 33.33.
            return totalSales == 0
                ? 0
                : decimal.Round(decimal.Clamp(SatisGetirBrut(start, end) / totalSales * 100, 0, 100), 2, MidpointRounding.ToEven);
        }).ToArray();
}
