
/*
 * Audits an ERP snapshot for one year and a chosen set of months, and returns counts, totals and
 * findings. Calistir clears the shared instance fields, loads customer names, and runs the module
 * checks in a fixed order. It then applies audit notes and sums the group counters into the
 * result. Counters live in a group → type → control tree that GrupAl, TurAl and KontrolAl build on
 * demand and that KayitSay, KontrolSonuc and BulguEkle update. Amounts are compared with a 0.05
 * tolerance, optionally offset by rounding, commission or exempt VAT. Because every run clears and
 * refills instance fields, results reflect only the latest call.
 */
namespace BrivoVel.Application.AccountingAudit;

public sealed partial class MuhasebeDenetimMotoru
{
    /// <summary>
    /// Progress callback for the current run, read by Ilerle; when it is null, no messages are
    /// sent.
    /// </summary>
    private Action<string>? _ilerleme;

    public DenetimSonuc Calistir(AccountingAuditSnapshot erp, DenetimFiltre filtre, Action<string>? ilerleme = null)
    {
        if (filtre == null) throw new ArgumentNullException(nameof(filtre));
        // Month numbers are matched against DateTime.Month in AyUygun, so values outside 1–12
        // never match a record.
        if (filtre.Aylar == null || filtre.Aylar.Count == 0) throw new ArgumentException("En az bir ay seçilmelidir.");

        // Resetting here keeps findings, counters and notes from a previous call from adding up
        // with this one.
        _ilerleme = ilerleme;
        _gruplar.Clear();
        _bulgular.Clear();
        _hataliKayit.Clear();
        _uyariliKayit.Clear();
        _denetimNotlari.Clear();
        _cariAdlari.Clear();

        // The range always covers the whole year; month selection is applied separately through
        // the aylar set.
        var bas = new DateTime(filtre.Yil, 1, 1);
        var bit = new DateTime(filtre.Yil, 12, 31, 23, 59, 59);
        var aylar = new HashSet<int>(filtre.Aylar);
        // A null company code becomes empty, which CariAdlariniYukle treats as no company filter.
        var sirket = filtre.SirketKodu ?? "";
        var basla = DateTime.Now;

        // Names must be loaded before the module checks, because they read names through CariAdi.
        CariAdlariniYukle(erp, sirket);
        FaturalariDenetle(erp, sirket, bas, bit, aylar, filtre);
        CariFisleriniDenetle(erp, sirket, bas, bit, aylar, filtre);
        KasaFisleriniDenetle(erp, sirket, bas, bit, aylar, filtre);
        BankaFisleriniDenetle(erp, sirket, bas, bit, aylar, filtre);
        DekontFisleriniDenetle(erp, sirket, bas, bit, aylar, filtre);
        CekSenetBordrolariDenetle(erp, sirket, bas, bit, aylar, filtre);
        // Runs after every module so that all findings and notes exist before errors are
        // reclassified.
        DenetimNotlariniUygula();

        // The HashSet above removes duplicate months for filtering, but this sorted list keeps any
        // duplicates from the filter.
        var sonuc = new DenetimSonuc
        {
            Baslangic = bas,
            Bitis = bit,
            Yil = filtre.Yil,
            Aylar = filtre.Aylar.OrderBy(a => a).ToList(),
            Sure = DateTime.Now - basla,
            Gruplar = _gruplar.Values.ToList(),
            Bulgular = _bulgular.ToList()
        };

        // Totals come from the group counters, which already reflect the moves made by
        // DenetimNotlariniUygula.
        foreach (var grup in sonuc.Gruplar)
        {
            sonuc.ToplamKayit += grup.KayitSayisi;
            sonuc.HataliKayit += grup.Hata;
            sonuc.UyariliKayit += grup.Uyari;
            sonuc.DenetlenmisKayit += grup.Denetlenmis;
            sonuc.BasariliKayit += grup.Basarili;
            sonuc.ToplamTutar += grup.Tutar;
        }

        Ilerle("Denetim tamamlandı.");
        return sonuc;
    }

    private void Ilerle(string metin)
    {
        _ilerleme?.Invoke(metin);
    }

    /// <summary>
    /// Notes are keyed as module code plus "|" plus source id; a later note for the same key
    /// replaces the earlier one, and the stored text is trimmed.
    /// </summary>
    private void NotKaydet(string modulKodu, int kaynakId, string? not)
    {
        if (kaynakId <= 0 || string.IsNullOrWhiteSpace(not)) return;
        _denetimNotlari[modulKodu + "|" + kaynakId.ToString()] = not.Trim();
    }

    /// <summary>
    /// Attaches each record's note to all of its findings. Error findings become "Denetlenmiş", and
    /// counts move from Hata to Denetlenmis. A record moves once per group and type, and once per
    /// control. For example, a record with two error findings under the same control lowers group,
    /// type and control Hata by one each, not by two.
    /// </summary>
    private void DenetimNotlariniUygula()
    {
        if (_denetimNotlari.Count == 0) return;
        var denetlenenGruplar = new HashSet<string>(StringComparer.Ordinal);
        var denetlenenKontroller = new HashSet<string>(StringComparer.Ordinal);

        foreach (var bulgu in _bulgular)
        {
            var key = bulgu.ModulKodu + "|" + bulgu.KaynakId.ToString();
            if (!_denetimNotlari.TryGetValue(key, out var not)) continue;
            bulgu.DenetimNotu = not;
            // Warnings and other levels keep their level and only receive the note.
            if (bulgu.Seviye != DenetimSeviye.Hata) continue;

            bulgu.Seviye = DenetimSeviye.Denetlenmis;
            bulgu.SeviyeYazi = "Denetlenmiş";
            // If the group is missing, the finding is relabelled but no counters change.
            if (!_gruplar.TryGetValue(bulgu.GrupKodu ?? "", out var grup)) continue;
            var grupKey = key + "|" + bulgu.GrupKodu + "|" + bulgu.TurKodu;
            var tur = grup.Turler.FirstOrDefault(x => x.TurKodu == bulgu.TurKodu);
            if (denetlenenGruplar.Add(grupKey))
            {
                // Guarded decrements keep counts from going below zero.
                if (grup.Hata > 0) grup.Hata--;
                grup.Denetlenmis++;
                if (tur != null)
                {
                    if (tur.Hata > 0) tur.Hata--;
                    tur.Denetlenmis++;
                }
            }
            if (tur == null) continue;
            var kontrolKey = grupKey + "|" + bulgu.KontrolKodu;
            if (!denetlenenKontroller.Add(kontrolKey)) continue;
            var kontrol = tur.Kontroller.FirstOrDefault(x => x.KontrolKodu == bulgu.KontrolKodu);
            if (kontrol == null) continue;
            if (kontrol.Hata > 0) kontrol.Hata--;
            kontrol.Denetlenmis++;
        }
    }

    /// <summary>
    /// A null date never matches.
    /// </summary>
    private static bool AyUygun(DateTime? tarih, HashSet<int> aylar)
    {
        return tarih.HasValue && aylar.Contains(tarih.Value.Month);
    }

    /// <summary>
    /// The tolerance is inclusive: 100.00 and 100.05 match, but 100.00 and 100.06 do not.
    /// </summary>
    private static bool TutarUyumlu(decimal a, decimal b) => Math.Abs(a - b) <= 0.05m;

    /// <summary>
    /// A record counts as a transfer if its type code is in the fixed list, or it has transfer
    /// lines. It also counts if it has two or more lines and debit equals credit, with debit above
    /// 0.05. For example, Adet 2, Borc 500, Alacak 500.03 gives true.
    /// </summary>
    private static bool VirmanIslemiMi(short? turu, HareketOzet? har)
    {
        if (turu == 5 || turu == 6 || turu == 7 || turu == 8 || turu == 9 || turu == 10 || turu == 13 || turu == 91) return true;
        if (har != null && har.VirmanSatir > 0) return true;
        return har != null && har.Adet >= 2 && har.Borc > 0.05m && TutarUyumlu(har.Borc, har.Alacak);
    }

    /// <summary>
    /// When the slip amount is about zero, only debit and credit are compared. Otherwise the slip
    /// amount must match either side.
    /// </summary>
    private static bool VirmanFisTutarUyumlu(decimal fisTutar, HareketOzet? har)
    {
        if (har == null) return false;
        if (fisTutar <= 0.05m) return TutarUyumlu(har.Borc, har.Alacak);
        return TutarUyumlu(fisTutar, har.Borc) || TutarUyumlu(fisTutar, har.Alacak);
    }

    /// <summary>
    /// Example: a=100, b=97.50, commission 2.50; a≠b, but b+commission=100 matches. A difference
    /// equal to the commission also matches.
    /// </summary>
    private static bool TutarKomisyonlaUyumlu(decimal a, decimal b, decimal komisyon)
    {
        if (TutarUyumlu(a, b)) return true;
        if (komisyon <= 0.05m) return false;
        return TutarUyumlu(a + komisyon, b) || TutarUyumlu(a, b + komisyon) || TutarUyumlu(Math.Abs(a - b), komisyon);
    }

    /// <summary>
    /// "YTBSATIS" forces false even when investment incentive VAT is present. Otherwise the type or
    /// scenario text decides, and a positive incentive VAT amount is the fallback.
    /// </summary>
    private static bool YtbIstisnaMi(Belgeler? belge)
    {
        if (belge == null) return false;
        var efaturaTip = (belge.EfaturaTipiText ?? "").Trim().ToUpperInvariant();
        var efaturaSenaryo = (belge.EfaturaSenaryoText ?? "").Trim().ToUpperInvariant();
        if (efaturaTip == "YTBSATIS") return false;
        if (efaturaTip == "YTBISTISNA") return true;
        if (efaturaSenaryo == "YATIRIMTESVIK") return true;
        return D(belge.YatirimTesvikKdvsi) > 0m;
    }

    /// <summary>
    /// Priority: export-registered VAT above 0.05, then incentive VAT above 0.05, then the full Kdv
    /// when the document is flagged as export-registered or incentive-exempt; otherwise 0.
    /// </summary>
    private static decimal IstisnaKdvTutari(Belgeler belge)
    {
        var ihracKdv = D(belge.IhracKayitliKdv);
        if (ihracKdv > 0.05m) return ihracKdv;
        var ytbKdv = D(belge.YatirimTesvikKdvsi);
        if (ytbKdv > 0.05m) return ytbKdv;
        if (belge != null && (belge.IhracKayitli == true || YtbIstisnaMi(belge))) return D(belge.Kdv);
        return 0m;
    }

    /// <summary>
    /// Line total and header match directly, with rounding added or subtracted, or with the exempt
    /// VAT difference.
    /// </summary>
    private static bool KalemBaslikUyumlu(decimal kalem, decimal baslik, decimal yuvarlama, decimal istisnaKdv)
    {
        return TutarUyumlu(kalem, baslik)
            || TutarUyumlu(kalem + yuvarlama, baslik)
            || TutarUyumlu(kalem - yuvarlama, baslik)
            || TutarIstisnaKdvFarkiIleUyumlu(baslik, kalem, istisnaKdv);
    }

    /// <summary>
    /// Example: document 1000, other 1180, exempt VAT 180; 1000+180 matches 1180.
    /// </summary>
    private static bool TutarIstisnaKdvFarkiIleUyumlu(decimal belgeTutar, decimal digerTutar, decimal istisnaKdv)
    {
        if (TutarUyumlu(belgeTutar, digerTutar)) return true;
        if (istisnaKdv <= 0.05m) return false;
        return TutarUyumlu(belgeTutar + istisnaKdv, digerTutar)
            || TutarUyumlu(belgeTutar, digerTutar + istisnaKdv)
            || TutarUyumlu(Math.Abs(belgeTutar - digerTutar), istisnaKdv);
    }

    private static bool TutarYuvarlamaIleUyumlu(decimal a, decimal b, decimal yuvarlama)
    {
        return TutarUyumlu(a, b)
            || TutarUyumlu(a + yuvarlama, b)
            || TutarUyumlu(a - yuvarlama, b);
    }

    /// <summary>
    /// Like TutarIstisnaKdvFarkiIleUyumlu, but rounding is also allowed on the VAT-shifted sums;
    /// the plain difference check uses no rounding.
    /// </summary>
    private static bool TutarFarkAciklanir(decimal belgeTutar, decimal digerTutar, decimal yuvarlama, decimal istisnaKdv)
    {
        if (TutarYuvarlamaIleUyumlu(belgeTutar, digerTutar, yuvarlama)) return true;
        if (istisnaKdv <= 0.05m) return false;
        return TutarYuvarlamaIleUyumlu(belgeTutar + istisnaKdv, digerTutar, yuvarlama)
            || TutarYuvarlamaIleUyumlu(belgeTutar, digerTutar + istisnaKdv, yuvarlama)
            || TutarUyumlu(Math.Abs(belgeTutar - digerTutar), istisnaKdv);
    }

    private static decimal D(decimal? v)
    {
        return v ?? 0m;
    }

    /// <summary>
    /// A positive movement amount wins. Otherwise a foreign-currency card converts: 100 × 32.5 =
    /// 3250. Any other card returns its Tutar, and a missing card returns 0.
    /// </summary>
    private static decimal CekSenetTryTutar(decimal hareketTutar, CekSenetKartTutar? kart)
    {
        if (hareketTutar > 0m) return hareketTutar;
        if (kart == null) return 0m;
        if (kart.DovizTuru > 1 && kart.DovizKuru > 0m && kart.DovizTutari > 0m) return kart.DovizTutari * kart.DovizKuru;
        return kart.Tutar;
    }

    /// <summary>
    /// A null type is never a sales direction.
    /// </summary>
    private static bool SatisYonu(short? turu) => turu.HasValue && SatisBorcTurleri.Contains(turu.Value);

    /// <summary>
    /// Missing, non-positive or unknown ids give an empty name.
    /// </summary>
    private string CariAdi(int? cariId)
    {
        if (!cariId.HasValue || cariId.Value <= 0) return "";
        return _cariAdlari.TryGetValue(cariId.Value, out var ad) ? ad : "";
    }

    /// <summary>
    /// A blank company loads every customer. For duplicate ids the first name is kept, and ids of
    /// zero or less are skipped.
    /// </summary>
    private void CariAdlariniYukle(AccountingAuditSnapshot erp, string sirket)
    {
        Ilerle("Cari kartları okunuyor...");
        foreach (var c in erp.Cariler.Where(a => string.IsNullOrWhiteSpace(sirket) || (a.SirketKodu ?? "") == sirket).Select(a => new { a.CariId, Adi = a.Adi ?? "" }).ToList())
        {
            if (c.CariId > 0 && !_cariAdlari.ContainsKey(c.CariId)) _cariAdlari[c.CariId] = c.Adi ?? "";
        }
    }

    /// <summary>
    /// The group name is set only on creation, so later calls with a different name do not change
    /// it.
    /// </summary>
    private DenetimGrupOzet GrupAl(string kod, string adi)
    {
        if (!_gruplar.TryGetValue(kod, out var g))
        {
            g = new DenetimGrupOzet { GrupKodu = kod, GrupAdi = adi };
            _gruplar[kod] = g;
        }
        return g;
    }

    /// <summary>
    /// Found by linear search on type code; turu is recorded only when the type is created.
    /// </summary>
    private DenetimTurOzet TurAl(DenetimGrupOzet grup, string turKodu, string turAdi, int? turu)
    {
        var tur = grup.Turler.FirstOrDefault(x => x.TurKodu == turKodu);
        if (tur == null)
        {
            tur = new DenetimTurOzet { GrupKodu = grup.GrupKodu, TurKodu = turKodu, TurAdi = turAdi, Turu = turu };
            grup.Turler.Add(tur);
        }
        return tur;
    }

    private DenetimKontrolOzet KontrolAl(DenetimTurOzet tur, string kod, string adi)
    {
        var kontrol = tur.Kontroller.FirstOrDefault(x => x.KontrolKodu == kod);
        if (kontrol == null)
        {
            kontrol = new DenetimKontrolOzet { KontrolKodu = kod, KontrolAdi = adi };
            tur.Kontroller.Add(kontrol);
        }
        return kontrol;
    }

    /// <summary>
    /// Each record adds its amount and exactly one status, with error taking priority over warning,
    /// and warning over success.
    /// </summary>
    private void KayitSay(DenetimGrupOzet grup, DenetimTurOzet tur, decimal tutar, int hata, int uyari)
    {
        grup.KayitSayisi++;
        tur.KayitSayisi++;
        grup.Tutar += tutar;
        tur.Tutar += tutar;
        if (hata > 0) { grup.Hata++; tur.Hata++; }
        else if (uyari > 0) { grup.Uyari++; tur.Uyari++; }
        else { grup.Basarili++; tur.Basarili++; }
    }

    /// <summary>
    /// Records for which the control is not relevant leave its counters untouched.
    /// </summary>
    private void KontrolSonuc(DenetimTurOzet tur, string kod, string adi, bool ilgili, int hata, int uyari)
    {
        if (!ilgili) return;
        var kontrol = KontrolAl(tur, kod, adi);
        kontrol.IlgiliKayit++;
        if (hata > 0) kontrol.Hata++;
        else if (uyari > 0) kontrol.Uyari++;
        else kontrol.Tamam++;
    }

    /// <summary>
    /// The module|id key sets let a record with several findings be identified once. Levels other
    /// than error or warning are labelled "Bilgi".
    /// </summary>
    private void BulguEkle(DenetimGrupOzet grup, DenetimTurOzet tur, string kontrolKodu, string kontrolAdi, DenetimSeviye seviye, DateTime? tarih, string fisNo, string belgeNo, string cariAdi, decimal belgeTutar, decimal hareketTutar, string aciklama, int kaynakId, int modulNo, string modulKodu, int? turu, bool iptal = false, bool ihrac = false, bool tevkifat = false)
    {
        var key = modulKodu + "|" + kaynakId.ToString();
        if (seviye == DenetimSeviye.Hata) _hataliKayit.Add(key);
        else if (seviye == DenetimSeviye.Uyari) _uyariliKayit.Add(key);
        _bulgular.Add(new DenetimBulgu
        {
            GrupKodu = grup.GrupKodu, GrupAdi = grup.GrupAdi, TurKodu = tur.TurKodu, BelgeTuru = tur.TurAdi,
            KontrolKodu = kontrolKodu, KontrolAdi = kontrolAdi, Seviye = seviye, SeviyeYazi = seviye == DenetimSeviye.Hata ? "Hata" : seviye == DenetimSeviye.Uyari ? "Uyarı" : "Bilgi",
            Tarih = tarih, FisNo = fisNo, BelgeNo = belgeNo, CariAdi = cariAdi, BelgeTutar = belgeTutar, HareketTutar = hareketTutar,
            Aciklama = aciklama, KaynakId = kaynakId, Turu = turu, ModulKodu = modulKodu, ModulNo = modulNo, Iptal = iptal, IhracKayitli = ihrac, Tevkifatli = tevkifat
        });
    }

    /// <summary>
    /// A null dictionary or unknown id gives null.
    /// </summary>
    private static HareketOzet? HareketGetir(Dictionary<int, HareketOzet>? sozluk, int id)
    {
        return sozluk != null && sozluk.TryGetValue(id, out var har) ? har : null;
    }

    /// <summary>
    /// Sums every line with the same id into one summary; ids that are null or zero or less are
    /// ignored, and the last positive customer id is kept.
    /// </summary>
    private static void HareketEkle(Dictionary<int, HareketOzet> sozluk, int? id, decimal tutar, decimal borc, decimal alacak, int? cariId = null, bool virmanSatir = false)
    {
        if (!id.HasValue || id.Value <= 0) return;
        if (!sozluk.TryGetValue(id.Value, out var har))
        {
            har = new HareketOzet();
            sozluk[id.Value] = har;
        }
        har.Adet++;
        har.Tutar += tutar;
        har.Borc += borc;
        har.Alacak += alacak;
        if (virmanSatir) har.VirmanSatir++;
        if (cariId.HasValue && cariId.Value > 0) har.CariId = cariId;
    }

    /// <summary>
    /// A null dictionary or unknown id gives null.
    /// </summary>
    private static DetayOzet? DetayGetir(Dictionary<int, DetayOzet>? sozluk, int id)
    {
        return sozluk != null && sozluk.TryGetValue(id, out var det) ? det : null;
    }
}
