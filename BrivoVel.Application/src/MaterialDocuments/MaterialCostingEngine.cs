/*
 * Recomputes the costs of one company's material vouchers over a date range and returns the
 * changed vouchers, the changed detail rows, a summary and a progress log. Run checks the request
 * and hands off to TopluMaliyetlendir, which loads vouchers, details and stock movements into a
 * per-run MaliyetBaglam held in _bag. It then costs each day, oldest first, in a fixed order of
 * voucher kinds. Ordinary vouchers get a unit cost per row from movement history by FIFO, last
 * purchase or average. Production receipts instead take the summed cost of the consumption and
 * scrap vouchers that share their production key. Edited objects pass through a save queue into
 * the change set, and up to five rounds per day re-cost Turu 2 or 3 materials that were consumed
 * before they had a cost.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace BrivoVel.Application.MaterialDocuments
{
    /// <summary>
    /// Holds per-request state in instance fields, so one instance serves one Run at a time; the
    /// constructor only fixes the company and the data source.
    /// </summary>
    public sealed class MaterialCostingEngine
    {
        /// <summary>
        /// Every voucher, material and warehouse query in a run is filtered to this company code.
        /// </summary>
        private readonly string companyCode;
        /// <summary>
        /// Source of vouchers, details and movements, and of the fallback cost readers used when a
        /// material has no loaded movement list.
        /// </summary>
        private readonly MaterialCostingData costingData;

        /// <summary>
        /// Assigned by Run before TopluMaliyetlendir reads From, To, Method and SkipPosted from it.
        /// </summary>
        private MaterialCostingInput input = null!;
        /// <summary>
        /// Date used when costing a voucher whose own Tarih is null.
        /// </summary>
        private DateTime now;
        /// <summary>
        /// Checked at every progress write and before each group query, so cancellation surfaces as
        /// OperationCanceledException at those points.
        /// </summary>
        private CancellationToken cancellation;
        /// <summary>
        /// Per-run context, built in TopluMaliyetlendir after loading and set to null at the end of
        /// a completed run; most helpers dereference it without a null check, so they only work
        /// inside a run.
        /// </summary>
        private MaliyetBaglam? _bag;

        /// <summary>
        /// Replaced from the IslemOzet counters once all days are done.
        /// </summary>
        private MaterialCostingSummary summary;
        /// <summary>
        /// Every header and detail object that was costed, filled from the save queue by
        /// KayitlariYaz and read by Run.
        /// </summary>
        private readonly HashSet<object> changes;
        /// <summary>
        /// Progress entries in write order, returned as an array by Run.
        /// </summary>
        private readonly List<MaterialCostingProgress> progress;

        /// <summary>
        /// Summary counters. The three skip counters rise only for calls without a log prefix,
        /// while Guncellenen and Hata rise on every success or caught error.
        /// </summary>
        private sealed class IslemOzet
        {
            public int Toplam;
            public int Guncellenen;
            public int AtlananMuhasebe;
            public int AtlananIptal;
            public int AtlananAntrepo;
            public int GuncellenenYmMamul;
            public int MaliyetlenemeyenUg;
            public int Hata;
        }

        /// <summary>
        /// Vouchers that share one production key. Sarf, Fire and Ug keep the first voucher of each
        /// type that was added, and the lists keep every distinct one by Id.
        /// </summary>
        private sealed class UretimCifti
        {
            public MalzemeFisleri? Sarf;
            public MalzemeFisleri? Fire;
            public MalzemeFisleri? Ug;
            public List<MalzemeFisleri> Sarflar = new();
            public List<MalzemeFisleri> Fireler = new();
            public List<MalzemeFisleri> Ugler = new();
        }

        /// <summary>
        /// All lookup tables and counters for one run, so nothing loaded in one Run is seen by the
        /// next.
        /// </summary>
        private sealed class MaliyetBaglam
        {
            public MaterialCostingData Erp = null!;
            public int Yontem;
            public bool MuhasebeAtla;
            public IslemOzet Ozet = null!;
            public List<MalzemeFisleri> Fisler = null!;
            /// <summary>
            /// Run vouchers by Id. CiftGetirVeyaYukle adds group members read from the database,
            /// but it reuses the run's instance when the Id is already here, so edits land on one
            /// object.
            /// </summary>
            public Dictionary<int, MalzemeFisleri> FisById = null!;
            /// <summary>
            /// Production groups keyed by UretimAnahtar, such as U15 or T8.
            /// </summary>
            public Dictionary<string, UretimCifti> Ciftler = null!;
            /// <summary>
            /// Maps a warehouse ID to its code, taken from the first warehouse record for that ID;
            /// a null code becomes an empty string.
            /// </summary>
            public Dictionary<int, string> AmbarKodlari = null!;

            /// <summary>
            /// Detail rows by voucher Id, filled up front from InitialDetails and later on demand
            /// by DetaylariAl.
            /// </summary>
            public Dictionary<int, List<BelgeDetaylari>> Detaylar = null!;
            /// <summary>
            /// Movements per material, sorted by date and then ID; TarihSonIndex depends on that
            /// order.
            /// </summary>
            public Dictionary<int, List<BelgeDetaylari>> Hareketler = null!;
            /// <summary>
            /// Every known movement or detail row by ID, so a row reached again through another
            /// path resolves to the same instance.
            /// </summary>
            public Dictionary<int, BelgeDetaylari> HareketById = null!;

            /// <summary>
            /// Unit cost cache keyed by material, then by a key built from a method letter, a
            /// warehouse code and the day.
            /// </summary>
            public Dictionary<int, Dictionary<string, decimal>> BirimOnbellegi = null!;

            /// <summary>
            /// Objects waiting to move into the change set; KayitKuyrukBelge counts Kaydet calls
            /// since the last flush.
            /// </summary>
            public HashSet<object> KayitKuyrugu = null!;
            public int KayitKuyrukBelge;

            /// <summary>
            /// Production keys already looked up in the database, so each key is queried at most
            /// once per run.
            /// </summary>
            public HashSet<string> CiftDbArandi = null!;

            public DateTime SonSql;

            /// <summary>
            /// Materials whose Turu is 2 or 3; a consumption row of one of these with no cost is
            /// what starts a YM round's re-costing.
            /// </summary>
            public HashSet<int> YmMamulIdler = null!;
            /// <summary>
            /// Ids costed at least once in this run; FisIsle reads it to avoid repeat work and
            /// CiftBekleyenSarfVar reads it to decide waiting.
            /// </summary>
            public HashSet<int> MaliyetlenenIds = null!;

            /// <summary>
            /// Number of distinct days, at least 1, and the current day number; AdimYuzde reads
            /// both.
            /// </summary>
            public int ToplamAdim;
            public int Islenen;
        }

        /// <summary>
        /// Kind tag of a progress entry. Its member name is the text stored in
        /// MaterialCostingProgress, so renaming a member changes the output.
        /// </summary>
        private enum LogRenk
        {
            Normal,
            Gun,
            Adim,
            SayimFazla,
            SayimEksik,
            Ambar,
            Sarf,
            Fire,
            Ug,
            Ym,
            Ok,
            Atla,
            Uyari,
            Hata,
        }

        /// <summary>
        /// Only stores the dependencies and empty result holders; no data is read until Run.
        /// </summary>
        public MaterialCostingEngine(string company, MaterialCostingData data)
        {
            companyCode = company;
            costingData = data;
            summary = new MaterialCostingSummary(0, 0, 0, 0, 0, 0, 0, 0);
            changes = new HashSet<object>();
            progress = new List<MaterialCostingProgress>();
        }

        /// <summary>
        /// Validates the request, stores it in fields and runs the costing. The result arrays are
        /// ordered by Id, so their order does not depend on set order.
        /// </summary>
        public MaterialCostingResult Run(MaterialCostingInput request, DateTime current, CancellationToken ct = default)
        {
            // Rejects a From year under 1753, a To year of 9999, a reversed range, or a Method
            // outside 0 to 2, before any field is changed; Method 2 ends up in the average branch
            // of SatirBrmMaliyetGetir.
            if (request.From.Year < 1753 || request.To.Year >= 9999 || request.To.Date < request.From.Date
                || request.Method < 0 || request.Method > 2)
                throw new ArgumentException("Maliyet yöntemi veya tarih aralığı geçersiz.");

            input = request;
            now = current;
            cancellation = ct;
            // Any exception, including cancellation, leaves Run here without a result.
            var message = TopluMaliyetlendir();
            // OfType keeps only headers and detail rows from the change set.
            return new MaterialCostingResult(
                summary,
                message,
                changes.OfType<MalzemeFisleri>().OrderBy(h => h.Id).ToArray(),
                changes.OfType<BelgeDetaylari>().OrderBy(l => l.ID).ToArray(),
                progress.ToArray());
        }

        /// <summary>
        /// Clears the previous run's output so the same instance can be reused.
        /// </summary>
        private void IlerlemeSifirla()
        {
            changes.Clear();
            progress.Clear();
            summary = new MaterialCostingSummary(0, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Shortcut that writes a Normal entry without bold.
        /// </summary>
        private void IlerlemeYaz(int percent, string message, bool logOnly = false, bool force = false)
        {
            IlerlemeYaz(percent, message, LogRenk.Normal, logOnly, force, false);
        }

        /// <summary>
        /// Every progress write is also a cancellation checkpoint. The percent is clamped to 0 to
        /// 100 before it is stored.
        /// </summary>
        private void IlerlemeYaz(int percent, string message, LogRenk kind, bool logOnly = false, bool force = false, bool bold = false)
        {
            cancellation.ThrowIfCancellationRequested();
            progress.Add(new MaterialCostingProgress(Math.Clamp(percent, 0, 100), message, kind.ToString(), logOnly, bold));
        }

        /// <summary>
        /// Checks cancellation before a database read; the read runs on the calling thread and its
        /// exceptions pass through unchanged.
        /// </summary>
        private T SqlIslemiDene<T>(Func<T> read)
        {
            cancellation.ThrowIfCancellationRequested();
            return read();
        }

        /// <summary>
        /// Keeps only the ids present in InitialDetails. Vouchers missing there get their rows
        /// later through DetaylariAl and LoadDetails.
        /// </summary>
        private Dictionary<int, List<BelgeDetaylari>> DetaylariTopluYukle(MaterialCostingData snapshot, List<int> ids)
        {
            return ids.Where(snapshot.InitialDetails.ContainsKey).ToDictionary(id => id, id => snapshot.InitialDetails[id]);
        }

        /// <summary>
        /// Indexes the run's detail rows by ID first, then adds history rows from LoadMovements,
        /// then groups everything by material.
        /// </summary>
        private void HareketleriHazirla(MaterialCostingData snapshot, Dictionary<int, List<BelgeDetaylari>> details, DateTime end)
        {
            var ids = new HashSet<int>();
            foreach (var list in details.Values)
            {
                foreach (var detail in list)
                {
                    // Registering the run's own rows first makes them win over copies from
                    // LoadMovements, so the movement calculations read the same instances the
                    // engine edits.
                    _bag.HareketById[detail.ID] = detail;
                    if (detail.MalzemeId > 0) ids.Add((int)detail.MalzemeId);
                }
            }
            // With no material ids there are no movement lists, and unit costs come from the
            // costingData fallback readers until BelgeDetaylariniYukle adds lists.
            if (ids.Count == 0) return;

            foreach (var detail in snapshot.LoadMovements(ids, end))
                if (!_bag.HareketById.ContainsKey(detail.ID)) _bag.HareketById[detail.ID] = detail;

            foreach (var detail in _bag.HareketById.Values)
            {
                // Rows without a positive material id stay indexed by ID but are kept out of the
                // per-material lists.
                if (detail.MalzemeId is not > 0) continue;
                if (!_bag.Hareketler.TryGetValue((int)detail.MalzemeId, out var list))
                    _bag.Hareketler[(int)detail.MalzemeId] = list = new List<BelgeDetaylari>();
                list.Add(detail);
            }
            // Sorts by date, with null as DateTime.MinValue, and then by ID, which is the order
            // TarihSonIndex and the backward scans rely on.
            foreach (var list in _bag.Hareketler.Values)
                list.Sort((a, b) =>
                {
                    int result = (a.Tarih ?? DateTime.MinValue).CompareTo(b.Tarih ?? DateTime.MinValue);
                    return result != 0 ? result : a.ID.CompareTo(b.ID);
                });
        }

        /// <summary>
        /// Moves queued objects into the change set and resets both queue counters; it does nothing
        /// outside a run.
        /// </summary>
        private void KayitlariYaz()
        {
            if (_bag?.KayitKuyrugu == null) return;
            foreach (var kayit in _bag.KayitKuyrugu) changes.Add(kayit);
            _bag.KayitKuyrugu.Clear();
            _bag.KayitKuyrukBelge = 0;
        }

        /// <summary>
        /// Title text for log lines, looked up by voucher type.
        /// </summary>
        private static string VoucherTitle(int type) => MaterialVoucherRules.Mode(type).Title;

        /// <summary>
        /// Maps a row to the calculation input: a null date becomes MinValue, null codes become 0
        /// and a null warehouse becomes an empty string.
        /// </summary>
        private static MaterialCostMovement Movement(BelgeDetaylari r) => new(
            r.ID, r.Tarih ?? DateTime.MinValue, r.GirisCikisKodu ?? 0, r.Turu ?? 0, r.AnaMiktari, r.Net,
            r.YansiyanAntrepoMasraflariNet, r.YansiyanAntrepoMasraflariFiyat, r.YansiyanGiderlerNet,
            r.YansiyanGiderlerNetFiyat, r.YansiyanDisTicaretMasraflari, r.YansiyanDisTicaretMasraflariFiyat,
            r.YansiyanFiyatFarkiHizmetBedeliGelirleri, r.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,
            r.AmbarKodu ?? "");

        /// <summary>
        /// Total cost of a movement row; 0 for null.
        /// </summary>
        private static decimal CostAmount(BelgeDetaylari row)
            => row == null ? 0 : MaterialMovementCalculations.Cost(Movement(row));

        /// <summary>
        /// Unit cost of a movement row; 0 for null.
        /// </summary>
        private static decimal CostUnit(BelgeDetaylari row)
            => row == null ? 0 : MaterialMovementCalculations.UnitCost(Movement(row));

        /// <summary>
        /// Used only when a material has no movement list; reads a stored FIFO cost for the
        /// warehouse.
        /// </summary>
        private decimal FallbackFifo(int material, DateTime date, string warehouse, string department, bool purchaseOnly)
        {
            return costingData.ReadCost(material, date, warehouse, "fifo");
        }

        /// <summary>
        /// Last cost across all warehouses, used when there is no movement list and no warehouse is
        /// required.
        /// </summary>
        private decimal FallbackPurchase(int material, DateTime date)
        {
            return costingData.ReadCost(material, date, "", "last");
        }

        /// <summary>
        /// Last cost limited to the given warehouse, used when there is no movement list.
        /// </summary>
        private decimal FallbackPurchase(int material, DateTime date, string warehouse, string department)
        {
            return costingData.ReadCost(material, date, warehouse, "last-warehouse");
        }

        /// <summary>
        /// Last entry cost, the final step of method 1 when there is no movement list.
        /// </summary>
        private decimal FallbackEntry(int material, DateTime date)
        {
            return costingData.ReadCost(material, date, "", "last-entry");
        }

        /// <summary>
        /// Stored average cost for the warehouse, used by OrtalamaBrmHesapla when there is no
        /// movement list.
        /// </summary>
        private decimal OrtalamaBrmGetir(int material, DateTime date, string warehouse)
        {
            return costingData.ReadCost(material, date, warehouse, "average");
        }
        /// <summary>
        /// Runs one whole costing pass and returns the summary message; it relies on Run having set
        /// input, now and cancellation first.
        /// </summary>
        private string TopluMaliyetlendir()
        {
            IlerlemeSifirla();
            var bas = input.From.Date;
            // The upper bound is the day after To, compared with <, so vouchers at any time on the
            // To day are included.
            var bitExclusive = input.To.Date.AddDays(1);
            var yontem = input.Method;
            var atla = input.SkipPosted;
            var ozet = new IslemOzet();
            // Only these voucher types are costed; Oncelik and GunIsle each give every one of them
            // a place in their order.
            var turler = new short[] { 20, 21, 22, 25, 26, 27 };

            IlerlemeYaz(0, "Fişler ve detaylar yükleniyor...", force: true);
            var erp = costingData;

            // Filters in memory, then sorts by date, Oncelik and Id. This order decides which
            // voucher of each type UretimCiftleriniKur records first as a group's single Sarf,
            // Fire or Ug.
            var fisler = erp.MalzemeFisleri.AsQueryable()
                .Where(f => f.SirketKodu == companyCode
                    && erp.InitialIds.Contains(f.Id)
                    && f.Tarih >= bas && f.Tarih < bitExclusive
                    && f.Turu != null
                    && turler.Contains(f.Turu.Value))
                .ToList()
                .OrderBy(f => f.Tarih)
                .ThenBy(f => Oncelik(f.Turu))
                .ThenBy(f => f.Id)
                .ToList();

            // Materials of Turu 2 or 3 go into the set the YM rounds look for.
            var malzemeler = erp.Malzemeler.AsQueryable()
                .Where(m => m.SirketKodu == companyCode && (m.Turu == 2 || m.Turu == 3))
                .Select(m => m.MalzemeId)
                .ToList();
            var ymMamulIdler = new HashSet<int>(malzemeler);

            var ambarlar = erp.MalzemeAmbarlari.AsQueryable()
                .Where(a => a.SirketKodu == companyCode)
                .ToList();

            // Grouping tolerates duplicate warehouse IDs; the first record wins.
            var ambarKodlari = ambarlar
                .GroupBy(a => a.ID)
                .ToDictionary(
                    g => g.Key,
                    g => g.First().AmbarKodu ?? ""
                );

            var detaylar = DetaylariTopluYukle(erp,
                fisler.Select(f => f.Id).ToList());
            // Groups are built here from run vouchers only; CiftGetirVeyaYukle extends them from
            // the database later.
            var ciftler = UretimCiftleriniKur(fisler);

            _bag = new MaliyetBaglam
            {
                Erp = erp,
                Yontem = yontem,
                MuhasebeAtla = atla,
                Ozet = ozet,
                Fisler = fisler,
                FisById = fisler.ToDictionary(f => f.Id),
                Ciftler = ciftler,
                AmbarKodlari = ambarKodlari,
                Detaylar = detaylar,
                Hareketler = new Dictionary<int, List<BelgeDetaylari>>(),
                HareketById = new Dictionary<int, BelgeDetaylari>(),
                BirimOnbellegi = new Dictionary<int, Dictionary<string, decimal>>(),
                KayitKuyrugu = new HashSet<object>(),
                CiftDbArandi = new HashSet<string>(),
                SonSql = DateTime.UtcNow,
                YmMamulIdler = ymMamulIdler,
                MaliyetlenenIds = new HashSet<int>()
            };

            IlerlemeYaz(1, "Stok hareketleri yükleniyor...", force: true);
            // Must come after _bag exists, since it writes into HareketById and Hareketler.
            HareketleriHazirla(erp, detaylar, bitExclusive);

            // Days come from the vouchers themselves, so days without vouchers are never visited.
            var gunler = fisler
                .Select(f => (f.Tarih ?? DateTime.MinValue).Date)
                .Distinct()
                .OrderBy(d => d)
                .ToList();
            ozet.Toplam = fisler.Count;
            // At least 1 keeps AdimYuzde from dividing by zero when no vouchers were found.
            _bag.ToplamAdim = Math.Max(1, gunler.Count);
            _bag.Islenen = 0;
            // The finally block flushes queued objects into the change set even when a day throws,
            // cancellation included.
            try
            {
                IlerlemeYaz(1, "Tarihsel maliyetlendirme: " + gunler.Count + " gün, " + fisler.Count + " fiş.",
                    LogRenk.Adim, false, true, true);
                for (int gunIdx = 0; gunIdx < gunler.Count; gunIdx++)
                {
                    var gun = gunler[gunIdx];
                    _bag.Islenen = gunIdx + 1;
                    var yuzde = AdimYuzde();
                    var gunFisleri = GunFisleriAl(fisler, gun);
                    // Days run oldest first, so rows costed on earlier days are already edited
                    // when later days read them as movement history.
                    GunIsle(gun, gunFisleri, yuzde, gunIdx + 1, gunler.Count);
                }

                IlerlemeYaz(99, "Kayıtlar yazılıyor...", LogRenk.Adim, false, true, true);
            }
            finally
            {
                // Flushes before the final entry so the change set holds every edited object.
                KayitlariYaz();
            }
            IlerlemeYaz(100, "Tamamlandı.", LogRenk.Ok, false, true, true);

            summary = new MaterialCostingSummary(
                ozet.Toplam, ozet.Guncellenen, ozet.AtlananMuhasebe, ozet.AtlananIptal,
                ozet.AtlananAntrepo, ozet.GuncellenenYmMamul, ozet.MaliyetlenemeyenUg, ozet.Hata);
            // Releases the per-run tables; the next run builds new ones.
            _bag = null;

            // The message always names the updated count, adds each other counter only when it is
            // above zero, and ends with a full stop.
            var msg = new System.Text.StringBuilder();
            msg.Append($"{ozet.Guncellenen} fiş güncellendi");
            if (ozet.AtlananMuhasebe > 0) msg.Append($", {ozet.AtlananMuhasebe} muhasebeleşmiş atlandı");
            if (ozet.AtlananIptal > 0) msg.Append($", {ozet.AtlananIptal} iptal atlandı");
            if (ozet.AtlananAntrepo > 0) msg.Append($", {ozet.AtlananAntrepo} antrepo bağlantılı atlandı");
            if (ozet.GuncellenenYmMamul > 0) msg.Append($", {ozet.GuncellenenYmMamul} YM/mamül üretim zinciri yenilendi");
            if (ozet.MaliyetlenemeyenUg > 0) msg.Append($", {ozet.MaliyetlenemeyenUg} adet üretimden girişi maliyetlendiremedim");
            if (ozet.Hata > 0) msg.Append($", {ozet.Hata} hata");
            msg.Append(".");
            return msg.ToString();
        }

        /// <summary>
        /// Percent of days done, capped at 99 so 100 stays for the final entry; day 3 of 4 gives 75
        /// and day 4 of 4 gives 99.
        /// </summary>
        private int AdimYuzde()
        {
            if (_bag == null || _bag.ToplamAdim <= 0) return 0;
            int y = _bag.Islenen * 100 / _bag.ToplamAdim;
            if (y > 99) y = 99;
            return y;
        }

        /// <summary>
        /// Sort rank for the voucher list: 25, 27, 20, 22, 21, 26, and then 9 for any other type or
        /// null. GunIsle uses its own step order for the costing itself.
        /// </summary>
        private static int Oncelik(short? turu)
        {
            if (turu == null) return 9;
            return turu.Value switch
            {
                25 => 1,
                27 => 2,
                20 => 3,
                22 => 4,
                21 => 5,
                26 => 6,
                _ => 9
            };
        }

        /// <summary>
        /// Linear scan that keeps list order; a null date counts as MinValue and so matches no real
        /// day.
        /// </summary>
        private static List<MalzemeFisleri> GunFisleriAl(List<MalzemeFisleri> fisler, DateTime gun)
        {
            var sonuc = new List<MalzemeFisleri>();
            for (int i = 0; i < fisler.Count; i++)
            {
                var f = fisler[i];
                if ((f.Tarih ?? DateTime.MinValue).Date == gun)
                    sonuc.Add(f);
            }
            return sonuc;
        }

        /// <summary>
        /// Vouchers of one type from the day, ordered by Id whatever the input order.
        /// </summary>
        private static List<MalzemeFisleri> TurFisleri(List<MalzemeFisleri> gunFisleri, short turu)
        {
            var sonuc = new List<MalzemeFisleri>();
            for (int i = 0; i < gunFisleri.Count; i++)
            {
                if ((int?)gunFisleri[i].Turu == turu)
                    sonuc.Add(gunFisleri[i]);
            }
            sonuc.Sort((a, b) => a.Id.CompareTo(b.Id));
            return sonuc;
        }

        /// <summary>
        /// Every call to FisIsle here passes ugHemenYaz and zorla as false, so receipts are costed
        /// only in step 5 and in the YM rounds, never right after a consumption voucher.
        /// </summary>
        private void GunIsle(DateTime gun, List<MalzemeFisleri> gunFisleri, int yuzde, int gunNo, int gunAdet)
        {
            IlerlemeYaz(yuzde, "════ " + gun.ToString("dd.MM.yyyy")
                + "  (" + gunNo + "/" + gunAdet + ")"
                + "  " + gunFisleri.Count + " fiş ════",
                LogRenk.Gun, false, true, true);

            // Sıra: depo hareketleri → üretime bağlı sarf/fire → üretimden giriş → YM kontrol turları
            var sayimFazla = TurFisleri(gunFisleri, 21);
            var sayimEksik = TurFisleri(gunFisleri, 22);
            var ambar = TurFisleri(gunFisleri, 20);
            var sarf = TurFisleri(gunFisleri, 25);
            var fire = TurFisleri(gunFisleri, 27);
            var ugHam = TurFisleri(gunFisleri, 26);

            // Type 25 vouchers are split by production link, and the linked ones are costed first.
            var sarfUretim = new List<MalzemeFisleri>();
            var sarfDigerYm = new List<MalzemeFisleri>();
            for (int i = 0; i < sarf.Count; i++)
            {
                if (UretimBaglantili(sarf[i]))
                    sarfUretim.Add(sarf[i]);
                else
                    sarfDigerYm.Add(sarf[i]);
            }
            // Only production-linked type 27 vouchers are collected; other scrap vouchers of the
            // day are not costed in these steps.
            var fireUretim = new List<MalzemeFisleri>();
            for (int i = 0; i < fire.Count; i++)
            {
                if (UretimBaglantili(fire[i]))
                    fireUretim.Add(fire[i]);
            }
            IlerlemeYaz(yuzde, "  1) Sayım fazlası (depo girişi): " + sayimFazla.Count + " fiş",
                LogRenk.Adim, false, true, true);
            // An empty prefix makes FisIsle count skips in the summary; the later rounds pass a
            // prefix and do not.
            for (int i = 0; i < sayimFazla.Count; i++)
                FisIsle(sayimFazla[i], "", yuzde, false, false, LogRenk.SayimFazla);

            IlerlemeYaz(yuzde, "  2) Sayım eksiği (depo çıkışı): " + sayimEksik.Count + " fiş",
                LogRenk.Adim, false, true, true);
            for (int i = 0; i < sayimEksik.Count; i++)
                FisIsle(sayimEksik[i], "", yuzde, false, false, LogRenk.SayimEksik);

            if (ambar.Count > 0)
            {
                IlerlemeYaz(yuzde, "  3) Ambar transfer: " + ambar.Count + " fiş",
                    LogRenk.Adim, false, true, true);
                for (int i = 0; i < ambar.Count; i++)
                    FisIsle(ambar[i], "", yuzde, false, false, LogRenk.Ambar);
            }

            IlerlemeYaz(yuzde, "  4) Üretime bağlı sarf: " + sarfUretim.Count + " fiş",
                LogRenk.Adim, false, true, true);
            for (int i = 0; i < sarfUretim.Count; i++)
                FisIsle(sarfUretim[i], "", yuzde, false, false, LogRenk.Sarf);

            if (fireUretim.Count > 0)
            {
                IlerlemeYaz(yuzde, "     Üretime bağlı fire: " + fireUretim.Count + " fiş",
                    LogRenk.Adim, false, true, true);
                for (int i = 0; i < fireUretim.Count; i++)
                    FisIsle(fireUretim[i], "", yuzde, false, false, LogRenk.Fire);
            }


            if (sarfDigerYm.Count > 0)
            {
                IlerlemeYaz(yuzde, "     Üretime bağlı olmayan sarf: " + sarfDigerYm.Count + " fiş",
                    LogRenk.Adim, false, true, true);
                for (int i = 0; i < sarfDigerYm.Count; i++)
                    FisIsle(sarfDigerYm[i], "", yuzde, false, false, LogRenk.Sarf);
            }

            IlerlemeYaz(yuzde, "  5) Üretime bağlı üretimden giriş: " + ugHam.Count + " fiş",
                LogRenk.Adim, false, true, true);
            // A receipt whose group still has an uncosted consumption or scrap voucher returns
            // false here, and the rounds below retry it.
            for (int i = 0; i < ugHam.Count; i++)
                FisIsle(ugHam[i], "", yuzde, false, false, LogRenk.Ug);

            // At most five rounds; a round that changes nothing ends the loop early.
            for (int tur = 1; tur <= 5; tur++)
            {
                IlerlemeYaz(yuzde, "  6) YM kontrol " + tur + "/5 — maliyetsiz yarı mamül / mamül taraması",
                    LogRenk.Ym, false, true, true);
                if (!GunYmDongusu(gun, gunFisleri, yuzde, tur))
                {
                    IlerlemeYaz(yuzde, "     Maliyetsiz YM kalmadı, " + gun.ToString("dd.MM.yyyy") + " günü tamam.",
                        LogRenk.Ok, false, true, false);
                    break;
                }

                // Only after a fifth round that still changed something are the remaining
                // uncosted, non-skipped receipts counted as not costable; an early break counts
                // none.
                if (tur == 5)
                {
                    int kalanUg = 0;
                    for (int i = 0; i < ugHam.Count; i++)
                    {
                        if (FisAtlaNedeni(ugHam[i], _bag.MuhasebeAtla) != null) continue;
                        if (FisMaliyetsiz(ugHam[i])) kalanUg++;
                    }
                    if (kalanUg > 0)
                    {
                        _bag.Ozet.MaliyetlenemeyenUg += kalanUg;
                        IlerlemeYaz(yuzde, "     " + kalanUg + " adet üretimden girişi bu günde maliyetlendiremedim.",
                            LogRenk.Uyari, false, true, false);
                    }
                }
            }
        }

        /// <summary>
        /// One YM round for a day. It returns true if it re-costed anything, which makes GunIsle
        /// run another round.
        /// </summary>
        private bool GunYmDongusu(DateTime gun, List<MalzemeFisleri> gunFisleri, int yuzde, int tur)
        {
            var maliyetsizYm = new HashSet<int>();
            var maliyetsizYmeBaglanan = new List<MalzemeFisleri>();
            // Looks for the day's non-skipped consumption vouchers that have a row of a Turu 2 or
            // 3 material whose Net and BrmFiyati are both zero.
            var sarfTurleri = TurFisleri(gunFisleri, 25);
            for (int i = 0; i < sarfTurleri.Count; i++)
            {
                var sarf = sarfTurleri[i];
                if (FisAtlaNedeni(sarf, _bag.MuhasebeAtla) != null) continue;
                var detaylar = DetaylariAl(sarf);
                bool maliyetsizYmeBaglanan_flag = false;
                for (int j = 0; j < detaylar.Count; j++)
                {
                    var d = detaylar[j];
                    if (d.MalzemeId == null) continue;
                    if (_bag.YmMamulIdler.Contains((int)d.MalzemeId) && SatirMaliyetsiz(d))
                    {
                        maliyetsizYm.Add((int)d.MalzemeId);
                        maliyetsizYmeBaglanan_flag = true;
                    }
                }
                if (maliyetsizYmeBaglanan_flag)
                    maliyetsizYmeBaglanan.Add(sarf);
            }

            // With no uncosted YM rows, the round only forces the day's still-uncosted receipts.
            // The flag is set before FisIsle runs, so a receipt that keeps waiting keeps the
            // rounds going up to the fifth.
            if (maliyetsizYm.Count == 0)
            {
                bool kalanUgMaliyetlendirildi = false;
                var ugKalan = TurFisleri(gunFisleri, 26);
                for (int i = 0; i < ugKalan.Count; i++)
                {
                    if (FisAtlaNedeni(ugKalan[i], _bag.MuhasebeAtla) != null) continue;
                    if (!FisMaliyetsiz(ugKalan[i])) continue;
                    kalanUgMaliyetlendirildi = true;
                    FisIsle(ugKalan[i], "UG tamamla: ", yuzde, false, true, LogRenk.Ug);
                }
                return kalanUgMaliyetlendirildi;
            }

            IlerlemeYaz(yuzde, "     Tur " + tur + ": " + maliyetsizYm.Count + " maliyetsiz YM/mamül, " + maliyetsizYmeBaglanan.Count + " tüketen sarf.",
                LogRenk.Ym, false, true, false);

            // Receipts anywhere in the run, dated on or before this day, that produce one of the
            // uncosted materials are re-costed with zorla. For their rows with GirisCikisKodu 1,
            // the material's cached unit costs are cleared before the consumers are re-costed.
            var tumYmMamulUg = _bag.Fisler
                .Where(f => (int?)f.Turu == 26)
                .OrderBy(f => f.Tarih).ThenBy(f => f.Id)
                .ToList();
            bool uretimYenilendi = false;
            foreach (var ug in tumYmMamulUg)
            {
                var ugTarih = (ug.Tarih ?? DateTime.MinValue).Date;
                if (ugTarih > gun) continue;
                if (FisAtlaNedeni(ug, _bag.MuhasebeAtla) != null) continue;
                var ugDetaylar = DetaylariAl(ug);
                bool ilgili = ugDetaylar.Any(d => d.MalzemeId != null && maliyetsizYm.Contains((int)d.MalzemeId));
                if (!ilgili) continue;

                IlerlemeYaz(yuzde, "     YM üretimi yenileniyor: " + ug.No + " (" + ugTarih.ToString("dd.MM.yyyy") + ")",
                    LogRenk.Ym, true, false, false);
                if (FisIsle(ug, "YM üretimi UG: ", yuzde, false, true, LogRenk.Ym))
                    uretimYenilendi = true;
            }
            // Each consuming voucher is then forced again. On success its group's scrap and
            // receipts are re-costed too, because the receipt total sums those vouchers' Net.
            for (int i = 0; i < maliyetsizYmeBaglanan.Count; i++)
            {
                var sarf = maliyetsizYmeBaglanan[i];
                IlerlemeYaz(yuzde, "     YM tüketen sarf yenileniyor: " + sarf.No,
                    LogRenk.Ym, true, false, false);
                if (FisIsle(sarf, "YM tüketen sarf: ", yuzde, false, true, LogRenk.Sarf))
                {
                    uretimYenilendi = true;
                    _bag.Ozet.GuncellenenYmMamul++;
                    var cift = CiftGetirVeyaYukle(sarf);
                    if (cift == null) continue;
                    var fireler = CiftFireleri(cift);
                    for (int j = 0; j < fireler.Count; j++)
                        FisIsle(fireler[j], "YM tüketen fire: ", yuzde, false, true, LogRenk.Fire);
                    var ugler = CiftUgleri(cift);
                    for (int k = 0; k < ugler.Count; k++)
                    {
                        IlerlemeYaz(yuzde, "     Sarfta maliyet bulundu, üretimden giriş yenileniyor: " + ugler[k].No,
                            LogRenk.Ug, true, false, false);
                        if (FisIsle(ugler[k], "YM tüketen UG: ", yuzde, false, true, LogRenk.Ug))
                            uretimYenilendi = true;
                    }
                }
            }
            return uretimYenilendi;
        }

        /// <summary>
        /// Variant that does not force, costs a group's receipts right after a consumption or scrap
        /// voucher, and logs success with the Ok kind.
        /// </summary>
        private bool FisIsle(MalzemeFisleri fis, string logOnEk, int yuzde)
        {
            return FisIsle(fis, logOnEk, yuzde, true, false, LogRenk.Ok);
        }

        /// <summary>
        /// Costs one voucher. It returns true when the voucher was costed, or was already costed
        /// and needs nothing more. It returns false when the voucher is skipped, waiting, has no
        /// consumption, or fails. zorla re-costs a voucher already in MaliyetlenenIds.
        /// </summary>
        private bool FisIsle(MalzemeFisleri fis, string logOnEk, int yuzde, bool ugHemenYaz, bool zorla, LogRenk renk)
        {
            var baslik = VoucherTitle(fis.Turu ?? 0);
            var etiket = (string.IsNullOrEmpty(logOnEk) ? "" : logOnEk) + fis.No + " " + baslik;
            // Only calls without a prefix count skips, so forced retries in later rounds do not
            // count the same skip again.
            bool ozetSay = string.IsNullOrEmpty(logOnEk);
            // The reason strings compared below must match exactly what FisAtlaNedeni returns.
            var atlaNedeni = FisAtlaNedeni(fis, _bag.MuhasebeAtla);
            if (atlaNedeni == "iptal")
            {
                if (ozetSay) _bag.Ozet.AtlananIptal++;
                IlerlemeYaz(yuzde, "     Atlandı (iptal): " + etiket, LogRenk.Atla, true, false, false);
                return false;
            }
            if (atlaNedeni == "muhasebeleşmiş")
            {
                if (ozetSay) _bag.Ozet.AtlananMuhasebe++;
                IlerlemeYaz(yuzde, "     Atlandı (muhasebeleşmiş): " + etiket, LogRenk.Atla, true, false, false);
                return false;
            }
            if (atlaNedeni == "antrepo")
            {
                if (ozetSay) _bag.Ozet.AtlananAntrepo++;
                IlerlemeYaz(yuzde, "     Atlandı (antrepo bağlantılı yapılmayacak): " + etiket, LogRenk.Atla, true, false, false);
                return false;
            }

            // A receipt already costed is redone while it still has no cost, for example Net and
            // Tutar 0 with every row at zero. Other types are never repeated without zorla.
            if (!zorla && _bag.MaliyetlenenIds.Contains(fis.Id) && (int?)fis.Turu == 26 && !FisMaliyetsiz(fis))
                return true;

            if (!zorla && _bag.MaliyetlenenIds.Contains(fis.Id) && (int?)fis.Turu != 26)
                return true;

            try
            {
                decimal tutar;
                if ((int?)fis.Turu == 26)
                {
                    // May query the database once for the production key to find group members
                    // outside the run.
                    var cift = CiftGetirVeyaYukle(fis);
                    // A receipt waits while any consumption or scrap voucher of its group that is
                    // in this run's list and not skipped is still uncosted. It also needs at least
                    // one consumption voucher to take its cost from.
                    if (cift != null && CiftSarfiVar(cift) && CiftBekleyenSarfVar(cift))
                    {
                        IlerlemeYaz(yuzde, "     Üretimden giriş sarf sonrası yazılacak: " + etiket, LogRenk.Uyari, true, false, false);
                        return false;
                    }
                    // The group can exist yet hold only receipts, in which case there is no
                    // consumption to take a cost from.
                    if (cift != null && CiftSarfiVar(cift))
                        tutar = UretimdenGiriseSarfMaliyetiYaz(fis, cift);
                    else
                    {
                        IlerlemeYaz(yuzde, "     Üretimden girişe bağlı sarf bulunamadı: " + etiket, LogRenk.Uyari, true, false, false);
                        return false;
                    }
                }
                else
                {
                    tutar = MalzemeFisineMaliyetYaz(fis);
                    // Marked before SarfaBagliUretimdenGirisiYaz runs, so CiftBekleyenSarfVar no
                    // longer sees this voucher as pending.
                    _bag.MaliyetlenenIds.Add(fis.Id);
                    if (ugHemenYaz && ((int?)fis.Turu == 25 || (int?)fis.Turu == 27))
                        SarfaBagliUretimdenGirisiYaz(fis, yuzde);
                }

                _bag.Ozet.Guncellenen++;
                _bag.MaliyetlenenIds.Add(fis.Id);
                // The amount is printed with tr-TR grouping and two decimals.
                IlerlemeYaz(yuzde, "     Güncellendi: " + etiket + "  Tutar: " + tutar.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
                    renk, false, false, false);
                return true;
            }
            catch (Exception ex)
            {
                // This catch also takes OperationCanceledException and counts it in Hata. The
                // IlerlemeYaz call below then throws it again while the token stays cancelled, so
                // the run still stops.
                _bag.Ozet.Hata++;
                IlerlemeYaz(yuzde, "     Hata: " + etiket + " — " + ex.Message, LogRenk.Hata, false, true, false);
                return false;
            }
        }

        /// <summary>
        /// The order of checks decides the reason: cancelled (Durumu 1) first, then posted only
        /// when SkipPosted is set, then antrepo-linked transfers; null means the voucher is costed.
        /// </summary>
        private static string? FisAtlaNedeni(MalzemeFisleri fis, bool muhasebeAtla)
        {
            if ((int?)fis.Durumu == 1) return "iptal";
            if (muhasebeAtla && fis.Muhasebelesti == true) return "muhasebeleşmiş";
            if (AntrepoBaglantiliAmbarFisi(fis)) return "antrepo";
            return null;
        }

        /// <summary>
        /// Non-cancelled consumption vouchers that contain a Turu 2 or 3 material, using only rows
        /// already in detaylar; a null or empty material set returns an empty list.
        /// </summary>
        private static List<MalzemeFisleri> YmMamulSarflariGetir(
            List<MalzemeFisleri> fisler,
            Dictionary<int, List<BelgeDetaylari>> detaylar,
            HashSet<int> ymMamulIdler)
        {
            if (ymMamulIdler == null || ymMamulIdler.Count == 0) return new List<MalzemeFisleri>();
            var sonuc = new List<MalzemeFisleri>();
            foreach (var f in fisler.Where(f => (int?)f.Turu == 25 && f.Durumu != (short?)1))
            {
                if (!detaylar.TryGetValue(f.Id, out var sat) || sat == null) continue;
                if (sat.Any(d => d.MalzemeId != null && ymMamulIdler.Contains((int)d.MalzemeId)))
                    sonuc.Add(f);
            }
            return sonuc;
        }

        /// <summary>
        /// After a consumption or scrap voucher is costed, this costs the group's non-skipped
        /// receipts from the summed consumption and scrap, unless another member is still pending.
        /// </summary>
        private void SarfaBagliUretimdenGirisiYaz(MalzemeFisleri sarfVeyaFire, int yuzde)
        {
            var cift = CiftGetirVeyaYukle(sarfVeyaFire);
            if (cift == null) return;
            var ugler = CiftUgleri(cift);
            if (ugler.Count == 0) return;

            // Aynı işin diğer sarf/fire fişi henüz maliyetlendirilmediyse, üretimden girişi o fişten
            // sonra maliyetlendir.
            if (CiftBekleyenSarfVar(cift)) return;

            foreach (var ug in ugler)
            {
                if (FisAtlaNedeni(ug, _bag.MuhasebeAtla) != null) continue;
                var toplamTutar = UretimdenGiriseSarfMaliyetiYaz(ug, cift);
                _bag.MaliyetlenenIds.Add(ug.Id);
                _bag.Ozet.Guncellenen++;
                var baslik = VoucherTitle(ug.Turu ?? 0);
                IlerlemeYaz(yuzde, "     Güncellendi: " + ug.No + " " + baslik + "  Tutar: " + toplamTutar.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " (sarf toplamı)",
                    LogRenk.Ug, false, false, false);
            }
        }

        /// <summary>
        /// Costs a consumption voucher, then its group's scrap and receipts, and adds to
        /// GuncellenenYmMamul when a receipt succeeded.
        /// </summary>
        private void YmMamulUretimZinciriniMaliyetlendir(MalzemeFisleri sarf, int yuzde)
        {
            if (!FisIsle(sarf, "YM/Mamül sarf: ", yuzde))
                return;

            var cift = CiftGetirVeyaYukle(sarf);
            if (cift != null)
            {
                var fireler = CiftFireleri(cift);
                for (int i = 0; i < fireler.Count; i++)
                    FisIsle(fireler[i], "YM/Mamül fire: ", yuzde);

                var ugler = CiftUgleri(cift);
                bool zincirYenilendi = false;
                for (int i = 0; i < ugler.Count; i++)
                {
                    if (FisIsle(ugler[i], "YM/Mamül üretimden giriş: ", yuzde))
                        zincirYenilendi = true;
                }
                if (zincirYenilendi)
                    _bag.Ozet.GuncellenenYmMamul += 1;
                else if (ugler.Count == 0 && !UretimBaglantili(sarf))
                    _bag.Ozet.GuncellenenYmMamul += 1;
            }
            else if (!UretimBaglantili(sarf))
                _bag.Ozet.GuncellenenYmMamul++;
        }

        /// <summary>
        /// Run-wide YM check. It finds uncosted Turu 2 or 3 rows on any consumption voucher,
        /// re-costs the receipts that produce those materials, and then re-costs the consuming
        /// vouchers with their scrap and receipts, all without zorla.
        /// </summary>
        private void YmMaliyetKontrolDongusu(int yuzde)
        {
            var maliyetsizYm = new HashSet<int>();
            var maliyetsizYmeBaglanan = new List<MalzemeFisleri>();

            foreach (var sarf in _bag.Fisler.Where(f => (int?)f.Turu == 25 && f.Durumu != (short?)1))
            {
                if (FisAtlaNedeni(sarf, _bag.MuhasebeAtla) != null) continue;
                var detaylar = DetaylariAl(sarf);
                bool maliyetsizYmeBaglanan_flag = false;
                foreach (var d in detaylar)
                {
                    if (d.MalzemeId == null) continue;
                    if (!_bag.YmMamulIdler.Contains((int)d.MalzemeId)) continue;
                    if (!SatirMaliyetsiz(d)) continue;
                    maliyetsizYm.Add((int)d.MalzemeId);
                    maliyetsizYmeBaglanan_flag = true;
                }
                if (maliyetsizYmeBaglanan_flag)
                    maliyetsizYmeBaglanan.Add(sarf);
            }

            if (maliyetsizYm.Count > 0)
            {
                foreach (var ug in _bag.Fisler.Where(f => (int?)f.Turu == 26).OrderBy(f => f.Tarih).ThenBy(f => f.Id))
                {
                    if (FisAtlaNedeni(ug, _bag.MuhasebeAtla) != null) continue;
                    var detaylar = DetaylariAl(ug);
                    bool ilgili = detaylar.Any(d => d.MalzemeId != null && maliyetsizYm.Contains((int)d.MalzemeId));
                    if (!ilgili) continue;
                    FisIsle(ug, "YM üretimi UG: ", yuzde);
                }
            }

            foreach (var sarf in maliyetsizYmeBaglanan.OrderBy(f => f.Tarih).ThenBy(f => f.Id))
            {
                if (!FisIsle(sarf, "YM tüketen sarf: ", yuzde)) continue;
                var cift = CiftGetirVeyaYukle(sarf);
                if (cift == null) continue;
                var fireler = CiftFireleri(cift);
                for (int j = 0; j < fireler.Count; j++)
                    FisIsle(fireler[j], "YM tüketen fire: ", yuzde);

                var ugler = CiftUgleri(cift);
                for (int k = 0; k < ugler.Count; k++)
                    FisIsle(ugler[k], "YM tüketen UG: ", yuzde);
            }
        }

        /// <summary>
        /// Production-linked, non-skipped receipts that still have no cost, in date and then Id
        /// order.
        /// </summary>
        private List<MalzemeFisleri> MaliyetsizUretimdenGirisler()
        {
            var sonuc = new List<MalzemeFisleri>();
            foreach (var ug in _bag.Fisler.Where(f => (int?)f.Turu == 26)
                .OrderBy(f => f.Tarih).ThenBy(f => f.Id))
            {
                if (!UretimBaglantili(ug)) continue;
                if (FisAtlaNedeni(ug, _bag.MuhasebeAtla) != null) continue;
                if (FisMaliyetsiz(ug)) sonuc.Add(ug);
            }
            return sonuc;
        }

        /// <summary>
        /// A header Net or Tutar above zero means costed. Otherwise a voucher with no rows counts
        /// as uncosted, and one with rows counts as uncosted only when every row is.
        /// </summary>
        private bool FisMaliyetsiz(MalzemeFisleri fis)
        {
            if (fis.Net > 0 || fis.Tutar > 0) return false;
            var detaylar = DetaylariAl(fis);
            if (detaylar.Count == 0) return true;
            return detaylar.All(d => SatirMaliyetsiz(d));
        }

        /// <summary>
        /// A null Net or BrmFiyati counts as zero, so a row is uncosted only when both are zero or
        /// null.
        /// </summary>
        private static bool SatirMaliyetsiz(BelgeDetaylari d)
        {
            return (d.Net ?? 0) == 0 && (d.BrmFiyati ?? 0) == 0;
        }

        /// <summary>
        /// Checks the ids in a fixed order and prefixes the kind. For example, UretimId 15 gives
        /// U15 and a lone TaslakUretimId 8 gives T8, so equal numbers of different kinds never
        /// share a group. Null means the voucher is not production-linked.
        /// </summary>
        private static string? UretimAnahtar(MalzemeFisleri fis)
        {
            if (fis.UretimId is > 0) return "U" + fis.UretimId;
            if (fis.SerbestUretimId is > 0) return "S" + fis.SerbestUretimId;
            if (fis.TaslakUretimId is > 0) return "T" + fis.TaslakUretimId;
            var uaIsEmriId = UrunAgaciIsEmriIdAl(fis);
            if (uaIsEmriId != null) return "A" + uaIsEmriId;
            return null;
        }

        /// <summary>
        /// Returns the id only when it is above zero, and null if reading it throws.
        /// </summary>
        private static int? UrunAgaciIsEmriIdAl(MalzemeFisleri fis)
        {
            try
            {
                if (fis?.UrunAgaciIsEmriId is > 0) return fis.UrunAgaciIsEmriId;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Adds a type 25, 27 or 26 voucher and ignores other types. An Id already in the list is
        /// not added again, and the single field is set only while it is empty.
        /// </summary>
        private static void CifteFisEkle(UretimCifti? cift, MalzemeFisleri fis)
        {
            if (cift == null || fis == null) return;

            if ((int?)fis.Turu == 25)
            {
                if (cift.Sarflar == null) cift.Sarflar = new List<MalzemeFisleri>();
                if (!cift.Sarflar.Any(s => s.Id == fis.Id)) cift.Sarflar.Add(fis);
                if (cift.Sarf == null) cift.Sarf = fis;
            }
            else if ((int?)fis.Turu == 27)
            {
                if (cift.Fireler == null) cift.Fireler = new List<MalzemeFisleri>();
                if (!cift.Fireler.Any(s => s.Id == fis.Id)) cift.Fireler.Add(fis);
                if (cift.Fire == null) cift.Fire = fis;
            }
            else if ((int?)fis.Turu == 26)
            {
                if (cift.Ugler == null) cift.Ugler = new List<MalzemeFisleri>();
                if (!cift.Ugler.Any(s => s.Id == fis.Id)) cift.Ugler.Add(fis);
                if (cift.Ug == null) cift.Ug = fis;
            }
        }

        /// <summary>
        /// True when either the list or the single Sarf field holds a consumption voucher.
        /// </summary>
        private static bool CiftSarfiVar(UretimCifti? cift)
        {
            return CiftSarflari(cift).Count > 0;
        }

        /// <summary>
        /// Returns the group's own list, not a copy, when it has items, so callers must not change
        /// it; otherwise returns a new list holding the single Sarf if it is set.
        /// </summary>
        private static List<MalzemeFisleri> CiftSarflari(UretimCifti? cift)
        {
            if (cift == null) return new List<MalzemeFisleri>();
            if (cift.Sarflar != null && cift.Sarflar.Count > 0) return cift.Sarflar;
            var list = new List<MalzemeFisleri>();
            if (cift.Sarf != null) list.Add(cift.Sarf);
            return list;
        }

        /// <summary>
        /// Same rule as CiftSarflari, for scrap vouchers.
        /// </summary>
        private static List<MalzemeFisleri> CiftFireleri(UretimCifti? cift)
        {
            if (cift == null) return new List<MalzemeFisleri>();
            if (cift.Fireler != null && cift.Fireler.Count > 0) return cift.Fireler;
            var list = new List<MalzemeFisleri>();
            if (cift.Fire != null) list.Add(cift.Fire);
            return list;
        }

        /// <summary>
        /// Same rule as CiftSarflari, for receipts.
        /// </summary>
        private static List<MalzemeFisleri> CiftUgleri(UretimCifti? cift)
        {
            if (cift == null) return new List<MalzemeFisleri>();
            if (cift.Ugler != null && cift.Ugler.Count > 0) return cift.Ugler;
            var list = new List<MalzemeFisleri>();
            if (cift.Ug != null) list.Add(cift.Ug);
            return list;
        }

        /// <summary>
        /// Vouchers outside this run's voucher list, and vouchers that FisAtlaNedeni skips, are
        /// ignored.
        /// </summary>
        private bool CiftBekleyenSarfVar(UretimCifti cift)
        {
            // True while a consumption or scrap voucher of the group is still waiting to be
            // costed. For example, consumption A already costed and scrap B in the run but not yet
            // costed gives true.
            var bekleyenler = new List<MalzemeFisleri>();
            bekleyenler.AddRange(CiftSarflari(cift));
            bekleyenler.AddRange(CiftFireleri(cift));
            for (int i = 0; i < bekleyenler.Count; i++)
            {
                var fis = bekleyenler[i];
                if (fis == null) continue;
                // Group members read from the database but outside the run are never costed in
                // this run, so they are passed over here.
                if (!_bag.Fisler.Any(f => f.Id == fis.Id)) continue;
                if (FisAtlaNedeni(fis, _bag.MuhasebeAtla) != null) continue;
                if (_bag.MaliyetlenenIds.Contains(fis.Id)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds groups only for vouchers that have a production key; unlinked vouchers are left
        /// out.
        /// </summary>
        private static Dictionary<string, UretimCifti> UretimCiftleriniKur(List<MalzemeFisleri> fisler)
        {
            var sozluk = new Dictionary<string, UretimCifti>();
            foreach (var fis in fisler)
            {
                var anahtar = UretimAnahtar(fis);
                if (string.IsNullOrEmpty(anahtar)) continue;
                if (!sozluk.TryGetValue(anahtar, out var cift))
                {
                    cift = new UretimCifti();
                    sozluk[anahtar] = cift;
                }
                CifteFisEkle(cift, fis);
            }
            return sozluk;
        }

        /// <summary>
        /// Lookup only, with no database access; returns null without a key or outside a run.
        /// </summary>
        private UretimCifti? CiftGetir(MalzemeFisleri fis)
        {
            var anahtar = UretimAnahtar(fis);
            if (string.IsNullOrEmpty(anahtar) || _bag == null)
                return null;
            _bag.Ciftler.TryGetValue(anahtar, out var cift);
            return cift;
        }

        /// <summary>
        /// Returns the in-memory group when it already has a consumption voucher. Otherwise it
        /// queries the database once per key for the rest of the group and adds what it finds.
        /// </summary>
        private UretimCifti? CiftGetirVeyaYukle(MalzemeFisleri fis)
        {
            var bellektekiCift = CiftGetir(fis);
            if (bellektekiCift != null && CiftSarfiVar(bellektekiCift))
                return bellektekiCift;

            var anahtar = UretimAnahtar(fis);
            if (string.IsNullOrEmpty(anahtar))
                return bellektekiCift;
            // A key searched before returns whatever is in memory, which may be null or a group
            // without consumption.
            if (_bag.CiftDbArandi != null && _bag.CiftDbArandi.Contains(anahtar))
                return bellektekiCift;

            // The group is registered before the query, so later CiftGetir calls return it even if
            // the query finds nothing.
            if (bellektekiCift == null)
            {
                bellektekiCift = new UretimCifti();
                _bag.Ciftler[anahtar] = bellektekiCift;
            }
            // Marked before the query runs, so a query that throws is not retried for this key
            // during the run.
            if (_bag.CiftDbArandi != null)
                _bag.CiftDbArandi.Add(anahtar);

            int? uaIsEmriId = UrunAgaciIsEmriIdAl(fis);
            // Non-cancelled 25, 26 or 27 vouchers of the company; a null status counts as not
            // cancelled.
            var sorgu = _bag.Erp.MalzemeFisleri.AsQueryable()
                .Where(f => f.SirketKodu == companyCode
                    && (f.Turu == 25 || f.Turu == 26 || f.Turu == 27)
                    && (f.Durumu == (short?)null || f.Durumu != 1));

            // Filters on the same id that UretimAnahtar chose, checked in the same order.
            if (fis.UretimId is > 0)
                sorgu = sorgu.Where(f => f.UretimId == fis.UretimId);
            else if (fis.SerbestUretimId is > 0)
                sorgu = sorgu.Where(f => f.SerbestUretimId == fis.SerbestUretimId);
            else if (fis.TaslakUretimId is > 0)
                sorgu = sorgu.Where(f => f.TaslakUretimId == fis.TaslakUretimId);
            else if (uaIsEmriId != null)
                sorgu = sorgu.Where(f => f.UrunAgaciIsEmriId == uaIsEmriId);
            else
                return bellektekiCift;

            foreach (var dbFis in SqlIslemiDene(() => sorgu.ToList()))
            {
                // DemandHeader is called for every loaded voucher before it joins the group.
                _bag.Erp.DemandHeader(dbFis.Id);
                // Reuses the run's instance when the Id is known, so the costs written to it are
                // the ones summed; otherwise the database instance joins FisById.
                if (!_bag.FisById.TryGetValue(dbFis.Id, out var bagliFis))
                {
                    bagliFis = dbFis;
                    _bag.FisById[dbFis.Id] = dbFis;
                }
                CifteFisEkle(bellektekiCift, bagliFis);
            }
            return bellektekiCift;
        }

        /// <summary>
        /// Uses the same conditions under which UretimAnahtar returns a key.
        /// </summary>
        private static bool UretimBaglantili(MalzemeFisleri fis)
        {
            if (fis.UretimId is > 0) return true;
            if (fis.SerbestUretimId is > 0) return true;
            if (fis.TaslakUretimId is > 0) return true;
            if (UrunAgaciIsEmriIdAl(fis) != null) return true;
            return false;
        }

        /// <summary>
        /// Only type 20 transfers can be antrepo-linked. A set AntrepoTransferi flag or a positive
        /// AntrepoTransferTakipId makes one linked, and a read that throws counts as not linked.
        /// </summary>
        private static bool AntrepoBaglantiliAmbarFisi(MalzemeFisleri? fis)
        {
            if (fis == null || (int?)fis.Turu != 20) return false;
            try
            {
                if (fis.AntrepoTransferi == true)
                    return true;
                if (fis.AntrepoTransferTakipId is > 0)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Loads a voucher's rows on demand and ties them into the movement index; a row already
        /// known by ID is returned as the existing instance.
        /// </summary>
        private List<BelgeDetaylari> BelgeDetaylariniYukle(int belgeId)
        {
            var db = costingData.LoadDetails(belgeId);
            var liste = new List<BelgeDetaylari>();
            for (int i = 0; i < db.Count; i++)
            {
                var satir = db[i];
                if (_bag.HareketById.TryGetValue(satir.ID, out var mevcut))
                {
                    liste.Add(mevcut);
                    continue;
                }
                _bag.HareketById[satir.ID] = satir;
                liste.Add(satir);

                if (satir.MalzemeId == null || satir.MalzemeId <= 0) continue;
                // The first time a material is seen, its history is loaded up to the day after To.
                // Rows already known are skipped, and so are this voucher's own rows, which the
                // loop adds one by one.
                if (!_bag.Hareketler.TryGetValue((int)satir.MalzemeId, out var mh) || mh == null)
                {
                    mh = new List<BelgeDetaylari>();
                    _bag.Hareketler[(int)satir.MalzemeId] = mh;
                    foreach (var hareket in costingData.LoadMovements(new HashSet<int> { (int)satir.MalzemeId }, input.To.Date.AddDays(1)))
                    {
                        if (_bag.HareketById.ContainsKey(hareket.ID) || db.Any(x => x.ID == hareket.ID)) continue;
                        _bag.HareketById[hareket.ID] = hareket;
                        mh.Add(hareket);
                    }
                }
                mh.Add(satir);
                // Re-sorting after each added row keeps the date order TarihSonIndex needs.
                mh.Sort((a, b) =>
                {
                    int sira = (a.Tarih ?? DateTime.MinValue).CompareTo(b.Tarih ?? DateTime.MinValue);
                    return sira != 0 ? sira : a.ID.CompareTo(b.ID);
                });
                // New movement data invalidates every cached unit cost of the material.
                BirimOnbellegiMalzemeSil((int)satir.MalzemeId);
            }
            return liste;
        }

        /// <summary>
        /// Cached per voucher. Returns only the rows whose Turu matches the voucher's, or all rows
        /// when none match.
        /// </summary>
        private List<BelgeDetaylari> DetaylariAl(MalzemeFisleri fis)
        {
            if (!_bag.Detaylar.TryGetValue(fis.Id, out var detaylar) || detaylar == null)
            {
                detaylar = BelgeDetaylariniYukle(fis.Id);
                _bag.Detaylar[fis.Id] = detaylar;
            }
            var filtreli = detaylar.Where(d => d.Turu == fis.Turu).ToList();
            return filtreli.Count > 0 ? filtreli : detaylar;
        }

        /// <summary>
        /// Queues non-null objects and flushes after 40 calls or 250 queued objects. Flushing only
        /// moves references, so later edits to the same objects still appear in the result.
        /// </summary>
        private void Kaydet(params object?[] kayitlar)
        {
            if (kayitlar != null)
            {
                foreach (var k in kayitlar)
                {
                    if (k != null)
                        _bag.KayitKuyrugu.Add(k);
                }
            }
            _bag.KayitKuyrukBelge++;
            if (_bag.KayitKuyrukBelge >= 40 || _bag.KayitKuyrugu.Count >= 250)
                KayitlariYaz();
        }

        /// <summary>
        /// Costs each row of a non-receipt voucher from the method's unit cost, sets the header
        /// totals to the sum, then queues the header and all rows.
        /// </summary>
        private decimal MalzemeFisineMaliyetYaz(MalzemeFisleri belge)
        {
            var detaylar = DetaylariAl(belge);
            string cikisAmbar = "";
            // A voucher without a known warehouse uses an empty code. Rows without their own code
            // then count all warehouses in the FIFO and average readers.
            if (belge.AmbarId != null)
                _bag.AmbarKodlari.TryGetValue((int)belge.AmbarId, out cikisAmbar);
            cikisAmbar ??= "";

            // The cost date is the voucher date, or now when it has none.
            var tarih = belge.Tarih ?? now;
            decimal brutToplam = 0;

            bool ambarTransfer = (int?)belge.Turu == 20;
            // For a transfer only the main rows are priced. Their sub rows copy the price below
            // and are not added to the total.
            var maliyetSatirlari = ambarTransfer
                ? detaylar.Where(d => !d.AmbarFisAltSatiri.GetValueOrDefault()).ToList()
                : detaylar;
            var kullanilanAmbarAltId = new HashSet<int>();

            foreach (var satir in maliyetSatirlari)
            {
                var ambarKodu = CikisAmbarKoduGetir(satir, cikisAmbar);
                // Example: unit cost 12.5, BrmCarpani 2 and Miktar 4 give BrmFiyati 25, and Brut,
                // Net and GenelTutar of 100.
                decimal brm = SatirBrmMaliyetGetir(satir.MalzemeId ?? 0, tarih, ambarKodu, _bag.Yontem);
                decimal carpan = satir.BrmCarpani ?? 1;
                // A zero or null multiplier counts as 1.
                if (carpan == 0) carpan = 1;
                satir.BrmFiyati = brm * carpan;
                satir.Brut = satir.BrmFiyati * (satir.Miktar ?? 0);
                satir.Net = satir.Brut;
                satir.GenelTutar = satir.Net;
                brutToplam += satir.Net ?? 0;
                // An entry row with a new cost invalidates the material's cached unit costs,
                // because the readers take costs from entry rows.
                SatirGirisOnbelleginiSil(satir);

                if (!ambarTransfer)
                    continue;

                // The set of used IDs keeps one sub row from taking the cost of two main rows.
                var ambarSatir = AmbarAltSatirBul(detaylar, satir, kullanilanAmbarAltId);
                if (ambarSatir != null)
                {
                    kullanilanAmbarAltId.Add(ambarSatir.ID);
                    AmbarAltSatiraMaliyetKopyala(satir, ambarSatir);
                    SatirGirisOnbelleginiSil(ambarSatir);
                }
            }

            belge.Brut = brutToplam;
            belge.Net = brutToplam;
            belge.GenelToplam = brutToplam;
            belge.Tutar = brutToplam;

            var kayitlar = new List<object?>();
            kayitlar.Add(belge);
            kayitlar.AddRange(detaylar.Cast<object?>());
            Kaydet(kayitlar.ToArray());
            return brutToplam;
        }

        /// <summary>
        /// The row's warehouse wins over the voucher's; the result is empty when both are missing.
        /// </summary>
        private static string CikisAmbarKoduGetir(BelgeDetaylari? ustSatir, string fisCikisAmbarKodu)
        {
            if (ustSatir != null && !string.IsNullOrEmpty(ustSatir.AmbarKodu))
                return ustSatir.AmbarKodu;
            return fisCikisAmbarKodu ?? "";
        }

        /// <summary>
        /// Returns null when no tier matches; the main row's cost is then copied nowhere.
        /// </summary>
        private static BelgeDetaylari? AmbarAltSatirBul(List<BelgeDetaylari> detaylar, BelgeDetaylari ust, HashSet<int> kullanilanAltId)
        {
            // Önce AmbarFisAltSatiri + AmbarFisiUstSatirId == üst ID; bulunamazsa aynı belgedeki
            // bir sonraki satır, en son aynı malzemeli alt satır aranır.
            var ust_id = ust.ID;
            var ust_belge = ust.BelgeId;
            var malzeme = ust.MalzemeId;
            var alt = detaylar.FirstOrDefault(a =>
                a.AmbarFisAltSatiri.GetValueOrDefault()
                && a.AmbarFisiUstSatirId == ust_id
                && !kullanilanAltId.Contains(a.ID));
            alt ??= detaylar.FirstOrDefault(a =>
                a.AmbarFisAltSatiri.GetValueOrDefault()
                && a.BelgeId == ust_belge
                && a.ID == ust_id + 1
                && !kullanilanAltId.Contains(a.ID));
            alt ??= detaylar.FirstOrDefault(a =>
                a.AmbarFisAltSatiri.GetValueOrDefault()
                && a.MalzemeId == malzeme
                && !kullanilanAltId.Contains(a.ID));
            return alt;
        }

        /// <summary>
        /// Copies the unit price and recomputes the amounts with the sub row's quantity, falling
        /// back to the main row's, then to 0.
        /// </summary>
        private static void AmbarAltSatiraMaliyetKopyala(BelgeDetaylari ust, BelgeDetaylari alt)
        {
            alt.BrmFiyati = ust.BrmFiyati;
            var miktar = alt.Miktar ?? ust.Miktar ?? 0;
            alt.Brut = (alt.BrmFiyati ?? 0) * miktar;
            alt.Net = alt.Brut;
            alt.GenelTutar = alt.Net;
        }

        /// <summary>
        /// Receipt quantity is the sum of AnaMiktari, using Miktar where that is null. It falls
        /// back to MiktarNetKg when the sum is not positive, and is 0 for null.
        /// </summary>
        private decimal UgMiktariAl(MalzemeFisleri? ug)
        {
            if (ug == null) return 0;
            var detaylar = DetaylariAl(ug);
            decimal toplam = 0;
            for (int i = 0; i < detaylar.Count; i++)
                toplam += detaylar[i].AnaMiktari ?? detaylar[i].Miktar ?? 0;
            return toplam > 0 ? toplam : (ug.MiktarNetKg ?? 0);
        }

        /// <summary>
        /// Sets a receipt's cost to the Net of its group's consumption and scrap, shares it among
        /// several receipts by quantity, spreads it over the rows by AnaMiktari, and queues the
        /// result.
        /// </summary>
        private decimal UretimdenGiriseSarfMaliyetiYaz(MalzemeFisleri ugFisi, UretimCifti? cift)
        {
            decimal toplam = 0;

            // Sarf + varsa fire maliyeti üretimden girişe taşınır.
            if (cift != null)
            {
                var sarflar = CiftSarflari(cift);
                for (int i = 0; i < sarflar.Count; i++)
                    toplam += sarflar[i].Net ?? 0;

                var fireler = CiftFireleri(cift);
                for (int i = 0; i < fireler.Count; i++)
                    toplam += fireler[i].Net ?? 0;

                // Aynı işin birden fazla üretimden girişi varsa toplam maliyet miktara göre paylaştırılır.
                var ugler = CiftUgleri(cift);
                // Example: a total of 1000 with receipts of 30 and 70 gives the 30 receipt 300.00.
                // When the quantities add up to zero, the full sum stays.
                if (ugler.Count > 1)
                {
                    decimal toplamUg = 0;
                    decimal buUgMiktar = 0;
                    for (int i = 0; i < ugler.Count; i++)
                    {
                        var miktar = UgMiktariAl(ugler[i]);
                        toplamUg += miktar;
                        if (ugler[i].Id == ugFisi.Id) buUgMiktar = miktar;
                    }
                    if (toplamUg > 0)
                        toplam = Math.Round(toplam * (buUgMiktar / toplamUg), 2);
                }
            }

            var detaylar = DetaylariAl(ugFisi);

            decimal miktarToplam = detaylar.Sum(d => d.AnaMiktari ?? 0);
            decimal dagitilan = 0;

            for (int i = 0; i < detaylar.Count; i++)
            {
                var satir = detaylar[i];
                decimal satirTutar;
                // The last row takes the remainder, so the rows sum exactly to the total; for
                // example, 100 over three equal rows gives 33.33, 33.33 and 33.34. With no
                // AnaMiktari at all, the earlier rows get 0 and the last row gets everything.
                if (i == detaylar.Count - 1)
                    satirTutar = toplam - dagitilan;
                else if (miktarToplam == 0)
                    satirTutar = 0;
                else
                    satirTutar = Math.Round(toplam * ((satir.AnaMiktari ?? 0) / miktarToplam), 2);

                decimal miktar = satir.Miktar ?? 0;
                // The unit price is the amount over Miktar, or 0 when Miktar is 0.
                decimal birim = miktar == 0 ? 0 : satirTutar / miktar;

                satir.BrmFiyati = birim;
                satir.Brut = satirTutar;
                satir.Net = satirTutar;
                satir.GenelTutar = satirTutar;
                dagitilan += satirTutar;
                SatirGirisOnbelleginiSil(satir);
            }

            ugFisi.Brut = toplam;
            ugFisi.Net = toplam;
            ugFisi.GenelToplam = toplam;
            ugFisi.Tutar = toplam;

            var kayitlar = new List<object?>();
            kayitlar.Add(ugFisi);
            kayitlar.AddRange(detaylar.Cast<object?>());
            Kaydet(kayitlar.ToArray());
            return toplam;
        }

        /// <summary>
        /// Unit cost by method, with a per-day cache. Method 0 is FIFO, 1 is last purchase with
        /// fallbacks, and any other value, which Run limits to 2, is average. A material id of zero
        /// or below costs 0.
        /// </summary>
        private decimal SatirBrmMaliyetGetir(int malzemeId, DateTime tarih, string ambarKodu, int yontem)
        {
            if (malzemeId <= 0) return 0;
            ambarKodu = ambarKodu ?? "";

            if (yontem == 0)
            {
                string ka = "F|" + ambarKodu + "|" + tarih.Date.ToString("yyyyMMdd");
                // A cached zero counts as a hit and is returned as it is.
                if (BirimOnbellegiDene(malzemeId, ka, out decimal f))
                    return f;
                f = FifoBrmHesapla(malzemeId, tarih, ambarKodu);
                BirimOnbellegiYaz(malzemeId, ka, f);
                return f;
            }

            // Method 1 tries the last purchase in the warehouse, then in any warehouse, then the
            // last entry of any kind. A zero moves on to the next step, and each step is cached
            // under its own key.
            if (yontem == 1)
            {
                if (!string.IsNullOrEmpty(ambarKodu))
                {
                    string kaSonAmbar = "A|" + ambarKodu + "|" + tarih.Date.ToString("yyyyMMdd");
                    if (!BirimOnbellegiDene(malzemeId, kaSonAmbar, out decimal h))
                    {
                        h = SonAlisBrmHesapla(malzemeId, tarih, ambarKodu, true);
                        BirimOnbellegiYaz(malzemeId, kaSonAmbar, h);
                    }
                    if (h > 0) return h;
                }

                string kaSonEbatla = "A||" + tarih.Date.ToString("yyyyMMdd");
                if (!BirimOnbellegiDene(malzemeId, kaSonEbatla, out decimal d))
                {
                    d = SonAlisBrmHesapla(malzemeId, tarih, "", false);
                    BirimOnbellegiYaz(malzemeId, kaSonEbatla, d);
                }
                if (d > 0) return d;

                string kaGiris = "G|" + tarih.Date.ToString("yyyyMMdd");
                if (!BirimOnbellegiDene(malzemeId, kaGiris, out decimal g))
                {
                    g = SonGirisBrmHesapla(malzemeId, tarih);
                    BirimOnbellegiYaz(malzemeId, kaGiris, g);
                }
                return g;
            }

            // The average key includes the warehouse, so an empty code and a named warehouse are
            // cached apart.
            string kaOrt = "O|" + ambarKodu + "|" + tarih.Date.ToString("yyyyMMdd");
            if (BirimOnbellegiDene(malzemeId, kaOrt, out decimal o))
                return o;
            o = OrtalamaBrmHesapla(malzemeId, tarih, ambarKodu);
            BirimOnbellegiYaz(malzemeId, kaOrt, o);
            return o;
        }

        /// <summary>
        /// A miss happens when there is no run context or no entry for the material; brm is 0 on a
        /// miss.
        /// </summary>
        private bool BirimOnbellegiDene(int malzemeId, string anahtar, out decimal brm)
        {
            brm = 0;
            if (_bag == null || _bag.BirimOnbellegi == null) return false;
            if (!_bag.BirimOnbellegi.TryGetValue(malzemeId, out var g) || g == null) return false;
            return g.TryGetValue(anahtar, out brm);
        }

        /// <summary>
        /// Creates the per-material table on first write; does nothing outside a run.
        /// </summary>
        private void BirimOnbellegiYaz(int malzemeId, string anahtar, decimal brm)
        {
            if (_bag == null || _bag.BirimOnbellegi == null) return;
            if (!_bag.BirimOnbellegi.TryGetValue(malzemeId, out var g) || g == null)
            {
                g = new Dictionary<string, decimal>();
                _bag.BirimOnbellegi[malzemeId] = g;
            }
            g[anahtar] = brm;
        }

        /// <summary>
        /// Only rows with GirisCikisKodu 1 invalidate, since only entry rows supply the costs the
        /// unit cost readers sum.
        /// </summary>
        private void SatirGirisOnbelleginiSil(BelgeDetaylari? detay)
        {
            if (detay?.MalzemeId == null || detay.MalzemeId <= 0) return;
            if ((int?)detay.GirisCikisKodu != 1) return;
            BirimOnbellegiMalzemeSil((int)detay.MalzemeId);
        }

        /// <summary>
        /// Drops every key of the material, for all methods, warehouses and days.
        /// </summary>
        private void BirimOnbellegiMalzemeSil(int malzemeId)
        {
            if (_bag == null || _bag.BirimOnbellegi == null) return;
            _bag.BirimOnbellegi.Remove(malzemeId);
        }

        /// <summary>
        /// Null means the material has no list, which sends the readers to the costingData
        /// fallbacks.
        /// </summary>
        private List<BelgeDetaylari>? MalzemeHareketleriAl(int malzemeId)
        {
            if (_bag == null || _bag.Hareketler == null) return null;
            if (!_bag.Hareketler.TryGetValue(malzemeId, out var l)) return null;
            return l;
        }

        /// <summary>
        /// Binary search for the last movement dated on or before son in a date-sorted list, with
        /// null dates as MinValue; returns -1 when there is none. Dates 1, 3, 3, 5 with son 3 give
        /// index 2.
        /// </summary>
        private static int TarihSonIndex(List<BelgeDetaylari> hareketler, DateTime son)
        {
            int lo = 0, hi = hareketler.Count - 1, sonIdx = -1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if ((hareketler[mid].Tarih ?? DateTime.MinValue) <= son)
                {
                    sonIdx = mid;
                    lo = mid + 1;
                }
                else
                    hi = mid - 1;
            }
            return sonIdx;
        }

        /// <summary>
        /// FIFO unit cost at the end of the day: stock is summed up to that moment, then matched
        /// against the latest entries going backward.
        /// </summary>
        private decimal FifoBrmHesapla(int malzemeId, DateTime tarih, string ambarKodu)
        {
            var hareketler = MalzemeHareketleriAl(malzemeId);
            if (hareketler == null) return FallbackFifo(malzemeId, tarih, ambarKodu ?? "", "", false);

            // The end of day is 23:59:59, so every movement on that day counts.
            var son = tarih.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            bool ambardan = !string.IsNullOrEmpty(ambarKodu);

            int idxSon = TarihSonIndex(hareketler, son);
            if (idxSon < 0) return 0;

            decimal stok = 0;
            // Each AnaMiktari is weighted by its GirisCikisKodu; with a warehouse code, only that
            // warehouse's movements count.
            for (int i = 0; i <= idxSon; i++)
            {
                var h = hareketler[i];
                if (ambardan)
                {
                    var ha = h.AmbarKodu ?? "";
                    if (ha != ambarKodu) continue;
                }
                try
                {
                    stok += (h.AnaMiktari ?? 0) * (decimal?)(h.GirisCikisKodu ?? 0) ?? 0;
                }
                catch { }
            }
            decimal dizi = stok;
            // Zero stock gives 0. Negative stock skips the matching loop and also gives 0.
            if (dizi == 0) return 0;

            decimal toplamTutar = 0;
            // Example: stock 10, a latest entry of 6 costing 60, and an earlier entry of 8 at unit
            // 5 give 60 plus 4 times 5, so 80 and a unit cost of 8. If entries run out first, the
            // total is still divided by the full stock.
            for (int i = idxSon; i >= 0 && stok > 0; i--)
            {
                var h = hareketler[i];
                var gcKodu = (int?)h.GirisCikisKodu;
                if (gcKodu != 1) continue;

                if (ambardan)
                {
                    var ha = h.AmbarKodu ?? "";
                    if (ha != ambarKodu) continue;
                }

                decimal miktar = 0;
                try { miktar = h.AnaMiktari ?? 0; } catch { }

                if (stok >= miktar)
                {
                    stok -= miktar;
                    toplamTutar += CostAmount(h);
                }
                else
                {
                    try { toplamTutar += CostUnit(h) * stok; } catch { }
                    stok = 0;
                }
            }

            try
            {
                if (dizi == 0) return 0;
                return toplamTutar / dizi;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Unit cost of the latest entry with Turu 1 or 11 up to the end of the day, limited to the
        /// warehouse when ambarZorunlu is set and a code is given; 0 when there is none.
        /// </summary>
        private decimal SonAlisBrmHesapla(int malzemeId, DateTime tarih, string ambarKodu, bool ambarZorunlu)
        {
            var hareketler = MalzemeHareketleriAl(malzemeId);
            if (hareketler == null)
            {
                return ambarZorunlu ? FallbackPurchase(malzemeId, tarih, ambarKodu ?? "", "") : FallbackPurchase(malzemeId, tarih);
            }

            var son = tarih.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            bool ambardan = ambarZorunlu && !string.IsNullOrEmpty(ambarKodu);

            for (int i = TarihSonIndex(hareketler, son); i >= 0; i--)
            {
                var h = hareketler[i];
                if ((h.Tarih ?? DateTime.MinValue) > son) continue;
                if ((int?)h.GirisCikisKodu != 1) continue;
                var turKod = (int?)h.Turu;
                if (turKod != 1 && turKod != 11) continue;

                if (ambardan)
                {
                    var ha = h.AmbarKodu ?? "";
                    if (ha != ambarKodu) continue;
                }
                return CostUnit(h);
            }
            return 0;
        }

        /// <summary>
        /// Unit cost of the latest entry of any kind and warehouse up to the end of the day; 0 when
        /// there is none.
        /// </summary>
        private decimal SonGirisBrmHesapla(int malzemeId, DateTime tarih)
        {
            var hareketler = MalzemeHareketleriAl(malzemeId);
            if (hareketler == null)
            {
                return FallbackEntry(malzemeId, tarih);
            }

            var son = tarih.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            for (int i = TarihSonIndex(hareketler, son); i >= 0; i--)
            {
                var h = hareketler[i];
                if ((h.Tarih ?? DateTime.MinValue) > son) continue;
                if ((int?)h.GirisCikisKodu != 1) continue;
                return CostUnit(h);
            }
            return 0;
        }

        /// <summary>
        /// Average of all entry rows up to tarih, as summed cost over summed quantity with exits
        /// ignored; for example, 10 costing 100 and 5 costing 80 give 12.
        /// </summary>
        private decimal OrtalamaBrmHesapla(int malzemeId, DateTime tarih, string ambarKodu)
        {
            var hareketler = MalzemeHareketleriAl(malzemeId);
            if (hareketler == null)
            {
                return OrtalamaBrmGetir(malzemeId, tarih, ambarKodu);
            }

            bool ambardan = !string.IsNullOrEmpty(ambarKodu);
            decimal stok = 0, tutar = 0;

            // The cutoff is the exact tarih passed in, not the end of its day as in the FIFO and
            // last-purchase readers.
            int sonIdx = TarihSonIndex(hareketler, tarih);
            for (int idx = 0; idx <= sonIdx; idx++)
            {
                var h = hareketler[idx];
                if ((h.Tarih ?? DateTime.MinValue) > tarih) break;
                if ((int?)h.GirisCikisKodu != 1) continue;
                if (ambardan)
                {
                    var ha = h.AmbarKodu ?? "";
                    if (ha != ambarKodu) continue;
                }
                stok += h.AnaMiktari ?? 0;
                tutar += CostAmount(h);
            }

            // No entry quantity gives 0 instead of a division by zero.
            if (stok == 0) return 0;
            return tutar / stok;
        }
    }
}
