/*
 * Builds an inventory valuation table from the selected warehouses, categories, end date and
 * costing method. It reads the filter controls and chooses which price subqueries the costing
 * method needs. It then composes one LINQ query over Malzemeler whose projection does correlated
 * lookups of movements, orders, prices and barcodes for each material. The query runs only when
 * the foreach enumerates it, after the active/inactive filter is added. Each result is then
 * costed, turned into derived quantities and amounts, and appended to a DataTable whose column
 * order matches the Rows.Add argument order. Nulls and failures in the per-row step are caught and
 * leave the affected value at its default.
 */
using System;
using System.Data;
using System.Linq;
using BrivoVel.Contracts;


namespace BrivoVel.Application
{
    public sealed partial class AccountingInventoryProjection
    {
        /// <summary>
        /// Returns one row per listed material with 29 columns. The costing method is
        /// comboBoxEditMaliyetYontemi index 0 to 5, and an index outside that range leaves every
        /// unit cost at 0.
        /// </summary>
        public DataTable OfficialInventory()
        {
            // The context is disposed when the method returns, so the deferred query must be fully
            // enumerated before then, which the foreach below does.
            using var erp = data;
            // The first pass counts checked warehouses to size the array, and the second copies
            // the value of each item whose state is not Unchecked. With no warehouse selected,
            // every ambarkodlari.Contains test is false, so all movement and order figures come
            // out empty or zero.
            var ambarsayisi = 0;
            for (int i = 0; i < checkedComboBoxEditAmbar.Properties.Items.Count; i++) { if (checkedComboBoxEditAmbar.Properties.Items[i].CheckState == CheckState.Checked) ambarsayisi++; }
            string[] ambarkodlari = new string[ambarsayisi];
            ambarsayisi = 0;
            for (int i = 0; i < checkedComboBoxEditAmbar.Properties.Items.Count; i++) { if (checkedComboBoxEditAmbar.Properties.Items[i].CheckState != CheckState.Unchecked) { ambarkodlari[ambarsayisi] = checkedComboBoxEditAmbar.Properties.Items[i].Value.ToString(); ambarsayisi++; } }

            // Categories are gathered the same way. Here an empty selection filters out every
            // material, so the table has no rows.
            var kategorisayisi = 0;
            for (int i = 0; i < checkedComboBoxEditKategori.Properties.Items.Count; i++) { if (checkedComboBoxEditKategori.Properties.Items[i].CheckState == CheckState.Checked) kategorisayisi++; }
            string[] kategorikodlari = new string[kategorisayisi];
            kategorisayisi = 0;
            // A null Value makes ToString throw, and an empty string is stored in that slot
            // instead.
            for (int i = 0; i < checkedComboBoxEditKategori.Properties.Items.Count; i++) { if (checkedComboBoxEditKategori.Properties.Items[i].CheckState != CheckState.Unchecked) { try { kategorikodlari[kategorisayisi] = checkedComboBoxEditKategori.Properties.Items[i].Value.ToString(); } catch { kategorikodlari[kategorisayisi] = ""; } kategorisayisi++; } }

            // Only types 0 to 3 are listed, so the TurAdi branches for 4 to 6 never apply to
            // returned rows.
            int[] listelenecekturler = { 0, 1, 2, 3 };
            // The cutoff is the chosen day at 23:59:59 plus 99 milliseconds. Every movement and
            // order query keeps only rows with Tarih at or before it.
            var tarihbit = dateEdit2.DateTime.Date
                .AddHours(23)
                .AddMinutes(59)
                .AddSeconds(59)
                .AddMilliseconds(99);

            // The resulting predicate is appended with .Where to every movement query in the
            // projection, but not to the order query that feeds RezerveMiktar.
            BelgeDetayGizliBelgeSeciminiAl(out var gizliBelgeTuru, out var gizliBelgeArananHarGizlimi);
            var gizliBelgeKosulu = BelgeDetayGizliBelgeKosulu(gizliBelgeTuru, gizliBelgeArananHarGizlimi);

            // When one of these flags is false its projected field becomes 0. Of them, only
            // songiris, toplamgiris, sonuretimdengiris and sonalisgoster are changed by the
            // costing method below.
            bool stokgoster = true;

            bool alisgoster = true;
            bool satisgoster = true;
            bool rezervemiktar = true;
            bool EmanetMiktargoster = true;
            bool EmanetSonuMiktargoster = true;

            bool sonalisgoster = true;
            bool sonuretimdengiris = true;
            bool sondevirgirisi = true;
            bool toplamgiris = true;
            bool songiris = true;

            if (comboBoxEditMaliyetYontemi.SelectedIndex == 0)
            {
                // Index 0 keeps SonAlisFiyati, SonUretimdenGirisFiyati and SonDevirGirisFiyati for
                // the fallback chain in the row loop.
                songiris = false;
                toplamgiris = false;
            }
            else if (comboBoxEditMaliyetYontemi.SelectedIndex == 1)
            {
                // Index 1 averages over all entries, so it needs ToplamGiris and
                // ToplamGirisMaliyeti rather than the latest prices.
                songiris = false;
                toplamgiris = true;
                sonuretimdengiris = false;
                sonalisgoster = false;
            }
            else if (comboBoxEditMaliyetYontemi.SelectedIndex == 2)
            {
                // Indexes 2 to 4 cost from Fifo or from defined prices. SonDevirGirisFiyati is
                // still computed because its flag is never cleared.
                songiris = false;
                toplamgiris = false;
                sonuretimdengiris = false;
                sonalisgoster = false;
            }
            else if (comboBoxEditMaliyetYontemi.SelectedIndex == 3)
            {
                songiris = false;
                toplamgiris = false;
                sonuretimdengiris = false;
                sonalisgoster = false;
            }
            else if (comboBoxEditMaliyetYontemi.SelectedIndex == 4)
            {
                songiris = false;
                toplamgiris = false;
                sonuretimdengiris = false;
                sonalisgoster = false;
            }
            else if (comboBoxEditMaliyetYontemi.SelectedIndex == 5)
            {
                // Index 5 keeps SonAlisFiyati and SonUretimdenGirisFiyati as the fallback when
                // Fifo gives zero or less.
                songiris = false;
                toplamgiris = false;
                sonuretimdengiris = true;
                sonalisgoster = true;
            }

            // Selects materials of the listed types in this company that are not hidden from
            // reports and whose category is selected. Each projected field is a correlated lookup
            // per material. The four latest-price fields filter movements by Turu 1, 26 and 90 and
            // by GirisCikisKodu 1 respectively, and take the newest by Tarih. Barcodes come from
            // BirimSira 1 and 2. SatisFiyati and AlisFiyati take the first active price of Turu 0
            // and 1 with all three account codes "*" whose validity range contains now rather than
            // the cutoff.
            var azmalzeme = erp.Malzemeler.Where(malzeme => listelenecekturler.Contains(malzeme.Turu) && malzeme.SirketKodu == company && malzeme.RaporlardaGizle != true && kategorikodlari.Contains(malzeme.Kategorikodu))
                .Select(malzeme => new
                {
                    malzeme.Aciklama1,
                    malzeme.Aciklama2,
                    malzeme.Adi,
                    malzeme.AlisKdv,
                    malzeme.AltKategorikodu,
                    AltKategoriAdi = erp.MalzemeAltKategoriler.Where(k => k.SirketKodu == company && k.AltKategorikodu == malzeme.AltKategorikodu).FirstOrDefault()?.Adi,
                    malzeme.Brm1,
                    malzeme.Brm2,
                    malzeme.Brm3,
                    malzeme.Brm2Carpan,
                    malzeme.Brm3Carpan,
                    malzeme.GrupKodu,
                    malzeme.Kategorikodu,
                    KategoriAdi = erp.MalzemeKategorileri.Where(k => k.SirketKodu == company && k.Kategorikodu == malzeme.Kategorikodu).FirstOrDefault()?.Adi,
                    malzeme.Kdv,
                    malzeme.Kodu,
                    malzeme.MalzemeId,
                    malzeme.OdemeKodu,
                    malzeme.Ozelkod1,
                    malzeme.Ozelkod2,
                    malzeme.Ozelkod3,
                    malzeme.Ozelkod4,
                    malzeme.Ozelkod5,
                    malzeme.StokDurmaGunSayisi,
                    malzeme.Aktif,
                    malzeme.MalzemeSinifId,

                    SonAlisFiyati = sonalisgoster == false ? 0 : erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.Turu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).OrderByDescending(har => har.Tarih).Select(s => (((s.Net ?? 0) + (s.YansiyanAntrepoMasraflariNet ?? 0) + (s.YansiyanGiderlerNet ?? 0) + (s.YansiyanDisTicaretMasraflari ?? 0) - (s.YansiyanFiyatFarkiHizmetBedeliGelirleri ?? 0)) / (s.AnaMiktari == 0 ? 1 : s.AnaMiktari))).FirstOrDefault(),
                    SonUretimdenGirisFiyati = sonuretimdengiris == false ? 0 : erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.Turu == 26 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).OrderByDescending(har => har.Tarih).Select(s => (((s.Net ?? 0) + (s.YansiyanAntrepoMasraflariNet ?? 0) + (s.YansiyanGiderlerNet ?? 0) + (s.YansiyanDisTicaretMasraflari ?? 0) - (s.YansiyanFiyatFarkiHizmetBedeliGelirleri ?? 0)) / (s.AnaMiktari == 0 ? 1 : s.AnaMiktari))).FirstOrDefault(),
                    SonDevirGirisFiyati = sondevirgirisi == false ? 0 : erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.Turu == 90 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).OrderByDescending(har => har.Tarih).Select(s => (((s.Net ?? 0) + (s.YansiyanAntrepoMasraflariNet ?? 0) + (s.YansiyanGiderlerNet ?? 0) + (s.YansiyanDisTicaretMasraflari ?? 0) - (s.YansiyanFiyatFarkiHizmetBedeliGelirleri ?? 0)) / (s.AnaMiktari == 0 ? 1 : s.AnaMiktari))).FirstOrDefault(),
                    SonGirisFiyati = songiris == false ? 0 : erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.GirisCikisKodu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).OrderByDescending(har => har.Tarih).Select(s => (((s.Net ?? 0) + (s.YansiyanAntrepoMasraflariNet ?? 0) + (s.YansiyanGiderlerNet ?? 0) + (s.YansiyanDisTicaretMasraflari ?? 0) - (s.YansiyanFiyatFarkiHizmetBedeliGelirleri ?? 0)) / (s.AnaMiktari == 0 ? 1 : s.AnaMiktari))).FirstOrDefault(),
                    Bakiye = stokgoster == false ? 0 : erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.SirketKodu == company && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).Sum(har => (har.AnaMiktari) * har.GirisCikisKodu),
                    Brm1Barkodu = erp.MaterialBarcodes(malzeme.MalzemeId).Where(bark => bark.MalzemeId == malzeme.MalzemeId && bark.BirimSira == 1)?.FirstOrDefault()?.Barkod,
                    StokBarkodu2 = erp.MaterialBarcodes(malzeme.MalzemeId).Where(bark => bark.MalzemeId == malzeme.MalzemeId && bark.BirimSira == 2)?.FirstOrDefault()?.Barkod,
                    SatisFiyati = satisgoster == false ? 0 : erp.MaterialPrices(malzeme.MalzemeId).Where(fiy => fiy.MalzemeId == malzeme.MalzemeId && fiy.CariGrupKodu == "*" && fiy.Turu == 0 && fiy.Aktif == true && fiy.BaslangicTarihi <= now && fiy.BitisTarihi >= now && fiy.CariAltGrupKodu == "*" && fiy.CariKodu == "*")?.FirstOrDefault()?.Fiyat,
                    AlisFiyati = alisgoster == false ? 0 : erp.MaterialPrices(malzeme.MalzemeId).Where(fiy => fiy.MalzemeId == malzeme.MalzemeId && fiy.CariGrupKodu == "*" && fiy.Turu == 1 && fiy.Aktif == true && fiy.BaslangicTarihi <= now && fiy.BitisTarihi >= now && fiy.CariAltGrupKodu == "*" && fiy.CariKodu == "*")?.FirstOrDefault()?.Fiyat,
                    TurAdi = malzeme.Turu == 0 ? "Ticari Malzeme" : malzeme.Turu == 1 ? "Hammadde" : malzeme.Turu == 2 ? "Yarı Mamül" : malzeme.Turu == 3 ? "Mamül" : malzeme.Turu == 4 ? "Hizmet Kartı" : malzeme.Turu == 5 ? "Malzeme Sınıfı" : malzeme.Turu == 6 ? "Malzeme Sınıfı Hizmet" : "",
                    RezerveMiktar = rezervemiktar == false ? 0 : erp.MaterialOrders(malzeme.MalzemeId).Where(har => har.SirketKodu == company && har.MalzemeId == malzeme.MalzemeId && har.RezerveEdilsin == true && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit && har.KalemSevkIptal != true).Sum(har => (har.AnaMiktari) - ((har.GerceklesenAnaMiktar > har.AnaMiktari) ? har.AnaMiktari : har.GerceklesenAnaMiktar)),
                    StokGtipKodu = malzeme.GtipKodu,
                    StokEn = malzeme.En,
                    StokBoy = malzeme.Boy,
                    StokEn2 = malzeme.Yukseklik,
                    StokOlcuBrm = malzeme.OlcuBrm,

                    EkVergiKodu = malzeme.EkVergiKodu,
                    EkVergiOrani = malzeme.EkVergiOrani,
                    UretimYeriUlke = malzeme.UretimYeriUlke,
                    EtiketBolen = malzeme.EtiketBolen,
                    EtiketCarpan = malzeme.EtiketCarpan,
                    Brm1BrutKg = malzeme.Brm1BrutKg,
                    Brm1NetKg = malzeme.Brm1NetKg,

                    StokAgirlikli = 0d,

                    ToplamGiris = toplamgiris == false ? 0 : erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.GirisCikisKodu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).Select(s =>
                    (s.AnaMiktari == 0 ? 1 : s.AnaMiktari))
                    .Sum(),

                    ToplamGirisMaliyeti = toplamgiris == false ? 0 : erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.GirisCikisKodu == 1 && har.MalzemeId == malzeme.MalzemeId && ambarkodlari.Contains(har.AmbarKodu) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).Select(s => (s.Net ?? 0) + (s.YansiyanAntrepoMasraflariNet ?? 0) + (s.YansiyanGiderlerNet ?? 0) + (s.YansiyanDisTicaretMasraflari ?? 0) - (s.YansiyanFiyatFarkiHizmetBedeliGelirleri ?? 0)).Sum(s => (s)),
                    EmanetMiktar = (EmanetMiktargoster == false && EmanetSonuMiktargoster == false) ? 0 : (
                    erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.SirketKodu == company && har.MalzemeId == malzeme.MalzemeId && har.Emanet == true && har.EmanetStoktanDusulsun == false && har.GirisCikisKodu != 0 && ambarkodlari.Contains(har.AmbarKodu) && (har.Turu == 8 || har.Turu == 7 || har.Turu == 6) && har.Tarih <= tarihbit).Where(gizliBelgeKosulu).Sum(har => har.AnaMiktari) -
                    (erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.SirketKodu == company && har.MalzemeId == malzeme.MalzemeId && har.GirisCikisKodu != 0 && har.EmanetSevkId > 0 && (har.Turu == 18 || har.Turu == 16) && har.Tarih <= tarihbit && ambarkodlari.Contains(har.AmbarKodu)).Where(gizliBelgeKosulu).Sum(har => har.AnaMiktari) != null ? erp.MaterialMovements(malzeme.MalzemeId).Where(har => har.SirketKodu == company && har.MalzemeId == malzeme.MalzemeId && har.GirisCikisKodu != 0 && har.EmanetSevkId > 0 && (har.Turu == 18 || har.Turu == 16) && har.Tarih <= tarihbit && ambarkodlari.Contains(har.AmbarKodu)).Where(gizliBelgeKosulu).Sum(har => har.AnaMiktari) : 0)
                    )
                });

            // Index 0 keeps active materials, index 1 inactive ones, and any other index applies
            // no filter. The filter is added before enumeration, so it becomes part of the same
            // query.
            if (comboBoxEditMalzemedurumu.SelectedIndex == 0)
            {
                azmalzeme = azmalzeme.Where(malz => malz.Aktif == true);
            }
            else if (comboBoxEditMalzemedurumu.SelectedIndex == 1)
            {
                azmalzeme = azmalzeme.Where(malz => malz.Aktif == false);
            }

            // Columns added without a type hold strings. Rows.Add places values by position, so
            // its 29 arguments must follow this column order.
            DataTable dt = new DataTable();

            dt.Columns.Add("Malzeme Kodu");
            dt.Columns.Add("Malzeme Adi");
            dt.Columns.Add("Kategori Kodu");
            dt.Columns.Add("Kategori Adı");
            dt.Columns.Add("Alt Kategori Kodu");
            dt.Columns.Add("Alt Kategori Adı");
            dt.Columns.Add("Stok Miktarı", Type.GetType("System.Decimal"));
            dt.Columns.Add("Brm");
            dt.Columns.Add("Stok Brm Maliyet", Type.GetType("System.Decimal"));
            dt.Columns.Add("Stok Toplam Maliyet (Net)", Type.GetType("System.Decimal"));
            dt.Columns.Add("Rezerve Miktarı", Type.GetType("System.Decimal"));
            dt.Columns.Add("Rezerve Sonu Miktar", Type.GetType("System.Decimal"));
            dt.Columns.Add("Emanet Miktar", Type.GetType("System.Decimal"));
            dt.Columns.Add("Barkod");
            dt.Columns.Add("Grup Kodu");
            dt.Columns.Add("Türü");

            dt.Columns.Add("Kdv Oranı", Type.GetType("System.Decimal"));
            dt.Columns.Add("Stok Miktarı Brm2", Type.GetType("System.Decimal"));
            dt.Columns.Add("Brm2");
            dt.Columns.Add("Stok Miktarı Brm3", Type.GetType("System.Decimal"));
            dt.Columns.Add("Brm3");
            dt.Columns.Add("Tanımlı Satış Fiyatı", Type.GetType("System.Decimal"));
            dt.Columns.Add("Tanımlı Alış Fiyatı", Type.GetType("System.Decimal"));
            dt.Columns.Add("Stok Kdv Tutar", Type.GetType("System.Decimal"));
            dt.Columns.Add("Stok Tutar Kdvli", Type.GetType("System.Decimal"));

            dt.Columns.Add("Emanet Sonrasi Miktar", Type.GetType("System.Decimal"));
            dt.Columns.Add("Stok Tutar Emanet Düşülmüş", Type.GetType("System.Decimal"));

            dt.Columns.Add("Stok Net Kg", Type.GetType("System.Decimal"));
            dt.Columns.Add("Stok Brüt Kg", Type.GetType("System.Decimal"));

            // Enumerating here executes the query, yielding one result per material while the
            // context is still open.
            foreach (var malz in azmalzeme)
            {
                Cancel();
                // stokmaliyeti is the unit cost. It stays 0 when the chosen method finds nothing
                // or when any step inside the outer try throws.
                decimal stokmaliyeti = 0;
                try
                {
                    if (comboBoxEditMaliyetYontemi.SelectedIndex == 0)
                    {
                        try
                        {
                            // Each latest price is Net plus the three reflected cost amounts minus
                            // YansiyanFiyatFarkiHizmetBedeliGelirleri, divided by AnaMiktari, or
                            // by 1 when AnaMiktari is 0. For example, Net 100, reflected costs 20,
                            // that income 10 and quantity 5 give 22. With no matching movement the
                            // default comes back and the chain moves on.
                            stokmaliyeti = Convert.ToDecimal(malz.SonAlisFiyati);
                        }
                        catch { }

                        // A zero result falls through to the next source, tried in the order
                        // SonUretimdenGirisFiyati, SonDevirGirisFiyati, SonGirisFiyati.
                        if (stokmaliyeti == 0)
                        {
                            try
                            {
                                stokmaliyeti = Convert.ToDecimal(malz.SonUretimdenGirisFiyati);
                            }
                            catch { }
                        }
                        if (stokmaliyeti == 0)
                        {
                            try
                            {
                                stokmaliyeti = Convert.ToDecimal(malz.SonDevirGirisFiyati);
                            }
                            catch { }
                        }
                        if (stokmaliyeti == 0)
                        {
                            try
                            {
                                stokmaliyeti = Convert.ToDecimal(malz.SonGirisFiyati);
                            }
                            catch { }
                        }
                    }
                    else if (comboBoxEditMaliyetYontemi.SelectedIndex == 1)
                    {
                        try
                        {
                            // ToplamGiris sums entry quantities, counting a zero quantity as 1,
                            // and ToplamGirisMaliyeti sums their cost amounts. So 10 units costing
                            // 100 plus 30 units costing 360 give 460 / 40 = 11.5. With no entries
                            // the division throws or yields null, and the cost stays 0.
                            stokmaliyeti = Convert.ToDecimal((malz.ToplamGirisMaliyeti / malz.ToplamGiris));
                        }
                        catch
                        {

                        }
                    }
                    else if (comboBoxEditMaliyetYontemi.SelectedIndex == 2)
                    {
                        // Exactly one selected warehouse passes its code to Fifo. Otherwise an
                        // empty code is passed.
                        if (ambarkodlari.Length == 1)
                            stokmaliyeti = Fifo(malz.MalzemeId, tarihbit, ambarkodlari[0], "", false);
                        else
                            stokmaliyeti = Fifo(malz.MalzemeId, tarihbit, "", "", false);
                    }
                    else if (comboBoxEditMaliyetYontemi.SelectedIndex == 3)
                    {
                        // A missing defined price makes .Value throw before the assignment, so the
                        // outer catch leaves the cost at 0. Index 4 behaves the same.
                        stokmaliyeti = malz.SatisFiyati.Value;
                    }
                    else if (comboBoxEditMaliyetYontemi.SelectedIndex == 4)
                    {
                        stokmaliyeti = malz.AlisFiyati.Value;
                    }
                    else if (comboBoxEditMaliyetYontemi.SelectedIndex == 5)
                    {
                        if (ambarkodlari.Length == 1)
                            stokmaliyeti = Fifo(malz.MalzemeId, tarihbit, ambarkodlari[0], "", false);
                        else
                            stokmaliyeti = Fifo(malz.MalzemeId, tarihbit, "", "", false);

                        // A Fifo result of zero or below falls back to the last purchase price,
                        // then to the last production entry price.
                        if (stokmaliyeti <= 0)
                        {
                            try
                            {
                                stokmaliyeti = Convert.ToDecimal(malz.SonAlisFiyati);
                            }
                            catch { }

                            if (stokmaliyeti == 0)
                            {
                                try
                                {
                                    stokmaliyeti = Convert.ToDecimal(malz.SonUretimdenGirisFiyati);
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }

                decimal TStokmiktari = 0;
                try
                {
                    // Bakiye sums AnaMiktari times GirisCikisKodu over the material's movements in
                    // the selected warehouses up to the cutoff. A code of 1 adds the quantity, 0
                    // adds nothing and a negative code subtracts it. A null sum leaves the stock
                    // at 0.
                    TStokmiktari = malz.Bakiye.Value;
                }
                catch { }

                decimal RezerveSonuMiktar = TStokmiktari;
                try
                {
                    // Each reserving order line that is not cancelled contributes AnaMiktari minus
                    // its delivered amount, capped at AnaMiktari. So 10 ordered with 4 delivered
                    // reserves 6, and with 12 delivered reserves 0. A null sum keeps
                    // RezerveSonuMiktar equal to the stock.
                    RezerveSonuMiktar = TStokmiktari - malz.RezerveMiktar.Value;
                }
                catch { }

                decimal Brm2Mik = TStokmiktari;
                try
                {
                    // Converts base-unit stock by the Brm2 factor, so 120 with Brm2Carpan 12 gives
                    // 10. A null or zero factor throws, leaving the base-unit figure in place.
                    Brm2Mik = TStokmiktari / malz.Brm2Carpan.Value;
                }
                catch { }

                decimal Brm3Mik = TStokmiktari;
                try
                {
                    // Same conversion by Brm3Carpan, with the same fallback to the base-unit
                    // figure.
                    Brm3Mik = TStokmiktari / malz.Brm3Carpan.Value;
                }
                catch { }

                decimal kdvoran = 0;
                try
                {
                    kdvoran = malz.Kdv.Value;
                }
                catch { }
                decimal kdvtutar = 0;
                try
                {
                    // The Kdv amount is stock value times the rate as a percentage. For example,
                    // unit cost 22, stock 10 and Kdv 18 give 220 / 100 times 18 = 39.6.
                    kdvtutar = (stokmaliyeti * TStokmiktari / 100) * kdvoran;
                }
                catch { }

                decimal EMmiktari = 0;
                try
                {
                    // EmanetMiktar is the AnaMiktari sum of Emanet movements of Turu 6, 7 or 8
                    // with EmanetStoktanDusulsun false, minus that of Turu 16 or 18 movements with
                    // EmanetSevkId above 0. The second sum counts as 0 when null. A null first sum
                    // makes the difference null, .Value throws, and 0 is kept.
                    EMmiktari = malz.EmanetMiktar.Value;
                }
                catch { }

                decimal MNetkg = 0;
                try
                {
                    // Brm1 net and gross weights per unit are multiplied by the stock in the last
                    // two columns. Missing weights give 0 kg.
                    MNetkg = malz.Brm1NetKg.Value;
                }
                catch { }
                decimal MBrutkg = 0;
                try
                {
                    MBrutkg = malz.Brm1BrutKg.Value;
                }
                catch { }

                // Unit names are concatenated with string.Empty so a null unit becomes an empty
                // string. RezerveMiktar, EmanetMiktar, Kdv and the two defined prices go in as
                // projected, not as the defaulted locals. The Kdv-inclusive column adds kdvtutar
                // to stock value. The two Emanet columns hold stock minus EMmiktari and that
                // quantity valued at unit cost.
                dt.Rows.Add(malz.Kodu,
                    malz.Adi,
                    malz.Kategorikodu,
                    malz.KategoriAdi,
                    malz.AltKategorikodu,
                    malz.AltKategoriAdi,
                    TStokmiktari,
                    malz.Brm1 + string.Empty,
                    stokmaliyeti,
                    TStokmiktari * stokmaliyeti,
                    malz.RezerveMiktar,
                    RezerveSonuMiktar,
                    malz.EmanetMiktar,
                    malz.Brm1Barkodu,
                    malz.GrupKodu,
                    malz.TurAdi,
                    malz.Kdv,
                    Brm2Mik,
                    malz.Brm2 + string.Empty,
                    Brm3Mik,
                    malz.Brm3 + string.Empty,
                    malz.SatisFiyati,
                    malz.AlisFiyati,
                    kdvtutar,
                    TStokmiktari * stokmaliyeti + kdvtutar,
                    TStokmiktari - EMmiktari,
                    (TStokmiktari - EMmiktari) * stokmaliyeti,
                    TStokmiktari * MNetkg,
                    TStokmiktari * MBrutkg);
            }
            return dt;
        }
    }
}
