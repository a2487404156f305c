/*
 * Projects ERP documents into accounting rows, and for cheque/note payroll documents fills in
 * currency type, currency amount and rate on the posting detail rows. The currency step reads the
 * payroll's cheque/note movements and looks up their cheques or notes. It builds one currency
 * source per movement, then walks the detail rows in order and uses the sources by position.
 * Project and ProjectBulkInvoice check the id and hand off to per-kind builders. HasChildren and
 * IsChild treat an account code as a child when it starts with the parent code followed by a
 * separator character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Optional text comparer used by StringEqual; it receives both values plus the field name,
        /// and can only be set from outside.
        /// </summary>
        public Func<string, string, string, bool>? CompareText { private get; set; }

        /// <summary>
        /// Bordro fiş detaylarına çek/senet hareketinin ve ilgili çek/senedin
        /// döviz bilgisini (DovizTuru + Döviz Tutarı + Döviz Kuru) uygular.
        /// </summary>
        /// <param name="belgeId">Bordro belgesi id'si (Bordrolar.Id)</param>
        /// <param name="cekSenetHareketId">
        /// Verildiğinde yalnızca bu çek/senet hareketi (CekSenetHareketleri.Id) kullanılır.
        /// </param>
        private void CekSenetDetaylaraDovizBilgisiAta(int belgeId, List<MuhasebeFisDetayi> detaylar, int? cekSenetHareketId = null)
        {
            // With no detail rows there is nothing to fill.
            if (detaylar is null || detaylar.Count == 0)
                return;

            // Any failure is logged through HataYaz and swallowed, so detail rows already updated
            // before the error keep their new values.
            try
            {
                // Movements are ordered by Id because later steps pair them with detail rows
                // purely by position.
                var kalemler = this.erp.CekSenetHareketleri.Where(h => h.BordroId == belgeId && (!cekSenetHareketId.HasValue || h.Id == cekSenetHareketId.Value)).OrderBy(h => h.Id).Select(h => new { h.Cek, CekSenetId = h.CekSenetId, DovizTuru = h.DovizTuru, DovizTutari = h.DovizTutari, Tutar = h.Tutar }).ToList();

                if (kalemler.Count == 0)
                    return;

                // A movement counts as a cheque only when Cek is exactly true; false or null sends
                // it to the notes lookup.
                var cekIdler = kalemler.Where(h => h.Cek == true && h.CekSenetId.HasValue).Select(h => h.CekSenetId!.Value).Distinct().ToList();
                var senetIdler = kalemler.Where(h => h.Cek != true && h.CekSenetId.HasValue).Select(h => h.CekSenetId!.Value).Distinct().ToList();

                var cekBilgileri = new Dictionary<int, CekSenetDovizBilgi>();
                var senetBilgileri = new Dictionary<int, CekSenetDovizBilgi>();

                if (cekIdler.Count > 0)
                {
                    // Missing cheque values default to type 1, zero amount and zero rate; a type
                    // of 1 or less is treated throughout as "no foreign currency".
                    cekBilgileri = this.erp.Cekler.Where(c => cekIdler.Contains(c.Id)).Select(c => new
                    {
                        c.Id,
                        DovizTuru = c.DovizTuru,
                        DovizTutari = c.DovizTutari,
                        DovizKuru = c.DovizKuru,
                    }).ToDictionary(c => c.Id, c => new CekSenetDovizBilgi
                    {
                        DovizTuru = c.DovizTuru ?? 1,
                        DovizTutari = c.DovizTutari ?? decimal.Zero,
                        DovizKuru = c.DovizKuru ?? decimal.Zero,
                    });
                }

                if (senetIdler.Count > 0)
                {
                    senetBilgileri = this.erp.Senetler.Where(s => senetIdler.Contains(s.Id)).Select(s => new
                    {
                        s.Id,
                        DovizTuru = s.DovizTuru,
                        DovizTutari = s.DovizTutari,
                        DovizKuru = s.DovizKuru,
                    }).ToDictionary(s => s.Id, s => new CekSenetDovizBilgi
                    {
                        DovizTuru = s.DovizTuru ?? 1,
                        DovizTutari = s.DovizTutari ?? decimal.Zero,
                        DovizKuru = s.DovizKuru ?? decimal.Zero,
                    });
                }

                var kaynaklar = new List<CekSenetDovizBilgi>();

                foreach (var kalem in kalemler)
                {
                    // The source starts from the movement's own type and amount; the rate is never
                    // read from the movement, only from the cheque/note or derived below.
                    var kaynak = new CekSenetDovizBilgi
                    {
                        DovizTuru = kalem.DovizTuru ?? 1,
                        DovizTutari = kalem.DovizTutari ?? decimal.Zero,
                        DovizKuru = decimal.Zero
                    };

                    if (kalem.Cek == true && kalem.CekSenetId.HasValue && cekBilgileri.ContainsKey(kalem.CekSenetId.Value))
                    {
                        var bilgi = cekBilgileri[kalem.CekSenetId.Value];

                        // The cheque fills the type or amount only where the movement left them
                        // empty (type 1 or less, amount zero or less), but its rate is always
                        // taken.
                        if (kaynak.DovizTuru <= 1)
                            kaynak.DovizTuru = bilgi.DovizTuru;

                        if (kaynak.DovizTutari <= decimal.Zero)
                            kaynak.DovizTutari = bilgi.DovizTutari;

                        kaynak.DovizKuru = bilgi.DovizKuru;
                    }
                    else if (kalem.Cek != true && kalem.CekSenetId.HasValue && senetBilgileri.ContainsKey(kalem.CekSenetId.Value))
                    {
                        var bilgi = senetBilgileri[kalem.CekSenetId.Value];

                        if (kaynak.DovizTuru <= 1)
                            kaynak.DovizTuru = bilgi.DovizTuru;

                        if (kaynak.DovizTutari <= decimal.Zero)
                            kaynak.DovizTutari = bilgi.DovizTutari;

                        kaynak.DovizKuru = bilgi.DovizKuru;
                    }

                    // The movement's local amount, used to derive a rate or a currency amount.
                    var tutar = kalem.Tutar ?? decimal.Zero;

                    // A positive currency amount or a set currency type (above 1) on the movement
                    // overrides whatever was taken from the cheque or note.
                    if (kalem.DovizTutari.HasValue && kalem.DovizTutari.Value > decimal.Zero)
                        kaynak.DovizTutari = kalem.DovizTutari.Value;

                    if (kalem.DovizTuru.HasValue && kalem.DovizTuru.Value > 1)
                        kaynak.DovizTuru = kalem.DovizTuru.Value;

                    // Example: Tutar 3000 with currency amount 100 gives rate 30, replacing the
                    // cheque's rate; if only rate 30 is known and the amount is zero, the third
                    // branch gives 3000 / 30 = 100.
                    if (tutar > decimal.Zero && kaynak.DovizTutari > decimal.Zero)
                        kaynak.DovizKuru = tutar / kaynak.DovizTutari;
                    else if (kaynak.DovizKuru <= decimal.Zero && kaynak.DovizTutari > decimal.Zero && tutar > decimal.Zero)
                        kaynak.DovizKuru = tutar / kaynak.DovizTutari;
                    else if (kaynak.DovizTutari <= decimal.Zero && kaynak.DovizKuru > decimal.Zero && tutar > decimal.Zero)
                        kaynak.DovizTutari = tutar / kaynak.DovizKuru;

                    // Only foreign-currency sources are kept, and each is added twice, so detail
                    // rows 0 and 1 take the first movement, rows 2 and 3 the second, and so on.
                    if (kaynak.DovizTuru > 1)
                    {
                        kaynaklar.Add(kaynak);
                        kaynaklar.Add(kaynak);
                    }
                }

                // Position into kaynaklar; it advances for every detail row, including rows that
                // are skipped.
                int ki = 0;
                foreach (var detay in detaylar)
                {
                    var detayDovizTuru = detay.DovizTuru ?? 1;
                    var detayKuru = detay.DovizKuru ?? decimal.Zero;
                    // A row that already has a type above 1, a positive rate and a positive amount
                    // is left unchanged, but it still uses up its position.
                    if (detayDovizTuru > 1 && detayKuru > decimal.Zero && (detay.DovizTutari ?? decimal.Zero) > decimal.Zero)
                    {
                        ki++;
                        continue;
                    }

                    CekSenetDovizBilgi bilgi;
                    // Without any foreign-currency source, no remaining row can be filled.
                    if (kaynaklar.Count == 0)
                        break;

                    // If there are more detail rows than sources, the extra rows reuse the last
                    // source, e.g. 4 sources and ki 6 gives index 3.
                    bilgi = kaynaklar[ki < kaynaklar.Count ? ki : kaynaklar.Count - 1];

                    var dovizTuru = bilgi.DovizTuru;
                    if (dovizTuru <= 1)
                    {
                        ki++;
                        continue;
                    }

                    var kur = bilgi.DovizKuru;
                    var dovizTutari = bilgi.DovizTutari;
                    // Local amount of the row: the debit when positive, otherwise the credit.
                    var tl = detay.Borc > decimal.Zero ? detay.Borc : detay.Alacak;

                    // Each field is only filled when empty, so values already on the row take
                    // priority over the source.
                    if ((detay.DovizTuru ?? 1) <= 1)
                        detay.DovizTuru = dovizTuru;

                    if ((detay.DovizKuru ?? decimal.Zero) <= decimal.Zero && kur > decimal.Zero)
                        detay.DovizKuru = kur;

                    if ((detay.DovizTutari ?? decimal.Zero) <= decimal.Zero)
                    {
                        // The source's amount is preferred; otherwise it is derived from the row,
                        // e.g. credit 1500 at rate 30 gives 50.
                        if (dovizTutari > decimal.Zero)
                            detay.DovizTutari = dovizTutari;
                        else if ((detay.DovizKuru ?? decimal.Zero) > decimal.Zero && tl > decimal.Zero)
                            detay.DovizTutari = tl / detay.DovizKuru!.Value;
                    }

                    ki++;
                }
            }
            catch (Exception ex)
            {
                HataYaz("Çek/Senet bordrosu döviz bilgisi hazırlanırken hata oluştu. BelgeId:" + belgeId.ToString() + " Hata:" + ex.ToString());
            }
        }

        /// <summary>
        /// Two nulls are equal and a single null is unequal; otherwise CompareText decides, falling
        /// back to ordinal string equality.
        /// </summary>
        private bool StringEqual(string? left, string? right, string field)
        {
            if (left is null || right is null)
                return left == right;

            return this.CompareText?.Invoke(left, right, field) ?? string.Equals(left, right);
        }

        public IReadOnlyList<DocumentAccountingRow> ProjectBulkInvoice(int id)
        {
            // Ids of zero or below are rejected before any lookup.
            if (id <= 0)
                throw new ArgumentException("Belge seçin.");

            return this.BulkInvoice(id);
        }

        public IReadOnlyList<DocumentAccountingRow> Project(DocumentAccountingKind kind, int id)
        {
            if (id <= 0)
                throw new ArgumentException("Belge seçin.");

            // Any kind not listed here throws instead of returning an empty projection.
            return kind switch
            {
                DocumentAccountingKind.Invoice => this.Invoice(id),
                DocumentAccountingKind.Cash => this.Cash(id),
                DocumentAccountingKind.Bank => this.Bank(id),
                DocumentAccountingKind.Customer => this.Customer(id),
                DocumentAccountingKind.Cheque => this.Cheque(id),
                DocumentAccountingKind.CompanyCard => this.CompanyCard(id),
                _ => throw new ArgumentException("Belge muhasebe kodu modu geçersiz.")
            };
        }

        private bool HasChildren(AccountingCodeSnapshot snapshot, string? code)
        {
            // True when some plan account of the current company has a code longer than the
            // trimmed code, with a matching prefix by StringEqual and a separator right after it,
            // e.g. "100" has child "100.01" but not "1001"; a blank code gives false.
            return snapshot.MuhasebeHesapPlani.Any(h => this.StringEqual(h.SirketKodu, this.company.SirketKodu, "SirketKodu") && h.Kod is not null && !string.IsNullOrWhiteSpace(code) && h.Kod.Length > code.Trim().Length && this.StringEqual(h.Kod.Substring(0, code.Trim().Length), code.Trim(), "Kod") && ".,- ()*_".Contains(h.Kod[code.Trim().Length]));
        }

        public static bool IsChild(string? code, string? parent)
        {
            // Static, ordinal form of the same test, e.g. IsChild("120-05", "120") is true; the
            // parent is trimmed but the code is not.
            return !string.IsNullOrWhiteSpace(parent) && code is not null && code.StartsWith(parent.Trim(), StringComparison.Ordinal) && code.Length > parent.Trim().Length && ".,- ()*_".Contains(code[parent.Trim().Length]);
        }

        /// <summary>
        /// Stores the snapshot and company used by every lookup, and starts with an empty finance
        /// plan list, an empty asset source and default posting options.
        /// </summary>
        public DocumentAccountingProjection(AccountingCodeSnapshot erp, Sirketler company)
        {
            this.erp = erp;
            this.company = company;
            this.financePlans = new List<FinancePostingPlan>();
            this.AssetSource = new FixedAssetPostingSnapshot();
            this.comboBoxEditBelgeAciklamaTuru1 = new PostingOption();
            this.comboBoxEditBelgeAciklamaTuru2 = new PostingOption();
            this.comboBoxEditBelgeAciklamaTuru3 = new PostingOption();
            this.comboBoxEditBelgeAciklamaTuru4 = new PostingOption();
            this.comboBoxEditBelgeAciklamaTuru5 = new PostingOption();
            this.checkEditBirebir = new PostingOption();
            this.checkEditsatirAciklamalariAktar = new PostingOption();
            this.checkEditGenelAciklamaAktar = new PostingOption();
            this.checkEditSifirTutarliSatirlarAktarilmasin = new PostingOption();
            this.checkEditKalemBirlesitir = new PostingOption();
            this.checkEditEksikMuhasebeKoduGuncelleme = new PostingOption();
            this.checkEditKdvHesaplarindaProjeMasMerAyrilmasin = new PostingOption();
        }

    }
}
