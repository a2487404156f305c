/*
 * Builds a one-day attendance report for the active people of the snapshot's company. Calculate
 * loads the people and every attendance record touching the day, asks
 * MesaiHesaplamasi.MesaiSaatiHesapla for each person's planned shift, and compares entries and
 * exits with that shift. It fills a summary table with one row per person and a detail table with
 * one row per entry/exit position, and it collects a warning for each person who fell back to the
 * default shift. MesaiSaatiHesapla tries a fixed chain of sources and returns the first one that
 * yields a shift. Calculate passes its own snapshot down, so the same snapshot is read throughout
 * and stays open. MesaiKaynagiAciklamasi turns the source string of the result into a shorter
 * label.
 */
using System.Data;
using BrivoVel.Application.PersonnelDailyModel;
using BrivoVel.Application.PersonnelPayrollModel;

namespace BrivoVel.Application
{
    /// <summary>
    /// Holds no fields. Each call works only on the snapshot and date passed in, so separate calls
    /// do not affect each other.
    /// </summary>
    public static class PersonnelDailyEngine
    {
        /// <summary>
        /// Produces the summary table, the detail table and the warning text for the calendar day
        /// of day. Only the date part is used, so any time of day passed in gives the same result.
        /// db is read many times here and is not disposed, so the caller keeps ownership. Shift
        /// times come from MesaiHesaplamasi, which gets the same db so that it does not create a
        /// second snapshot.
        /// </summary>
        public static PersonnelDailyResult Calculate(DateTime day, PersonnelDailySnapshot db)
        {
            // Tarih aralığı oluştur
            DateTime? basTarih = day.Date;
            // baslangicTarih is midnight of the day and bitisTarih is one second before the next
            // midnight, and the record filter below includes both bounds. baslangicTarih is also
            // the zero point from which exits are measured on day shifts.
            DateTime baslangicTarih = day.Date;
            DateTime bitisTarih = day.Date.AddDays(1).AddSeconds(-1);

            // Only rows whose Aktif is explicitly false are left out. Ordering by Kodu fixes the
            // row order of both tables, because rows are appended person by person in this order.
            var aktifPersoneller = db.Personel
                .Where(p => p.SirketKodu == db.Company && p.Aktif != false)
                .OrderBy(p => p.Kodu)
                .ToList();

            // A record is kept when either its entry or its exit falls inside the day window. A
            // record entered the previous evening and closed this morning is therefore included,
            // and so is one entered tonight and closed tomorrow. Records without a PersonelId are
            // dropped because they cannot be matched to a person.
            var tumDevamKayitlari = db.PersonelDevamKontrolMerkezKayitlari
                .Where(k =>
                    k.SirketKodu == db.Company &&
                    k.PersonelId != null &&
                    (
                        (k.GirisSaatiDt != null && k.GirisSaatiDt.Value >= baslangicTarih && k.GirisSaatiDt.Value <= bitisTarih) ||
                        (k.CikisSaatiDt != null && k.CikisSaatiDt.Value >= baslangicTarih && k.CikisSaatiDt.Value <= bitisTarih)
                    )
                )
                .OrderBy(k => k.PersonelId)
                .ThenBy(k => k.GirisSaatiDt ?? k.CikisSaatiDt)
                .ToList();

            // DataTable'lar oluştur
            var personelListesi = new System.Data.DataTable();
            // Every column holds a string, so times and durations are stored already formatted.
            // Rows.Add below fills the columns by position, so adding, removing or reordering a
            // column here needs the same change in both Rows.Add calls for this table.
            personelListesi.Columns.Add("PersonelKodu", typeof(string));
            personelListesi.Columns.Add("PersonelAdi", typeof(string));
            personelListesi.Columns.Add("IlkGiris", typeof(string));
            personelListesi.Columns.Add("SonCikis", typeof(string));
            personelListesi.Columns.Add("MesaiBaslangic", typeof(string));
            personelListesi.Columns.Add("MesaiBitis", typeof(string));
            personelListesi.Columns.Add("MesaiSaati", typeof(string));
            personelListesi.Columns.Add("CalismaSaati", typeof(string));
            personelListesi.Columns.Add("EksikSaat", typeof(string));
            personelListesi.Columns.Add("FazlaSaat", typeof(string));
            personelListesi.Columns.Add("Vardiya", typeof(string));
            personelListesi.Columns.Add("MesaiHesaplamaIcerigi", typeof(string));

            // The detail table gets one row per index position of a person's sorted entries and
            // exits. People without records add no rows. Like the summary table, it is filled by
            // position.
            var hareketDetayListesi = new System.Data.DataTable();
            hareketDetayListesi.Columns.Add("PersonelKodu", typeof(string));
            hareketDetayListesi.Columns.Add("PersonelAdi", typeof(string));
            hareketDetayListesi.Columns.Add("GirisSaati", typeof(string));
            hareketDetayListesi.Columns.Add("CikisSaati", typeof(string));
            hareketDetayListesi.Columns.Add("EksikSaat", typeof(string));
            hareketDetayListesi.Columns.Add("FazlaSaat", typeof(string));

            // Gets one line for each person whose shift came from the default fallback. It is
            // returned as one string, which is empty when no person needed the fallback.
            var hataMesajlari = new System.Text.StringBuilder();

            foreach (var personel in aktifPersoneller)
            {
                // A null code becomes an empty string, so the row still has a value in that
                // column.
                var personelKodu = personel.Kodu ?? "";
                // Each name part is trimmed and the joined text is trimmed again. A missing first
                // name or surname therefore leaves no stray space at either end.
                var personelAdi = $"{(personel.Adi ?? "").Trim()} {(personel.Soyad ?? "").Trim()}".Trim();

                // Narrows the date-bounded records to this person. The list keeps the query's
                // order: by PersonelId first, then by entry time, or by exit time when there is no
                // entry.
                var devamKayitlari = tumDevamKayitlari
                    .Where(k => k.PersonelId == personel.PersonelId)
                    .ToList();

                // Mesai saatini hesapla
                var mesaiSonucu = MesaiHesaplamasi.MesaiSaatiHesapla(personel.PersonelId, basTarih.Value, db);
                // The shift is resolved for every person, present or absent, because absent rows
                // still show the planned shift. Decimal hours become a TimeSpan for formatting:
                // 7.5 hours gives 07:30, and 0 hours on a day with no work gives 00:00.
                var mesaiSaatiTimeSpan = TimeSpan.FromHours((double)mesaiSonucu.MesaiSaati);

                // Eğer hata varsa hata mesajını topla
                if (mesaiSonucu.HataVarMi && !string.IsNullOrEmpty(mesaiSonucu.HataMesaji))
                {
                    // HataVarMi is set only by the default fallback of MesaiSaatiHesapla. This
                    // collects exactly the people for whom no shift source yielded anything.
                    hataMesajlari.AppendLine(mesaiSonucu.HataMesaji);
                }

                // A person with at least one record in the window counts as present. Otherwise the
                // else branch writes a "Gelmedi" row with zero durations.
                if (devamKayitlari.Any())
                {
                    // Takes the earliest entry and the latest exit across all of the person's
                    // records, and these need not belong to the same record. Either one can be
                    // missing when the person has only exits or only entries that day.
                    var girisKaydi = devamKayitlari.Where(k => k.GirisSaatiDt != null).OrderBy(k => k.GirisSaatiDt.Value).FirstOrDefault();
                    var cikisKaydi = devamKayitlari.Where(k => k.CikisSaatiDt != null).OrderByDescending(k => k.CikisSaatiDt.Value).FirstOrDefault();

                    // Here "Gelmedi" marks a missing entry or exit even though the person has
                    // records. The totals further down then stay zero, because they need both.
                    var ilkGiris = girisKaydi == null ? "Gelmedi" : girisKaydi.GirisSaatiDt.Value.ToString("HH:mm:ss");
                    var sonCikis = cikisKaydi == null ? "Gelmedi" : cikisKaydi.CikisSaatiDt.Value.ToString("HH:mm:ss");

                    // Entries and exits are sorted independently. The loop below pairs them by
                    // position, not by record.
                    var girisCikisKayitlari = devamKayitlari
                        .Where(k => k.GirisSaatiDt != null)
                        .OrderBy(k => k.GirisSaatiDt.Value)
                        .ToList();

                    var cikisKayitlari = devamKayitlari
                        .Where(k => k.CikisSaatiDt != null)
                        .OrderBy(k => k.CikisSaatiDt.Value)
                        .ToList();

                    // Mesai saatlerini al
                    var mesaiBaslangic = mesaiSonucu.MesaiBaslangic; // TimeSpan?
                    // Both bounds are null when a weekend or payroll day is resolved as having no
                    // work. A null on either side makes the lifted comparison below false, so such
                    // days take the day-shift measurement.
                    var mesaiBitis = mesaiSonucu.MesaiBitis; // TimeSpan?
                    // Exits are measured from the start of the day, so an exit after midnight
                    // stays after a day shift's end. A night shift, whose end is before its
                    // start, keeps comparing the time of day.
                    var geceVardiyasi = mesaiBitis < mesaiBaslangic;

                    // Giriş-çıkış hareketlerini eşleştir (giriş-çıkış sıralı olarak)
                    DateTime? oncekiCikis = null; // Önceki çıkış (sonraki girişe kadar geçen eksik süre için)

                    // En fazla kayıt sayısına göre döngü (giriş veya çıkış olabilir)
                    int maxIndex = Math.Max(girisCikisKayitlari.Count, cikisKayitlari.Count);
                    // Row i shows the i-th earliest entry next to the i-th earliest exit. For
                    // example, entries 08:00 and 13:05 with exits 12:00 and 17:40 give the rows
                    // 08:00–12:00 and 13:05–17:40. With a third entry but no third exit, the third
                    // row has an empty exit. The loop runs to the larger count so that no stamp is
                    // dropped.
                    for (int i = 0; i < maxIndex; i++)
                    {
                        DateTime? giris = i < girisCikisKayitlari.Count ? girisCikisKayitlari[i].GirisSaatiDt : null;
                        DateTime? cikis = i < cikisKayitlari.Count ? cikisKayitlari[i].CikisSaatiDt : null;

                        // A missing side shows as an empty string in the detail row.
                        var girisSaati = giris.HasValue ? giris.Value.ToString("HH:mm:ss") : "";
                        var cikisSaati = cikis.HasValue ? cikis.Value.ToString("HH:mm:ss") : "";

                        // Each row starts at 00:00 in both duration columns and changes only when
                        // one of the checks below applies.
                        string eksikSaat = "00:00";
                        string fazlaSaat = "00:00";

                        // Sadece mesai aralığındaki eksilere bak
                        if (oncekiCikis.HasValue && giris.HasValue)
                        {
                            // Önceki çıkıştan bu girişe kadar geçen süre
                            var fark = giris.Value - oncekiCikis.Value;
                            // A gap counts only when it is positive and the shift has both bounds.
                            // An entry that is not later than the previous exit leaves 00:00.
                            if (fark.TotalMinutes > 0 && mesaiBaslangic.HasValue && mesaiBitis.HasValue)
                            {
                                // Only the time of day is compared, with both bounds inclusive.
                                // With a shift of 08:30–17:30, an exit at 12:00 followed by an
                                // entry at 13:15 shows 01:15. A break that begins before the shift
                                // start or ends after the shift end adds nothing.
                                var oncekiCikisSaat = oncekiCikis.Value.TimeOfDay;
                                var girisSaat = giris.Value.TimeOfDay;

                                // Çıkış ve giriş saatleri mesai aralığı içinde olmalı
                                if (oncekiCikisSaat >= mesaiBaslangic.Value && oncekiCikisSaat <= mesaiBitis.Value &&
                                    girisSaat >= mesaiBaslangic.Value && girisSaat <= mesaiBitis.Value)
                                {
                                    // Shown as whole hours and minutes, with seconds dropped. A
                                    // gap of 1 h 15 min 40 s gives 01:15.
                                    eksikSaat = $"{(int)fark.TotalHours:D2}:{fark.Minutes:D2}";
                                }
                            }
                        }

                        // Sadece mesai bitişinden sonraki fazlalara bak
                        if (giris.HasValue && cikis.HasValue && mesaiBitis.HasValue)
                        {
                            // On a night shift only the time of day counts. With an end of 06:00,
                            // an exit at 07:15 gives 01:15.
                            var cikisSaat = geceVardiyasi ? cikis.Value.TimeOfDay : cikis.Value - baslangicTarih;
                            // Extra is counted only in rows that have both an entry and an exit.
                            // It is measured past the shift end, for example exit 18:10 with end
                            // 17:30 giving "00:40", and exit 01:00 the next day giving "07:30".
                            if (cikisSaat > mesaiBitis.Value)
                            {
                                var fark = cikisSaat - mesaiBitis.Value;
                                fazlaSaat = $"{(int)fark.TotalHours:D2}:{fark.Minutes:D2}";
                            }
                        }

                        // Sonraki eksik hesaplaması için çıkışı kaydet
                        if (cikis.HasValue)
                        {
                            // Only rows with an exit move oncekiCikis forward. After a row without
                            // an exit, the next gap is still measured from the last known exit.
                            oncekiCikis = cikis.Value;
                        }

                        // Hareket detayı satırını ekle
                        hareketDetayListesi.Rows.Add(
                            personelKodu,
                            personelAdi,
                            girisSaati,
                            cikisSaati,
                            eksikSaat,
                            fazlaSaat
                        );
                    }

                    // Çalışma, eksik ve fazla süreleri hesapla
                    TimeSpan calismaTimeSpan = TimeSpan.Zero;
                    // These totals stay zero unless the person has both an entry and an exit. A
                    // person with only one kind of stamp therefore shows 00:00 worked, missing and
                    // extra.
                    TimeSpan eksikTimeSpan = TimeSpan.Zero;
                    TimeSpan fazlaTimeSpan = TimeSpan.Zero;

                    if (girisKaydi != null && cikisKaydi != null)
                    {
                        // Mesai saatlerini al
                        var mesaiBaslangicKull = mesaiSonucu.MesaiBaslangic;
                        // These hold the same values as mesaiBaslangic and mesaiBitis above. Both
                        // pairs of names are used in the checks below.
                        var mesaiBitisKull = mesaiSonucu.MesaiBitis;

                        // 1. İlk giriş mesai başlangıcından sonra mı kontrol et - geç giriş (eksik)
                        if (mesaiBaslangicKull.HasValue && girisKaydi.GirisSaatiDt.HasValue)
                        {
                            var girisSaatTimeSpan = girisKaydi.GirisSaatiDt.Value.TimeOfDay;
                            // A late entry compares the time of day of the first entry with the
                            // shift start. A start of 08:30 and a first entry at 08:47 add 00:17
                            // to the missing time. An entry before the start, or a null start,
                            // adds nothing.
                            if (girisSaatTimeSpan > mesaiBaslangicKull.Value)
                            {
                                // Geç giriş - mesai başlangıcından giriş saatine kadar
                                var gecGiris = girisSaatTimeSpan - mesaiBaslangicKull.Value;
                                eksikTimeSpan += gecGiris;
                            }
                        }

                        // 2. Son çıkış mesai saatinden önce mi kontrol et - erken çıkış (eksik)
                        if (mesaiBitisKull.HasValue && cikisKaydi.CikisSaatiDt.HasValue)
                        {
                            // The last exit is measured as in the detail rows: from midnight of
                            // the day for day shifts, and by time of day for night shifts. An end
                            // of 17:30 and a last exit at 16:45 add 00:45. An exit at 01:00 the
                            // next day is measured as 25:00 on a day shift.
                            var cikisSaatTimeSpan = geceVardiyasi ? cikisKaydi.CikisSaatiDt.Value.TimeOfDay : cikisKaydi.CikisSaatiDt.Value - baslangicTarih;
                            if (cikisSaatTimeSpan < mesaiBitisKull.Value)
                            {
                                // Son çıkış mesai saatinden önce - eksik çalışma
                                var erkenCikis = mesaiBitisKull.Value - cikisSaatTimeSpan;
                                eksikTimeSpan += erkenCikis;
                            }
                        }

                        // 3. Giriş-çıkış çiftlerini oluştur ve çalışma süresini topla
                        var girisCikisListesi = new List<System.Tuple<DateTime, DateTime>>();
                        // Builds working intervals. Each entry, taken in time order, is closed by
                        // the earliest exit that is strictly later than it. Used exits are not
                        // removed, so two entries with no exit between them both close on the same
                        // exit. An entry with no later exit forms no interval.
                        foreach (var girisKaydiListe in girisCikisKayitlari)
                        {
                            var cikisKaydiSira = cikisKayitlari.FirstOrDefault(c => c.CikisSaatiDt.HasValue && c.CikisSaatiDt.Value > girisKaydiListe.GirisSaatiDt.Value);
                            if (cikisKaydiSira != null && cikisKaydiSira.CikisSaatiDt.HasValue)
                            {
                                girisCikisListesi.Add(new System.Tuple<DateTime, DateTime>(girisKaydiListe.GirisSaatiDt.Value, cikisKaydiSira.CikisSaatiDt.Value));
                                // Çalışma süresini hesapla (bugünkü toplam çalışma)
                                var calismaSuresi = cikisKaydiSira.CikisSaatiDt.Value - girisKaydiListe.GirisSaatiDt.Value;
                                // Interval lengths are added to give the worked time. For example,
                                // 08:00–12:00 and 13:00–17:30 give 08:30.
                                if (calismaSuresi.TotalMinutes > 0)
                                {
                                    // Toplam çalışma saatine ekle
                                    calismaTimeSpan += calismaSuresi;
                                }
                            }
                        }

                        // Çıkış saatlerine göre fazla hesapla
                        foreach (var girisCikis in girisCikisListesi)
                        {
                            // Extra time is added up over every interval whose exit passes the
                            // shift end, measured the same way as the last exit above. With an end
                            // of 17:30 and intervals closing at 17:45 and 18:30, the extra is
                            // 00:15 + 01:00 = 01:15. A null end adds nothing.
                            var cikisTimeSpan = geceVardiyasi ? girisCikis.Item2.TimeOfDay : girisCikis.Item2 - baslangicTarih;

                            // Fazla: Mesai bitiş saatinden sonraki çıkışlar
                            if (mesaiBitisKull.HasValue && cikisTimeSpan > mesaiBitisKull.Value)
                            {
                                var fazla = cikisTimeSpan - mesaiBitisKull.Value;
                                fazlaTimeSpan += fazla;
                            }
                        }

                        // Eksik çalışmayı mesai saati içindeki çıkış ile sonraki giriş arasındaki boşluk olarak hesapla
                        for (int girisCikisIndex = 0; girisCikisIndex < girisCikisListesi.Count - 1; girisCikisIndex++)
                        {
                            // Gaps from one interval's exit to the next interval's entry add to
                            // the missing time, on top of the late entry and the early exit.
                            var sonrakiCikis = girisCikisListesi[girisCikisIndex].Item2;
                            var sonrakiGiris = girisCikisListesi[girisCikisIndex + 1].Item1;

                            var sonrakiCikisTimeSpan = sonrakiCikis.TimeOfDay;
                            var sonrakiGirisTimeSpan = sonrakiGiris.TimeOfDay;

                            // Çıkış ile sonraki giriş arasındaki süre
                            var cikisArasiSure = sonrakiGiris - sonrakiCikis;
                            // This is the same rule as in the detail rows: the gap must be
                            // positive, the shift must have both bounds, and both ends of the gap
                            // must fall inside the shift window by time of day.
                            if (cikisArasiSure.TotalMinutes > 0 &&
                                mesaiBaslangic.HasValue && mesaiBitis.HasValue &&
                                sonrakiCikisTimeSpan >= mesaiBaslangic.Value && sonrakiCikisTimeSpan <= mesaiBitis.Value &&
                                sonrakiGirisTimeSpan >= mesaiBaslangic.Value && sonrakiGirisTimeSpan <= mesaiBitis.Value)
                            {
                                eksikTimeSpan += cikisArasiSure;
                            }
                        }
                    }

                    // Eksik/Fazla Kontrol
                    var fazlaDegeri = string.Format("{0:D2}:{1:D2}", (int)fazlaTimeSpan.TotalHours, fazlaTimeSpan.Minutes);
                    var eksikDegeri = string.Format("{0:D2}:{1:D2}", (int)eksikTimeSpan.TotalHours, eksikTimeSpan.Minutes);

                    // The hh custom format prints only the hours component of a TimeSpan. An end
                    // of 1 day 02:00, which a weekend shift starting at 20:00 and lasting 6 hours
                    // produces, therefore shows as 02:00. A null bound shows as 00:00.
                    var mesaiBaslangicSaat = mesaiSonucu.MesaiBaslangic.HasValue ? mesaiSonucu.MesaiBaslangic.Value.ToString(@"hh\:mm") : "00:00";
                    var mesaiBitisSaat = mesaiSonucu.MesaiBitis.HasValue ? mesaiSonucu.MesaiBitis.Value.ToString(@"hh\:mm") : "00:00";
                    // The planned hours are formatted the same way as the totals, so 7.75 hours
                    // shows as 07:45.
                    var mesaiSaatiStr = string.Format("{0:D2}:{1:D2}", (int)mesaiSaatiTimeSpan.TotalHours, mesaiSaatiTimeSpan.Minutes);
                    var calismaSaati = string.Format("{0:D2}:{1:D2}", (int)calismaTimeSpan.TotalHours, calismaTimeSpan.Minutes);

                    // Mesai kaynağı açıklaması
                    var mesaiKaynagiAciklama = MesaiKaynagiAciklamasi(mesaiSonucu.MesaiKaynagi);

                    // The shift description can be null when it comes from a shift row, so it
                    // becomes an empty cell.
                    var vardiyaAdi = mesaiSonucu.VardiyaAdi ?? "";

                    // The values are positional and must follow the column order declared for
                    // personelListesi.
                    personelListesi.Rows.Add(
                        personelKodu,
                        personelAdi,
                        ilkGiris,
                        sonCikis,
                        mesaiBaslangicSaat,
                        mesaiBitisSaat,
                        mesaiSaatiStr,
                        calismaSaati,
                        eksikDegeri,
                        fazlaDegeri,
                        vardiyaAdi,
                        mesaiKaynagiAciklama
                    );
                }
                else
                {
                    // Devamsız personel için Gelmedi
                    var mesaiBaslangicSaat = mesaiSonucu.MesaiBaslangic.HasValue ? mesaiSonucu.MesaiBaslangic.Value.ToString(@"hh\:mm") : "00:00";
                    var mesaiBitisSaat = mesaiSonucu.MesaiBitis.HasValue ? mesaiSonucu.MesaiBitis.Value.ToString(@"hh\:mm") : "00:00";
                    // Planned times are formatted exactly as in the present branch, so both kinds
                    // of rows show the shift the same way.
                    var mesaiSaatiStr = string.Format("{0:D2}:{1:D2}", (int)mesaiSaatiTimeSpan.TotalHours, mesaiSaatiTimeSpan.Minutes);
                    var mesaiKaynagiAciklama = MesaiKaynagiAciklamasi(mesaiSonucu.MesaiKaynagi);
                    var vardiyaAdi = mesaiSonucu.VardiyaAdi ?? "";

                    // For an absent person, entry and exit show "Gelmedi" and the worked, missing
                    // and extra columns show 00:00. The planned shift, its hours, its name and its
                    // source are still reported.
                    personelListesi.Rows.Add(
                        personelKodu,
                        personelAdi,
                        "Gelmedi",
                        "Gelmedi",
                        mesaiBaslangicSaat,
                        mesaiBitisSaat,
                        mesaiSaatiStr,
                        "00:00",
                        "00:00",
                        "00:00",
                        vardiyaAdi,
                        mesaiKaynagiAciklama
                    );
                }
            }

            // The message string is empty when no person needed the default shift.
            return new PersonnelDailyResult(personelListesi, hareketDetayListesi, hataMesajlari.ToString());
        }

        // Çalışma kaynağı açıklamasını oluştur
        private static string MesaiKaynagiAciklamasi(string mesaiKaynagi)
        {
            // Maps a source string from MesaiSaatiHesapla to a shorter label by substring tests,
            // and the first match wins. Null or empty input gives an empty label.
            if (string.IsNullOrEmpty(mesaiKaynagi))
                return "";

            // Every source that names a work plan arrives here, including the "Çalışma Planı Main"
            // ones. "Çalışma Planı (VardiyaId - Direkt)" becomes "Çalışma Planından (Vardiya)".
            // "Çalışma Planı Main (Vardiya)" contains neither marker, so it gets the plain label.
            if (mesaiKaynagi.Contains("Çalışma Planı"))
            {
                if (mesaiKaynagi.Contains("Giriş/Çıkış Saati"))
                    return "Çalışma Planından (Giriş/Çıkış Saati)";
                if (mesaiKaynagi.Contains("VardiyaId"))
                    return "Çalışma Planından (Vardiya)";
                return "Çalışma Planından";
            }
            // This test runs before the "Bordro Sabitleri" test. "Personel Vardiyası (Hafta Sonu -
            // Bordro Sabitleri ile)" therefore maps to the personal shift label.
            if (mesaiKaynagi.Contains("Personel Vardiyası"))
            {
                return "Personel Vardiyasından";
            }
            if (mesaiKaynagi.Contains("Bordro Sabitleri"))
            {
                return "Bordro Sabitlerinden";
            }
            // "Varsayılan (8 saat)" from the default fallback maps here.
            if (mesaiKaynagi.Contains("Varsayılan"))
            {
                return "Varsayılan 8 Saat";
            }
            // Any other string is shown unchanged.
            return mesaiKaynagi;
        }

        /// <summary>
        /// Resolves the planned shift of one person on one date: the daily hours, the start and end
        /// times of day, a source string and a display name.
        /// </summary>
        public static class MesaiHesaplamasi
        {
            /// <summary>
            /// Each source returns as soon as it gives a shift with positive hours, or a weekend
            /// day marked as no work. A source that gives nothing falls through to the next one.
            /// The order is: the person's plan in the date's first master record, then that
            /// master's own shift, then a plan row dated that day, then the person's own shift,
            /// then the payroll constants for the weekday, and last a default of 8 hours from 09:00
            /// to 17:00 with a warning.
            /// </summary>
            public static MesaiHesaplamaSonucu MesaiSaatiHesapla(int personelId, DateTime tarih, PersonnelDailySnapshot? db = null)
            {
                // When no snapshot is passed in, one is created here and disposed in the finally
                // block. A snapshot passed by the caller, as Calculate does, stays open and
                // remains the caller's.
                bool dbOlusturuldu = false;
                if (db == null)
                {
                    db = new PersonnelDailySnapshot();
                    dbOlusturuldu = true;
                }
                try
                {
                    decimal mesaiSaatiSayı = 0;
                    string mesaiKaynagi = "";
                    // This stays false on every return except the default one. It is passed as
                    // HataVarMi, so only the default sets the error flag.
                    bool varsayilanKullanildi = false;
                    string hataMesaji = "";
                    string vardiyaAdi = "";

                    // ÖNCELİK 1: PersonelCalismaMain bazlı - tarih bazlı master
                    var calismaMain = db.PersonelCalismaMain
                        .Where(main => main.Tarih == tarih.Date)
                        .OrderBy(main => main.Id)
                        .FirstOrDefault();

                    // The master record is chosen only by date, taking the lowest Id among those
                    // dated that day. When there is none, both checks under it are skipped.
                    if (calismaMain != null)
                    {
                        // KONTROL 1: Bu main için bu personelin çalışma planı var mı?
                        var calismaPlani = db.PersonelCalisma
                            .FirstOrDefault(cal => cal.PersonelId == personelId && cal.MainId == calismaMain.Id);

                        // The person's plan inside this master is tried first through its own
                        // entry and exit strings, and then through its shift id.
                        if (calismaPlani != null)
                        {
                            // GirisSaati ve CikisSaati dolu mu kontrol et
                            if (!string.IsNullOrEmpty(calismaPlani.GirisSaati) &&
                                !string.IsNullOrEmpty(calismaPlani.CikisSaati))
                            {
                                // Both strings must parse. If either fails, or the span comes out
                                // as zero hours, the plan's shift id is tried instead.
                                var baslangic = ParseTimeSpan(calismaPlani.GirisSaati);
                                var bitis = ParseTimeSpan(calismaPlani.CikisSaati);
                                if (baslangic.HasValue && bitis.HasValue)
                                {
                                    // Hours wrap past midnight, so a plan from 22:00 to 06:00
                                    // gives 8.
                                    mesaiSaatiSayı = VardiyaSaatleriniHesapla(baslangic.Value, bitis.Value);
                                    if (mesaiSaatiSayı > 0)
                                    {
                                        mesaiKaynagi = "Çalışma Planı (Giriş/Çıkış Saati)";
                                        // The display name is the two raw strings joined with a
                                        // hyphen, exactly as they are stored.
                                        vardiyaAdi = calismaPlani.GirisSaati + "-" + calismaPlani.CikisSaati;
                                        return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                    }
                                }
                            }

                            // A null or non-positive shift id skips this step.
                            if (calismaPlani.VardiyaId != null && calismaPlani.VardiyaId.Value > 0)
                            {
                                // Giriş/Çıkış saatinden mesai bulunamadıysa VardiyaId'ye göre vardiya bilgisini al
                                var vardiya = db.PersonelVardiya
                                    .FirstOrDefault(v =>
                                        v.Id == calismaPlani.VardiyaId.Value &&
                                        v.SirketKodu == db.Company);

                                // The shift must belong to db.Company and have a start. A missing
                                // or unparsable start falls through to the master's own shift.
                                if (vardiya != null && !string.IsNullOrEmpty(vardiya.BaslangicSaat))
                                {
                                    var baslangic = ParseTimeSpan(vardiya.BaslangicSaat);
                                    if (baslangic.HasValue)
                                    {
                                        // Mesai saati = Baslangic + Haftasonu Bordro Saatleri
                                        TimeSpan? bitis = null;

                                        // Hafta sonu kontrolü (Bordro Sabitleri den Gun6/Gun7CalismaSaati)
                                        var isHaftaSonuV1 = (tarih.DayOfWeek == DayOfWeek.Saturday || tarih.DayOfWeek == DayOfWeek.Sunday);
                                        var sgunV1 = (int)tarih.DayOfWeek;
                                        // DayOfWeek counts Sunday as 0, so it is remapped to 7.
                                        // Only 6 and 7 matter here, where they choose Gun6 or
                                        // Gun7.
                                        var gunV1 = sgunV1 == 0 ? 7 : sgunV1;

                                        // On weekends the shift's own end time is ignored, and the
                                        // length of the day comes from the latest payroll
                                        // constants instead.
                                        if (isHaftaSonuV1)
                                        {
                                            // Bordro sabitlerinden günlük çalışma saatlarını kontrol et
                                            var bordroSabitleri = db.PersonelBordroSabitleri
                                                .Where(sabit => sabit.SirketKodu == db.Company)
                                                .OrderByDescending(sabit => sabit.Yil)
                                                .ThenByDescending(sabit => sabit.Ay)
                                                .FirstOrDefault();

                                            // The latest constants are the company's row with the
                                            // highest year, then the highest month. When there is
                                            // no such row, bitis stays null and the step falls
                                            // through.
                                            if (bordroSabitleri != null)
                                            {
                                                // Saturday reads Gun6CalismaSaati and Sunday reads
                                                // Gun7CalismaSaati.
                                                decimal? calismaSaat = gunV1 == 6
                                                    ? bordroSabitleri.Gun6CalismaSaati
                                                    : bordroSabitleri.Gun7CalismaSaati;

                                                // A null hour value also leaves bitis null, so the
                                                // step falls through.
                                                if (calismaSaat.HasValue)
                                                {
                                                    // Zero or negative hours mark the weekend day as
                                                    // having no work. The method returns 0 hours with a
                                                    // null start and end at once, which stops the
                                                    // search.
                                                    if (calismaSaat.Value <= 0)
                                                    {
                                                        mesaiSaatiSayı = 0;
                                                        mesaiKaynagi = $"Çalışma Planı (VardiyaId - Hafta Sonu: Çalışma Yok)";
                                                        vardiyaAdi = vardiya.Aciklama;
                                                        return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, null, null, vardiyaAdi);
                                                    }
                                                    else
                                                    {
                                                        // Hafta sonu: Vardiya başlangıcı + Bordro saati = Bitiş saati
                                                        bitis = baslangic.Value.Add(TimeSpan.FromHours((double)calismaSaat.Value));
                                                        // The end is the shift start plus the constant
                                                        // hours, so a start of 08:00 with 5 hours gives
                                                        // 13:00. A late start can push the end past 24
                                                        // hours. The hours reported are the constant itself,
                                                        // not recomputed from start and end.
                                                        mesaiSaatiSayı = calismaSaat.Value;
                                                        mesaiKaynagi = $"Çalışma Planı (VardiyaId - Hafta Sonu)";
                                                        vardiyaAdi = vardiya.Aciklama;
                                                        return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Hafta içi: Vardiyadan bitiş saatini al
                                            if (!string.IsNullOrEmpty(vardiya.BitisSaat))
                                            {
                                                // On weekdays the end comes from the shift row. A
                                                // missing or unparsable end leaves bitis null, and
                                                // the step falls through.
                                                bitis = ParseTimeSpan(vardiya.BitisSaat);
                                            }
                                        }

                                        // Bitiş saati varsa mesai saatini hesapla
                                        if (bitis.HasValue)
                                        {
                                            // An end is present here only on weekdays, because the
                                            // weekend branch either returns or leaves bitis null.
                                            // A start equal to the end gives 0 hours, which is not
                                            // accepted.
                                            mesaiSaatiSayı = VardiyaSaatleriniHesapla(baslangic.Value, bitis.Value);
                                            if (mesaiSaatiSayı > 0)
                                            {
                                                mesaiKaynagi = $"Çalışma Planı (VardiyaId)";
                                                vardiyaAdi = vardiya.Aciklama;
                                                return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // KONTROL 2: Personel Vardiyası Main'de VardiyaId var mı?
                        if (calismaMain.VardiyaId != null)
                        {
                            // Checks the master's own shift. It is used when the person has no
                            // plan in the master or the plan gave nothing. Here only a non-null id
                            // is required.
                            var mainVardiya = db.PersonelVardiya
                                .FirstOrDefault(v =>
                                    v.Id == calismaMain.VardiyaId.Value &&
                                    v.SirketKodu == db.Company);

                            if (mainVardiya != null && !string.IsNullOrEmpty(mainVardiya.BaslangicSaat))
                            {
                                var baslangic = ParseTimeSpan(mainVardiya.BaslangicSaat);
                                if (baslangic.HasValue)
                                {
                                    TimeSpan? bitis = null;

                                    // Haftasonu kontrolü (Bordro Sabitleri den Gun6/Gun7CalismaSaati)
                                    var isHaftaSonu = (tarih.DayOfWeek == DayOfWeek.Saturday || tarih.DayOfWeek == DayOfWeek.Sunday);
                                    var sgun = (int)tarih.DayOfWeek;
                                    var gun = sgun == 0 ? 7 : sgun;

                                    // Weekend and weekday handling are the same as for the plan's
                                    // shift above. Only the source strings differ, and they say
                                    // "Main".
                                    if (isHaftaSonu)
                                    {
                                        // Bordro sabitlerinden günlük çalışma saatlarını kontrol et
                                        var bordroSabitleri = db.PersonelBordroSabitleri
                                            .Where(sabit => sabit.SirketKodu == db.Company)
                                            .OrderByDescending(sabit => sabit.Yil)
                                            .ThenByDescending(sabit => sabit.Ay)
                                            .FirstOrDefault();

                                        if (bordroSabitleri != null)
                                        {
                                            var calismaSaat = gun == 6
                                                ? bordroSabitleri.Gun6CalismaSaati
                                                : bordroSabitleri.Gun7CalismaSaati;

                                            if (calismaSaat.HasValue)
                                            {
                                                if (calismaSaat.Value <= 0)
                                                {
                                                    mesaiSaatiSayı = 0;
                                                    mesaiKaynagi = $"Çalışma Planı Main (Vardiya - Hafta Sonu: Çalışma Yok)";
                                                    vardiyaAdi = mainVardiya.Aciklama;
                                                    return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, null, null, vardiyaAdi);
                                                }
                                                else
                                                {
                                                    // Hafta sonu: Vardiya başlangıcı + Bordro saati = Bitiş saati
                                                    bitis = baslangic.Value.Add(TimeSpan.FromHours((double)calismaSaat.Value));
                                                    mesaiSaatiSayı = calismaSaat.Value;
                                                    mesaiKaynagi = $"Çalışma Planı Main (Vardiya - Hafta Sonu)";
                                                    vardiyaAdi = mainVardiya.Aciklama;
                                                    return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Hafta içi: Vardiyadan bitiş saatini al
                                        if (!string.IsNullOrEmpty(mainVardiya.BitisSaat))
                                        {
                                            bitis = ParseTimeSpan(mainVardiya.BitisSaat);
                                        }
                                    }

                                    if (bitis.HasValue)
                                    {
                                        mesaiSaatiSayı = VardiyaSaatleriniHesapla(baslangic.Value, bitis.Value);
                                        if (mesaiSaatiSayı > 0)
                                        {
                                            mesaiKaynagi = $"Çalışma Planı Main (Vardiya)";
                                            vardiyaAdi = mainVardiya.Aciklama;
                                            return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // ÖNCELİK 2: Direkt PersonelCalisma tablosunda VardiyaId veya GirisSaati/CikisSaati
                    var calismaPlaniDirekt = db.PersonelCalisma
                        .FirstOrDefault(cal => cal.PersonelId == personelId && cal.Tarih == tarih.Date);

                    // Tries a plan row dated the same day for this person, whatever its master,
                    // taking the first match in the snapshot's order. It repeats the
                    // entry/exit-string test and then the shift-id test, with "Direkt" in the
                    // source strings.
                    if (calismaPlaniDirekt != null)
                    {
                        // GirisSaati ve CikisSaati dolu mu kontrol et
                        if (!string.IsNullOrEmpty(calismaPlaniDirekt.GirisSaati) &&
                            !string.IsNullOrEmpty(calismaPlaniDirekt.CikisSaati))
                        {
                            var baslangic = ParseTimeSpan(calismaPlaniDirekt.GirisSaati);
                            var bitis = ParseTimeSpan(calismaPlaniDirekt.CikisSaati);
                            if (baslangic.HasValue && bitis.HasValue)
                            {
                                mesaiSaatiSayı = VardiyaSaatleriniHesapla(baslangic.Value, bitis.Value);
                                if (mesaiSaatiSayı > 0)
                                {
                                    mesaiKaynagi = "Çalışma Planı (Giriş/Çıkış Saati - Direkt)";
                                    vardiyaAdi = calismaPlaniDirekt.GirisSaati + "-" + calismaPlaniDirekt.CikisSaati;
                                    return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                }
                            }
                        }

                        if (calismaPlaniDirekt.VardiyaId != null && calismaPlaniDirekt.VardiyaId.Value > 0)
                        {
                            // Giriş/Çıkış saatinden mesai bulunamadıysa VardiyaId'ye göre vardiya bilgisini al
                            var vardiya = db.PersonelVardiya
                                .FirstOrDefault(v =>
                                    v.Id == calismaPlaniDirekt.VardiyaId.Value &&
                                    v.SirketKodu == db.Company);

                            if (vardiya != null && !string.IsNullOrEmpty(vardiya.BaslangicSaat))
                            {
                                var baslangic = ParseTimeSpan(vardiya.BaslangicSaat);
                                if (baslangic.HasValue)
                                {
                                    TimeSpan? bitis = null;

                                    // Haftasonu kontrolü (Bordro Sabitleri den Gun6/Gun7CalismaSaati)
                                    var isHaftaSonu = (tarih.DayOfWeek == DayOfWeek.Saturday || tarih.DayOfWeek == DayOfWeek.Sunday);
                                    var sgun = (int)tarih.DayOfWeek;
                                    var gun = sgun == 0 ? 7 : sgun;

                                    // Same weekend rule as the earlier steps. Constants with zero
                                    // hours end the search as a no-work day, and missing constants
                                    // fall through.
                                    if (isHaftaSonu)
                                    {
                                        // Bordro sabitlerinden günlük çalışma saatlarını kontrol et
                                        var bordroSabitleri = db.PersonelBordroSabitleri
                                            .Where(sabit => sabit.SirketKodu == db.Company)
                                            .OrderByDescending(sabit => sabit.Yil)
                                            .ThenByDescending(sabit => sabit.Ay)
                                            .FirstOrDefault();

                                        if (bordroSabitleri != null)
                                        {
                                            var calismaSaat = gun == 6
                                                ? bordroSabitleri.Gun6CalismaSaati
                                                : bordroSabitleri.Gun7CalismaSaati;

                                            if (calismaSaat.HasValue)
                                            {
                                                if (calismaSaat.Value <= 0)
                                                {
                                                    mesaiSaatiSayı = 0;
                                                    mesaiKaynagi = $"Çalışma Planı (VardiyaId - Direkt - Hafta Sonu: Çalışma Yok)";
                                                    vardiyaAdi = vardiya.Aciklama;
                                                    return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, null, null, vardiyaAdi);
                                                }
                                                else
                                                {
                                                    // Hafta sonu: Vardiya başlangıcı + Bordro saati = Bitiş saati
                                                    bitis = baslangic.Value.Add(TimeSpan.FromHours((double)calismaSaat.Value));
                                                    mesaiSaatiSayı = calismaSaat.Value;
                                                    mesaiKaynagi = $"Çalışma Planı (VardiyaId - Direkt - Hafta Sonu)";
                                                    vardiyaAdi = vardiya.Aciklama;
                                                    return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Hafta içi: Vardiyadan bitiş saatini al
                                        if (!string.IsNullOrEmpty(vardiya.BitisSaat))
                                        {
                                            bitis = ParseTimeSpan(vardiya.BitisSaat);
                                        }
                                    }

                                    // Bitiş saati varsa mesai saatini hesapla
                                    if (bitis.HasValue)
                                    {
                                        mesaiSaatiSayı = VardiyaSaatleriniHesapla(baslangic.Value, bitis.Value);
                                        if (mesaiSaatiSayı > 0)
                                        {
                                            mesaiKaynagi = $"Çalışma Planı (VardiyaId - Direkt)";
                                            vardiyaAdi = vardiya.Aciklama;
                                            return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // ÖNCELİK 3: Personel vardiyasını oku: VardiyaId'ye göre vardiya bilgisini al
                    var personel = db.Personel.FirstOrDefault(p => p.PersonelId == personelId);
                    // Tries the person's own shift, with the person found by id alone. A null
                    // shift id, or a shift that is missing or belongs to another company, skips to
                    // the payroll step.
                    if (personel != null && personel.VardiyaId != null)
                    {
                        var vardiya = db.PersonelVardiya
                            .FirstOrDefault(v =>
                                v.Id == personel.VardiyaId.Value &&
                            v.SirketKodu == db.Company);

                        if (vardiya != null && !string.IsNullOrEmpty(vardiya.BaslangicSaat))
                        {
                            var baslangic = ParseTimeSpan(vardiya.BaslangicSaat);
                            if (baslangic.HasValue)
                            {
                                TimeSpan? bitis = null;

                                // Haftasonu kontrolü (Bordro Sabitleri den Gun6/Gun7CalismaSaati)
                                var isHaftaSonu = (tarih.DayOfWeek == DayOfWeek.Saturday || tarih.DayOfWeek == DayOfWeek.Sunday);
                                // This is the same day numbering as in the other steps, written as
                                // a switch: Saturday is 6, Sunday is 7 and weekdays are 1 to 5.
                                var gun = tarih.DayOfWeek switch { DayOfWeek.Sunday => 7, DayOfWeek.Saturday => 6, _ => (int)tarih.DayOfWeek };

                                if (isHaftaSonu)
                                {
                                    // Bordro sabitlerinden günlük çalışma saatlarını kontrol et
                                    var bordroSabitleri = db.PersonelBordroSabitleri
                                        .Where(sabit => sabit.SirketKodu == db.Company)
                                        .OrderByDescending(sabit => sabit.Yil)
                                        .ThenByDescending(sabit => sabit.Ay)
                                        .FirstOrDefault();

                                    if (bordroSabitleri != null)
                                    {
                                        // Haftasonu günlerine göre çalışma saatlerini kontrol et
                                        var calismaSaat = gun == 6
                                            ? bordroSabitleri.Gun6CalismaSaati
                                            : bordroSabitleri.Gun7CalismaSaati;

                                        // As in the earlier steps, missing constants or a null
                                        // hour value leave bitis null, and the code falls through
                                        // to the payroll-only step below.
                                        if (calismaSaat != null)
                                        {
                                            if (calismaSaat.Value <= 0)
                                            {
                                                mesaiSaatiSayı = 0;
                                                mesaiKaynagi = $"Personel Vardiyası (Hafta Sonu - Bordro Sabitleri: Çalışma Yok)";
                                                vardiyaAdi = vardiya.Aciklama;
                                                return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, null, null, vardiyaAdi);
                                            }
                                            else
                                            {
                                                // Hafta sonu: Vardiya başlangıcı + Bordro saati = Bitiş saati
                                                bitis = baslangic.Value.Add(TimeSpan.FromHours((double)calismaSaat.Value));
                                                mesaiSaatiSayı = calismaSaat.Value;
                                                mesaiKaynagi = $"Personel Vardiyası (Hafta Sonu - Bordro Sabitleri ile)";
                                                vardiyaAdi = vardiya.Aciklama;
                                                return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Hafta içi: Vardiyadan bitiş saatini al
                                    if (!string.IsNullOrEmpty(vardiya.BitisSaat))
                                    {
                                        bitis = ParseTimeSpan(vardiya.BitisSaat);
                                    }
                                }

                                // Bitiş saati varsa mesai saatini hesapla
                                if (bitis.HasValue)
                                {
                                    mesaiSaatiSayı = VardiyaSaatleriniHesapla(baslangic.Value, bitis.Value);
                                    if (mesaiSaatiSayı > 0)
                                    {
                                        mesaiKaynagi = $"Personel Vardiyası";
                                        vardiyaAdi = vardiya.Aciklama;
                                        return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, baslangic, bitis, vardiyaAdi);
                                    }
                                }
                            }
                        }
                    }

                    // Personel vardiyası yoksa bordro sabitlerine göre günlük çalışma saati kontrol et
                    var bordroSabitleri2 = db.PersonelBordroSabitleri
                        .Where(sabit => sabit.SirketKodu == db.Company)
                        .OrderByDescending(sabit => sabit.Yil)
                        .ThenByDescending(sabit => sabit.Ay)
                        .FirstOrDefault();

                    // Uses the company's latest payroll constants to give the hours for the
                    // weekday, with fixed start times, when no shift was found above.
                    if (bordroSabitleri2 != null)
                    {
                        decimal? calismaSaat = null;
                        TimeSpan? bordroMesaiBaslangic = null;
                        TimeSpan? bordroMesaiBitis = null;

                        // Haftanın gününe göre çalışma saatini al
                        var sgun2 = (int)tarih.DayOfWeek;
                        // Monday to Saturday map to 1 to 6 and Sunday maps to 7, matching the
                        // fields Gun1CalismaSaati to Gun7CalismaSaati.
                        var gun2 = sgun2 == 0 ? 7 : sgun2; // Pazar gün 7
                        string gunAdi = "";

                        // gunAdi is the day name placed in the source string, for example "Bordro
                        // Sabitleri (Cuma)" on a Friday.
                        switch (gun2)
                        {
                            case 1:
                                calismaSaat = bordroSabitleri2.Gun1CalismaSaati;
                                gunAdi = "Pazartesi";
                                break;
                            case 2:
                                calismaSaat = bordroSabitleri2.Gun2CalismaSaati;
                                gunAdi = "Salı";
                                break;
                            case 3:
                                calismaSaat = bordroSabitleri2.Gun3CalismaSaati;
                                gunAdi = "Çarşamba";
                                break;
                            case 4:
                                calismaSaat = bordroSabitleri2.Gun4CalismaSaati;
                                gunAdi = "Perşembe";
                                break;
                            case 5:
                                calismaSaat = bordroSabitleri2.Gun5CalismaSaati;
                                gunAdi = "Cuma";
                                break;
                            case 6:
                                calismaSaat = bordroSabitleri2.Gun6CalismaSaati;
                                gunAdi = "Cumartesi";
                                break;
                            case 7:
                                calismaSaat = bordroSabitleri2.Gun7CalismaSaati;
                                gunAdi = "Pazar";
                                break;
                        }

                        // Çalışma saati 0 ise bu gün çalışma yok demektir
                        if (calismaSaat.HasValue && calismaSaat.Value <= 0)
                        {
                            // Zero or negative hours for the day mean no work, so 0 hours and null
                            // bounds are returned. A null hour skips this, and since no later
                            // branch accepts it, the method ends in the default.
                            mesaiSaatiSayı = 0;
                            mesaiKaynagi = $"Bordro Sabitleri ({gunAdi} - Çalışma Yok)";
                            vardiyaAdi = "Bordro Sabitleri";
                            return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, null, null, vardiyaAdi);
                        }

                        // Hafta sonu (Cumartesi/Pazar) başlangıç saati farklı
                        bool haftaSonuMu = (gun2 == 6 || gun2 == 7);

                        // Weekend days start at 08:00 and end after the constant's hours, so
                        // Saturday with 5 hours gives 08:00–13:00. Weekdays start at 09:00 and get
                        // their end further down.
                        if (haftaSonuMu)
                        {
                            // Hafta sonu: 08:00'den itibaren bordro saati kadar
                            bordroMesaiBaslangic = new TimeSpan(8, 0, 0); // 08:00
                            if (calismaSaat.HasValue && calismaSaat.Value > 0)
                            {
                                bordroMesaiBitis = bordroMesaiBaslangic.Value.Add(TimeSpan.FromHours((double)calismaSaat.Value));
                            }
                        }
                        else
                        {
                            // Hafta içi varsayılan başlangıç: 09:00
                            bordroMesaiBaslangic = new TimeSpan(9, 0, 0); // 09:00
                        }

                        // Çalışma saati doluysa bordro sabitlerinden döndür
                        if (calismaSaat.HasValue && calismaSaat.Value > 0)
                        {
                            // On a weekday, a Friday value of 7.5 in Gun5CalismaSaati gives 7.5
                            // hours and a shift of 09:00–16:30 through the end filled in below.
                            mesaiSaatiSayı = calismaSaat.Value;

                            // Mesai saatleri boşsa varsayılan saatleri ata
                            if (bordroMesaiBaslangic == null)
                            {
                                bordroMesaiBaslangic = new TimeSpan(9, 0, 0); // 09:00
                            }
                            // Only weekdays reach this point without an end, because weekends set
                            // the end above whenever the hours are positive.
                            if (bordroMesaiBitis == null)
                            {
                                bordroMesaiBitis = bordroMesaiBaslangic.Value.Add(TimeSpan.FromHours((double)mesaiSaatiSayı));
                            }

                            mesaiKaynagi = $"Bordro Sabitleri ({gunAdi})";
                            vardiyaAdi = "Bordro Sabitleri";
                            return new MesaiHesaplamaSonucu(mesaiSaatiSayı, mesaiKaynagi, varsayilanKullanildi, hataMesaji, bordroMesaiBaslangic, bordroMesaiBitis, vardiyaAdi);
                        }
                    }

                    // This is the last fallback when no source gave a shift. It returns 8 hours
                    // from 09:00 to 17:00 and flags the result as default, so Calculate reports
                    // the warning.
                    mesaiSaatiSayı = 8; // 8 saat
                    mesaiKaynagi = "Varsayılan (8 saat)";
                    varsayilanKullanildi = true;
                    // personel comes from the personal-shift lookup and may be null, in which case
                    // the numeric id is used in the message.
                    string personelKodu = personel?.Kodu ?? personelId.ToString();
                    // The date in the warning is written as day.month.year.
                    hataMesaji = $"Personel ({personelKodu}) için {tarih:dd.MM.yyyy} tarihinde mesai saati girilmedi. Varsayılan 8 saat (09:00-17:00) uygulanıyor.";

                    // Varsayılan mesai saatleri: 
                    TimeSpan varsayilanBaslangic = new TimeSpan(9, 0, 0); // 09:00
                    TimeSpan varsayilanBitis = new TimeSpan(17, 0, 0);   // 17:00
                    vardiyaAdi = "Varsayılan";

                    // The default start and end are fixed, so the comparisons in Calculate still
                    // have both bounds for this person.
                    return new MesaiHesaplamaSonucu(
                        mesaiSaatiSayı,
                        mesaiKaynagi,
                        varsayilanKullanildi,
                        hataMesaji,
                        varsayilanBaslangic,
                        varsayilanBitis,
                        vardiyaAdi
                    );
                }
                finally
                {
                    // This runs on every return path, including the early returns above, and
                    // disposes only a snapshot that was created in this call.
                    if (dbOlusturuldu)
                        db.Dispose();
                }
            }

            /// <summary>
            /// Returns the length of a shift in decimal hours from a start time to an end time of
            /// day. An end earlier than the start is taken as the next day: 22:00 to 06:00 gives 8,
            /// 08:30 to 17:15 gives 8.75, and equal times give 0, which the callers reject.
            /// </summary>
            private static decimal VardiyaSaatleriniHesapla(TimeSpan baslangicSaat, TimeSpan bitisSaat)
            {
                try
                {
                    var bitis = bitisSaat;

                    // Eğer bitiş saati başlangıç saatinden küçükse, ertesi gün geçiriliyor demektir
                    if (bitis < baslangicSaat)
                    {
                        // Moving the end forward by one day turns the wrapped span into a positive
                        // one.
                        bitis = bitis.Add(TimeSpan.FromDays(1));
                    }

                    var fark = bitis - baslangicSaat;
                    return (decimal)fark.TotalHours;
                }
                catch
                {
                    // Any exception yields 0, which the callers treat as no shift found.
                    return 0;
                }
            }

            /// <summary>
            /// Parses shift times stored as text. It returns null for null, empty or unparsable
            /// input instead of throwing, so callers can fall through to the next source.
            /// </summary>
            private static TimeSpan? ParseTimeSpan(string saat)
            {
                try
                {
                    if (string.IsNullOrEmpty(saat))
                        return null;

                    // "7" formatını "07:00" formatına çevir
                    string normalizedSaat = saat.Trim();

                    // Sadece rakam varsa (örn: "7") - saat olarak kabul et
                    if (System.Text.RegularExpressions.Regex.IsMatch(normalizedSaat, @"^\d+$"))
                    {
                        // A bare number is read as an hour, so "7" becomes 07:00. Values outside
                        // 0–23 give null. A number too large for int throws, and the catch turns
                        // that into null.
                        var hourValue = int.Parse(normalizedSaat);
                        if (hourValue >= 0 && hourValue <= 23)
                        {
                            normalizedSaat = string.Format("{0:D2}:00", hourValue);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    // Nokta varsa (örn: "07.48") - TimeSpan formatına çevir
                    else if (normalizedSaat.Contains(".") && !normalizedSaat.Contains(":"))
                    {
                        // A dot with no colon is read as the separator between hours and minutes,
                        // so "07.48" becomes 07:48.
                        normalizedSaat = normalizedSaat.Replace(".", ":");
                    }
                    // Nokta içeriyorsa (örn: "7.48") - saat:dakika olarak yorumla
                    else if (System.Text.RegularExpressions.Regex.IsMatch(normalizedSaat, @"^\d+\.\d+$"))
                    {
                        var parts = normalizedSaat.Split('.');
                        if (parts.Length == 2)
                        {
                            var saatPart = int.Parse(parts[0]);
                            var dakikaPart = int.Parse(parts[1]);
                            if (saatPart >= 0 && saatPart <= 23 && dakikaPart >= 0 && dakikaPart <= 59)
                            {
                                normalizedSaat = string.Format("{0:D2}:{1:D2}", saatPart, dakikaPart);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }

                    // Standard TimeSpan parsing handles the normalized text, such as "08:30" or
                    // "08:30:15". Text it rejects throws and ends in the catch below.
                    return TimeSpan.Parse(normalizedSaat);
                }
                catch
                {
                    // Every failure is reported as null, so the callers skip this value and move
                    // on to the next source.
                    return null;
                }
            }
        }

        // Mesai hesaplama sonucu
        public class MesaiHesaplamaSonucu
        {
            /// <summary>
            /// Planned daily hours in decimal form. The value is 0 for a day marked as having no
            /// work.
            /// </summary>
            public decimal MesaiSaati { get; set; }
            /// <summary>
            /// Source string that Calculate turns into a label through MesaiKaynagiAciklamasi.
            /// </summary>
            public string MesaiKaynagi { get; set; }
            /// <summary>
            /// True only for the default 8-hour fallback. Calculate uses it to decide whether to
            /// collect the warning.
            /// </summary>
            public bool HataVarMi { get; set; }
            /// <summary>
            /// Warning text for the default fallback, and an empty string on every other path.
            /// </summary>
            public string HataMesaji { get; set; }
            /// <summary>
            /// Shift start as a time of day. It is null on days marked as having no work.
            /// </summary>
            public TimeSpan? MesaiBaslangic { get; set; }
            /// <summary>
            /// Shift end. It is earlier than the start for a night shift, and it can exceed 24
            /// hours when built from a start plus payroll hours.
            /// </summary>
            public TimeSpan? MesaiBitis { get; set; }
            /// <summary>
            /// Display name: the shift's description, the joined plan strings, "Bordro Sabitleri"
            /// or "Varsayılan".
            /// </summary>
            public string VardiyaAdi { get; set; }
            /// <summary>
            /// The parameters HataVarMi and HataMesaji have exactly the same names as their
            /// properties, which is why those two assignments use this.
            /// </summary>
            public MesaiHesaplamaSonucu(decimal mesaiSaati, string mesaiKaynagi, bool HataVarMi, string HataMesaji, TimeSpan? mesaiBaslangicSaat = null, TimeSpan? mesaiBitisSaat = null, string vardiyaAdi = "")
            {
                MesaiSaati = mesaiSaati;
                MesaiKaynagi = mesaiKaynagi;
                VardiyaAdi = vardiyaAdi;
                this.HataVarMi = HataVarMi;
                this.HataMesaji = HataMesaji;
                MesaiBaslangic = mesaiBaslangicSaat;
                MesaiBitis = mesaiBitisSaat;
            }
        }
    }
}
