/*
 * Builds the list of posting rows for one stored document: first a group of rows for each material
 * line, then rows for the document as a whole. For each detail line joined to its material, it
 * picks a goods account, a VAT account, a withholding account, a passenger-vehicle account and an
 * additional-tax account. It prefers the ids stored on the line and, depending on the document
 * type, falls back to codes on the material, to OzelBaglantiKoduGetir and to document-level ids.
 * It then splits the line's amounts between debit and credit by document type and appends goods,
 * VAT or withheld-VAT, withholding, vehicle-share and additional-tax rows. After the loop it
 * resolves the counterparty account and adds company deduction rows through
 * SirketKesintiSatiriEkle, the counterparty total row, an optional rounding row and an optional
 * export-registered VAT row. Every lookup goes through the erp source, and the order of the rows
 * follows these steps.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Takes a document id and returns its posting rows, or an empty list when no document has
        /// that id. A row's Id holds the detail line's ID for per-line rows and the document's
        /// BelgeId for document-level rows. KalemTuru tags each row kind: 0 goods, 1 VAT, 5
        /// withholding and rounding, 6 vehicle share, 2 additional tax, 3 counterparty, 4
        /// export-registered VAT.
        /// </summary>
        internal List<DocumentAccountingRow> Invoice(int Gelenbelgeıd)
        {
            // Rows are appended in the order they are produced, so the order of the returned list
            // mirrors the per-line loop followed by the document-level steps.
            List<DocumentAccountingRow> hareketler = new List<DocumentAccountingRow>();

            // Takes the first document whose BelgeId matches; when none matches, the method
            // returns the empty list before any other query runs.
            Belgeler? belgem = erp.Belgeler
                .Where(x => x.BelgeId == Gelenbelgeıd)
                .FirstOrDefault();

            if (belgem == null)
                return hareketler;

            // The customer supplies the customer id passed to OzelBaglantiKoduGetir and the
            // fallback counterparty code near the end.
            Cari? cari = erp.Cariler
                 .Where(x => x.CariId == belgem.CariId)
                .FirstOrDefault();

            // When the document is flagged as billed to a different party and that party id is
            // positive, the customer is replaced by that record. If that lookup finds nothing,
            // cari becomes null and later calls pass 0 as the customer id.
            if (belgem.ResmiFaturaFarkli == true && belgem.ResmiFaturaCariId > 0)
            {
                cari = erp.Cariler.Where(x => x.CariId == belgem.ResmiFaturaCariId).FirstOrDefault();
            }

            // The bank account and staff records are loaded up front but are only read when the
            // document has no account of its own and the Banka or Personel flag is set.
            BankaHesaplari? bankaHesap = erp.BankaHesaplari
                 .Where(x => x.BankHesapId == belgem.BankHesapId)
                .FirstOrDefault();

            Personel? personel = erp.Personel
                .Where(Belge => Belge.PersonelId == belgem.PersonelId)
                .FirstOrDefault();

            if (belgem != null)
            {
                // Pairs each detail line of the document with every material and keeps only the
                // pairs whose ErpMalzemeId equals the material's MalzemeId. A line with no
                // matching material therefore produces no rows at all. The projection carries line
                // amounts, line-level account ids and codes, and the material's default account
                // codes that the branches below use as fallbacks.
                var belgeDetaylari = erp.BelgeDetaylari.Where(Belge => Belge.BelgeId == Gelenbelgeıd)
                    .SelectMany(Belge => erp.Malzemeler,
                      (belgeDetaylari, malzeme) => new { belgeDetaylari, malzeme })
                      .Where(x => x.belgeDetaylari.ErpMalzemeId == x.malzeme.MalzemeId).Select(detay =>
                      new
                      {
                          detay.belgeDetaylari.ID,
                          detay.belgeDetaylari.Adet,
                          detay.belgeDetaylari.MalzemeId,
                          detay.belgeDetaylari.ProjeId,
                          detay.belgeDetaylari.PersonelId,
                          detay.belgeDetaylari.MasrafMerkeziId,
                          detay.belgeDetaylari.Iskonto,
                          detay.belgeDetaylari.DovizKuru,
                          detay.belgeDetaylari.DovizTutar,
                          DovizTuru = Convert.ToString(detay.belgeDetaylari.DovizTuru),
                          detay.belgeDetaylari.MalzemeKodu,
                          detay.belgeDetaylari.MalzemeAdi,
                          detay.belgeDetaylari.MalzemeGrupKodu,
                          detay.belgeDetaylari.MalzemeGrupAdi,
                          detay.belgeDetaylari.Birim,
                          detay.belgeDetaylari.TarifeKodu,
                          detay.belgeDetaylari.HizmetCinsi,
                          detay.belgeDetaylari.ProjeKodu,
                          detay.belgeDetaylari.KdvOran,
                          detay.belgeDetaylari.Kdv,
                          detay.belgeDetaylari.Net,
                          detay.belgeDetaylari.EkVergiId,
                          detay.malzeme.AmbarKodu,
                          detay.belgeDetaylari.MuhasebeHesabi,
                          detay.belgeDetaylari.KdvMuhasebeHesabi,
                          detay.belgeDetaylari.BinekAracMuhasebeHesabi,
                          detay.belgeDetaylari.EkVergiMuhasebeHesabi,
                          detay.belgeDetaylari.MuhasebeHesapAlisKdv,
                          detay.belgeDetaylari.MuhasebeHesapSatisKdv,
                          detay.belgeDetaylari.MuhasebeHesapAlimIadeKdv,
                          detay.belgeDetaylari.MuhasebeHesapSatisIadeKdv,
                          detay.malzeme.AlisHesapKodu,
                          detay.malzeme.SatisHesapKodu,
                          detay.malzeme.AlisIadeHesapKodu,
                          detay.malzeme.SatisIadeHesapKodu,
                          detay.malzeme.TevkifatAlisHesapKodu,
                          detay.malzeme.TevkifatSatisHesapKodu,
                          detay.malzeme.BinekAracHesapKodu,
                          detay.belgeDetaylari.DovizTutarKdv,
                          detay.belgeDetaylari.TevkifatHesapId,
                          detay.malzeme.YabanciMalzemeAlis,
                          detay.malzeme.GelirHesabi,
                          detay.malzeme.GiderHesabi,
                          detay.belgeDetaylari.EkVergiTutari,
                          detay.belgeDetaylari.BinekAracGiderleri,
                          detay.belgeDetaylari.TevfikatTutar });

                // These locals are declared once and reused for every detail line; the loop resets
                // the amount fields at its top so that values from one line do not carry into the
                // next.
                int HesapId = 0;
                var HesapKodu = "";
                var HesapAdi = "";
                var Aciklama = "";
                string Muhasebekodu = "";

                string malzemeadi;
                string faturaturu;
                decimal AraToplam;
                decimal AraToplamAlacak;
                decimal Alacak;
                decimal Borc;
                decimal TevkifatHesapltek;
                decimal TevkifatHesaplatgelir;
                decimal EkVergiBorc;
                decimal EkVergiAlacak;
                decimal EkVergi;
                decimal TevkifatTutari;
                decimal dovizTutar;
                decimal dovizKdv;
                MuhasebeHesapPlani malzemeHesabi;
                MuhasebeHesapPlani kdvHesabi;
                MuhasebeHesapPlani tevfikatkdv;
                MuhasebeHesapPlani binekAracKdvkar;
                MuhasebeHesapPlani ekVergiHesabi;
                decimal TevkifatAcik;

                // Turu is read with .Value, so the document type has to be set for the method to
                // go on; the returned text is appended to every row description.
                faturaturu = Fatura_Turu_SozelGetir(belgem.Turu.Value);
                malzemeadi = "";
                foreach (var detay in belgeDetaylari)
                {

                    // Resets the per-line state. Any amount a branch does not assign stays zero,
                    // and later rows rely on that: for example, types 2, 5 and 10 never set the
                    // additional-tax amounts.
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    AraToplam = 0;
                    AraToplamAlacak = 0;
                    Borc = 0;
                    Alacak = 0;
                    TevkifatHesapltek = 0;
                    TevkifatHesaplatgelir = 0;
                    EkVergiBorc = 0;
                    EkVergiAlacak = 0;
                    dovizTutar = 0;
                    dovizKdv = 0;
                    EkVergi = 0;

                    // Reading .Value on an empty nullable throws InvalidOperationException. Each
                    // empty catch keeps the zero set above, so a missing foreign amount, foreign
                    // VAT or additional tax counts as zero.
                    try { dovizTutar = detay.DovizTutar.Value; } catch { }
                    try { dovizKdv = detay.DovizTutarKdv.Value; } catch { }
                    // Description used for every row of this line: material name X with type text
                    // T gives "X ,T".
                    try { malzemeadi = detay.MalzemeAdi + " ," + faturaturu; } catch { }
                    try { EkVergi = detay.EkVergiTutari.Value; } catch { }

                    // Account ids stored on the detail line are tried first, and each branch below
                    // only searches further when one of these came back null. The one exception is
                    // type 4, which reassigns the goods account whenever the line has withholding.
                    malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.MuhasebeHesabi).FirstOrDefault();
                    kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.KdvMuhasebeHesabi).FirstOrDefault();
                    tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.TevkifatHesapId).FirstOrDefault();
                    binekAracKdvkar = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.BinekAracMuhasebeHesabi).FirstOrDefault();
                    ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.EkVergiMuhasebeHesabi).FirstOrDefault();

                    // Withheld amount for the line; an empty value leaves 0, and a zero here keeps
                    // both withholding rows below from being written.
                    TevkifatTutari = 0;
                    try { TevkifatTutari = detay.TevfikatTutar.Value; } catch { }

                    // Type 1: the goods amount is debited. The goods account is searched in this
                    // order: the line id, the material's withholding-sales code when the line has
                    // withholding, its sales code, then OzelBaglantiKoduGetir with 2 as the first
                    // argument.
                    if (belgem.Turu == 1)
                    {
                        // Net here and Kdv further down are read with .Value outside any try, so a
                        // line reaching this branch needs both to be set.
                        AraToplam = detay.Net.Value;
                        AraToplamAlacak = 0;
                        if (malzemeHesabi == null)
                        {
                            // Comparing a null TevfikatTutar with 0 gives false, so only a
                            // positive withheld amount tries the withholding code.
                            if (detay.TevfikatTutar > 0)
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.TevkifatSatisHesapKodu).FirstOrDefault();
                            if (malzemeHesabi == null)
                            {
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.SatisHesapKodu).FirstOrDefault();
                                // As a last resort, OzelBaglantiKoduGetir receives a numeric
                                // selector, the line's VAT rate, the material's warehouse code,
                                // the material id, the customer id (or 0 without a customer) and
                                // the project id (or 0 without a project).
                                if (malzemeHesabi == null)
                                    malzemeHesabi = OzelBaglantiKoduGetir(2, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                            }
                        }
                        // The VAT account falls back from the line id to the line's sales VAT
                        // code, then to OzelBaglantiKoduGetir with selector 12.
                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.MuhasebeHesapSatisKdv).FirstOrDefault();
                            if (kdvHesabi == null)
                            {
                                kdvHesabi = OzelBaglantiKoduGetir(12, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                            }
                        }
                        // For the additional-tax account, the tax code record named by EkVergiId
                        // supplies an account code when it has one; failing that, the material's
                        // GelirHesabi id is used.
                        if (ekVergiHesabi == null)
                        {
                            var ekVergi = erp.EkVergiKodlari.Where(d => d.Id == detay.EkVergiId).FirstOrDefault();
                            if (ekVergi != null && ekVergi.MuhasebeHesabi != null)
                            {
                                ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == ekVergi.MuhasebeHesabi).FirstOrDefault();
                            }
                        }
                        if (ekVergiHesabi == null)
                            ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.GelirHesabi).FirstOrDefault();

                        // The vehicle account falls back to the material's BinekAracHesapKodu.
                        if (binekAracKdvkar == null)
                            binekAracKdvkar = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.BinekAracHesapKodu).FirstOrDefault();

                        // The VAT-row debit includes the withheld part. With Kdv 200 and
                        // withholding 100, the VAT row debits 300, and the withholding row written
                        // later credits 100 through TevkifatHesaplatgelir.
                        Borc = detay.Kdv.Value + TevkifatTutari;

                        try { EkVergiBorc = detay.EkVergiTutari.Value; } catch { }
                        EkVergiAlacak = 0;
                        Alacak = 0;
                        TevkifatHesapltek = 0;
                        TevkifatHesaplatgelir = TevkifatTutari;

                        // The withheld-VAT account falls back to the document-level id when the
                        // line has none.
                        if (tevfikatkdv == null)
                            tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId).FirstOrDefault();
                    }
                    else if (belgem.Turu == 2)
                    {
                        // Type 2: the goods amount is debited. The goods account tries the
                        // withholding purchase code for withheld lines, then the purchase code.
                        // There is no OzelBaglantiKoduGetir step and no VAT, vehicle or
                        // additional-tax fallback.
                        AraToplam = detay.Net.Value;
                        AraToplamAlacak = 0;

                        if (malzemeHesabi == null)
                        {
                            if (detay.TevfikatTutar > 0)
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.TevkifatAlisHesapKodu).FirstOrDefault();

                            if (malzemeHesabi == null)
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.AlisHesapKodu).FirstOrDefault();
                        }

                        // Both VAT amounts stay zero for this type, so type-2 lines always pass
                        // the withheld-VAT test further down. The withholding row still written
                        // for types under 6 carries zeros for this type, because the withholding
                        // fields keep their reset values.
                        Borc = 0;
                        Alacak = 0;
                    }
                    else if (belgem.Turu == 3)
                    {
                        // Type 3: the goods amount is debited. The goods account comes from the
                        // line, then the material's sales-return code, then OzelBaglantiKoduGetir
                        // with selector 3.
                        AraToplam = detay.Net.Value;
                        AraToplamAlacak = 0;

                        if (malzemeHesabi == null)
                        {
                            malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.SatisIadeHesapKodu).FirstOrDefault();
                            if (malzemeHesabi == null)
                                malzemeHesabi = OzelBaglantiKoduGetir(3, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        string KdvHesapKodu = "";
                        try
                        {
                            KdvHesapKodu = detay.MuhasebeHesapSatisIadeKdv;
                        }
                        catch
                        {
                        }
                        // Only an empty string switches to the purchase VAT code; a null
                        // sales-return VAT code is kept and searched as it is.
                        if (KdvHesapKodu == "")
                            KdvHesapKodu = detay.MuhasebeHesapAlisKdv;

                        // When the chosen code matches no account, OzelBaglantiKoduGetir is asked
                        // with selector 13.
                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == KdvHesapKodu).FirstOrDefault();
                            if (kdvHesabi == null)
                                kdvHesabi = OzelBaglantiKoduGetir(13, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }
                        if (ekVergiHesabi == null)
                        {
                            var ekVergi = erp.EkVergiKodlari.Where(d => d.Id == detay.EkVergiId).FirstOrDefault();
                            if (ekVergi != null && ekVergi.MuhasebeHesabi != null)
                            {
                                ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == ekVergi.MuhasebeHesabi).FirstOrDefault();
                            }
                        }
                        if (ekVergiHesabi == null)
                            ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.GelirHesabi).FirstOrDefault();

                        try
                        {
                            EkVergiBorc = detay.EkVergiTutari.Value;
                        }
                        catch
                        {
                        }
                        EkVergiAlacak = 0;
                        // The split is the same as for type 1: the VAT debit is Kdv plus the
                        // withheld amount, the withheld amount goes to credit, and the additional
                        // tax is debited.
                        Borc = detay.Kdv.Value + TevkifatTutari;
                        Alacak = 0;
                        TevkifatHesapltek = 0;
                        TevkifatHesaplatgelir = TevkifatTutari;
                        if (tevfikatkdv == null)
                            tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId).FirstOrDefault();
                    }
                    else if (belgem.Turu == 4)
                    {
                        // Type 4: the goods amount is debited. When the line has withholding, the
                        // goods account is replaced by the account for the withholding purchase
                        // code, even if the line named its own. A failed lookup there leaves null,
                        // and the purchase-return code is tried next. No OzelBaglantiKoduGetir
                        // step is used.
                        AraToplam = detay.Net.Value;
                        AraToplamAlacak = 0;

                        if (detay.TevfikatTutar > 0)
                            malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.TevkifatAlisHesapKodu).FirstOrDefault();

                        if (malzemeHesabi == null)
                            malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.AlisIadeHesapKodu).FirstOrDefault();

                        // The VAT account falls back only to the line's purchase-return VAT code,
                        // with no further step.
                        if (kdvHesabi == null)
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.MuhasebeHesapAlimIadeKdv).FirstOrDefault();

                        if (binekAracKdvkar == null)
                            binekAracKdvkar = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.BinekAracHesapKodu).FirstOrDefault();

                        if (ekVergiHesabi == null)
                        {
                            var ekVergi = erp.EkVergiKodlari.Where(d => d.Id == detay.EkVergiId).FirstOrDefault();
                            if (ekVergi != null && ekVergi.MuhasebeHesabi != null)
                            {
                                ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == ekVergi.MuhasebeHesabi).FirstOrDefault();
                            }
                        }

                        // The additional-tax fallback uses the material's GiderHesabi here, where
                        // types 1 and 3 use GelirHesabi.
                        if (ekVergiHesabi == null)
                            ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.GiderHesabi).FirstOrDefault();

                        try { EkVergiBorc = detay.EkVergiTutari.Value; } catch { }
                        EkVergiAlacak = 0;
                        Borc = detay.Kdv.Value + TevkifatTutari;
                        Alacak = 0;
                        TevkifatHesapltek = 0;
                        TevkifatHesaplatgelir = TevkifatTutari;
                        if (tevfikatkdv == null)
                            tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId).FirstOrDefault();
                    }
                    else if (belgem.Turu == 5)
                    {
                        // Type 5: goods and VAT are both debited, with the same goods and VAT
                        // search as type 1 (selectors 2 and 12); no additional-tax or withholding
                        // amounts are set.
                        AraToplam = detay.Net.Value;
                        AraToplamAlacak = 0;

                        if (malzemeHesabi == null)
                        {
                            if (detay.TevfikatTutar > 0)
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.TevkifatSatisHesapKodu).FirstOrDefault();

                            if (malzemeHesabi == null)
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.SatisHesapKodu).FirstOrDefault();

                            if (malzemeHesabi == null)
                                malzemeHesabi = OzelBaglantiKoduGetir(2, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.MuhasebeHesapSatisKdv).FirstOrDefault();
                            if (kdvHesabi == null)
                                kdvHesabi = OzelBaglantiKoduGetir(12, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        // A missing Kdv is caught here and leaves the VAT debit at zero.
                        try { Borc = detay.Kdv.Value; } catch { }
                        Alacak = 0;
                    }
                    else if (belgem.Turu == 6)
                    {
                        // Type 6: the goods amount is credited. The account comes from the line,
                        // then the material's purchase-return code, then OzelBaglantiKoduGetir
                        // with selector 4.
                        AraToplam = 0;
                        AraToplamAlacak = detay.Net.Value;

                        if (malzemeHesabi == null)
                        {
                            malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.AlisIadeHesapKodu).FirstOrDefault();
                            if (malzemeHesabi == null)
                                malzemeHesabi = OzelBaglantiKoduGetir(4, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        string KdvHesapKodu = "";
                        try
                        {
                            KdvHesapKodu = detay.MuhasebeHesapAlimIadeKdv;
                        }
                        catch
                        {
                        }
                        // Only an empty purchase-return VAT code switches to the sales VAT code;
                        // the selector used after that is 14.
                        if (KdvHesapKodu == "")
                            KdvHesapKodu = detay.MuhasebeHesapSatisKdv;

                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == KdvHesapKodu).FirstOrDefault();
                            if (kdvHesabi == null)
                                kdvHesabi = OzelBaglantiKoduGetir(14, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        if (ekVergiHesabi == null)
                        {
                            var ekVergi = erp.EkVergiKodlari.Where(d => d.Id == detay.EkVergiId).FirstOrDefault();
                            if (ekVergi != null && ekVergi.MuhasebeHesabi != null)
                            {
                                ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == ekVergi.MuhasebeHesabi).FirstOrDefault();
                            }
                        }
                        if (ekVergiHesabi == null)
                            ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.GiderHesabi).FirstOrDefault();

                        // Mirrors types 1 and 3 on the credit side: additional tax and VAT are
                        // credited. The withheld amount goes into TevkifatHesapltek, but the
                        // withholding row is only written for types under 6, so for this type it
                        // does not reach the output.
                        try { EkVergiAlacak = detay.EkVergiTutari.Value; } catch { }
                        EkVergiBorc = 0;
                        Borc = 0;
                        Alacak = detay.Kdv.Value;
                        TevkifatHesapltek = TevkifatTutari;
                        TevkifatHesaplatgelir = 0;
                        if (tevfikatkdv == null)
                            tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId).FirstOrDefault();
                    }
                    else if (belgem.Turu == 7)
                    {
                        // Type 7: the goods amount is credited. The goods account uses the
                        // purchase code, then selector 1; the VAT account uses the purchase VAT
                        // code, then selector 11.
                        AraToplam = 0;
                        AraToplamAlacak = detay.Net.Value;

                        if (malzemeHesabi == null)
                        {
                            malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.AlisHesapKodu).FirstOrDefault();
                            if (malzemeHesabi == null)
                            {
                                malzemeHesabi = OzelBaglantiKoduGetir(1, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                            }
                        }

                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.MuhasebeHesapAlisKdv).FirstOrDefault();
                            if (kdvHesabi == null)
                                kdvHesabi = OzelBaglantiKoduGetir(11, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        if (ekVergiHesabi == null)
                        {
                            var ekVergi = erp.EkVergiKodlari.Where(d => d.Id == detay.EkVergiId).FirstOrDefault();
                            if (ekVergi != null && ekVergi.MuhasebeHesabi != null)
                            {
                                ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == ekVergi.MuhasebeHesabi).FirstOrDefault();
                            }
                        }

                        if (ekVergiHesabi == null)
                            ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.GelirHesabi).FirstOrDefault();

                        try { EkVergiAlacak = detay.EkVergiTutari.Value; } catch { }
                        EkVergiBorc = 0;
                        Borc = 0;
                        Alacak = detay.Kdv.Value;
                        TevkifatHesapltek = TevkifatTutari;
                        TevkifatHesaplatgelir = 0;
                        if (tevfikatkdv == null)
                            tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId).FirstOrDefault();
                    }
                    else if (belgem.Turu == 8)
                    {
                        // Types 8 and 9 follow type 7, with two differences. A foreign-trade
                        // document takes the goods account only by the material's
                        // YabanciMalzemeAlis id, with no further fallback. The additional-tax
                        // fallback uses GiderHesabi instead of GelirHesabi.
                        AraToplam = 0;
                        AraToplamAlacak = detay.Net.Value;

                        if (belgem.DisTicaret == true)
                        {
                            if (malzemeHesabi == null)
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.YabanciMalzemeAlis).FirstOrDefault();
                        }
                        else
                        {
                            if (malzemeHesabi == null)
                            {
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.AlisHesapKodu).FirstOrDefault();
                                if (malzemeHesabi == null)
                                {
                                    malzemeHesabi = OzelBaglantiKoduGetir(1, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                                }
                            }
                        }

                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.MuhasebeHesapAlisKdv).FirstOrDefault();
                            if (kdvHesabi == null)
                                kdvHesabi = OzelBaglantiKoduGetir(11, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        if (ekVergiHesabi == null)
                        {
                            var ekVergi = erp.EkVergiKodlari.Where(d => d.Id == detay.EkVergiId).FirstOrDefault();
                            if (ekVergi != null && ekVergi.MuhasebeHesabi != null)
                            {
                                ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == ekVergi.MuhasebeHesabi).FirstOrDefault();
                            }
                        }

                        if (ekVergiHesabi == null)
                            ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.GiderHesabi).FirstOrDefault();

                        try { EkVergiAlacak = detay.EkVergiTutari.Value; } catch { }
                        EkVergiBorc = 0;
                        Borc = 0;
                        Alacak = detay.Kdv.Value;
                        TevkifatHesapltek = TevkifatTutari;
                        TevkifatHesaplatgelir = 0;
                        if (tevfikatkdv == null)
                            tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId).FirstOrDefault();
                    }
                    else if (belgem.Turu == 9)
                    {
                        // Same rules as type 8.
                        AraToplam = 0;
                        AraToplamAlacak = detay.Net.Value;

                        if (belgem.DisTicaret == true)
                        {
                            if (malzemeHesabi == null)
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.YabanciMalzemeAlis).FirstOrDefault();
                        }
                        else
                        {
                            if (malzemeHesabi == null)
                            {
                                malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.AlisHesapKodu).FirstOrDefault();
                                if (malzemeHesabi == null)
                                {
                                    malzemeHesabi = OzelBaglantiKoduGetir(1, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                                }
                            }
                        }

                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.MuhasebeHesapAlisKdv).FirstOrDefault();
                            if (kdvHesabi == null)
                                kdvHesabi = OzelBaglantiKoduGetir(11, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        if (ekVergiHesabi == null)
                        {
                            var ekVergi = erp.EkVergiKodlari.Where(d => d.Id == detay.EkVergiId).FirstOrDefault();
                            if (ekVergi != null && ekVergi.MuhasebeHesabi != null)
                            {
                                ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == ekVergi.MuhasebeHesabi).FirstOrDefault();
                            }
                        }
                        if (ekVergiHesabi == null)
                            ekVergiHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == detay.GiderHesabi).FirstOrDefault();

                        try { EkVergiAlacak = detay.EkVergiTutari.Value; } catch { }
                        EkVergiBorc = 0;
                        Borc = 0;
                        Alacak = detay.Kdv.Value;
                        TevkifatHesapltek = TevkifatTutari;
                        TevkifatHesaplatgelir = 0;
                        if (tevfikatkdv == null)
                            tevfikatkdv = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId).FirstOrDefault();
                    }
                    else if (belgem.Turu == 10)
                    {
                        // Type 10: goods and VAT are credited. No additional-tax or withholding
                        // amounts are set, so any additional-tax row for this type carries zeros.
                        AraToplam = 0;
                        AraToplamAlacak = detay.Net.Value;

                        if (malzemeHesabi == null)
                        {
                            malzemeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.AlisHesapKodu).FirstOrDefault();
                            if (malzemeHesabi == null)
                            {
                                malzemeHesabi = OzelBaglantiKoduGetir(1, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                            }
                        }

                        if (kdvHesabi == null)
                        {
                            kdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Kod == detay.MuhasebeHesapAlisKdv).FirstOrDefault();
                            if (kdvHesabi == null)
                                kdvHesabi = OzelBaglantiKoduGetir(11, detay.KdvOran.Value, detay.AmbarKodu, detay.MalzemeId.Value, cari == null ? 0 : cari.CariId, detay.ProjeId.HasValue ? detay.ProjeId.Value : 0);
                        }

                        // A missing Kdv is caught and leaves the VAT credit at zero.
                        try { Alacak = detay.Kdv.Value; } catch { }
                        Borc = 0;
                    }

                    // Re-reads the resolved goods account by id. With no account, HesapId stays 0,
                    // the lookup returns null and the empty catch leaves the code and name blank,
                    // so the row is still written without an account.
                    if (malzemeHesabi != null)
                        HesapId = malzemeHesabi.Id;
                    MuhasebeHesapPlani kabulEdilen2 = erp.MuhasebeHesapPlani.Where(d => d.Id == HesapId).FirstOrDefault();

                    try
                    {
                        HesapKodu = kabulEdilen2.Kod;
                        HesapAdi = kabulEdilen2.Adi;
                    }
                    catch { }

                    decimal binekAracGk = 0;

                    try
                    {
                        // For lines flagged as passenger-vehicle expense on types 1 to 4, 30% of
                        // the goods debit and of the VAT debit move to a separate non-deductible
                        // amount. Example: goods 1000 and VAT 200 give binekAracGk 300 + 60 = 360
                        // and leave goods 700 and VAT 140. This runs before the goods and VAT rows
                        // are added, so those rows carry the reduced figures.
                        if (detay.BinekAracGiderleri == true)
                        {
                            if (belgem.Turu == 1 || belgem.Turu == 3 || belgem.Turu == 2 || belgem.Turu == 4)
                            {
                                binekAracGk = (AraToplam / 100 * 30) + (Borc / 100 * 30);

                                AraToplam = AraToplam / 100 * 70;
                                Borc = Borc / 100 * 70;
                            }
                        }
                    }
                    catch
                    {

                    }

                    // Goods row: types 1 to 5 fill Borc and types 6 to 10 fill Alacak; any other
                    // type value writes zeros.
                    hareketler.Add(new DocumentAccountingRow() { Id = detay.ID, Alacak = AraToplamAlacak, Borc = AraToplam, HesapId = HesapId, HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = malzemeadi, KalemTuru = 0, Tipi = "Mal/Hizmet", DovizTuru = detay.DovizTuru, DovizTutari = dovizTutar, MasrafMerkeziId = detay.MasrafMerkeziId, ProjeKoduId = detay.ProjeId });

                    // Clears the account fields so that the next row starts blank when its own
                    // account is missing.
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";

                    // A positive YatirimTesvikKdvsi on the document suppresses the VAT or
                    // withheld-VAT row for every line; an empty value counts as zero and keeps the
                    // row.
                    TevkifatAcik = 0;
                    try
                    {
                        TevkifatAcik = belgem.YatirimTesvikKdvsi.Value;

                    }
                    catch
                    { }

                    if (TevkifatAcik <= 0)
                    {

                        // Types 7, 8 and 9, and type 2 (whose VAT amounts are always zero at this
                        // point), write a "Tevkifat Kdv" row to the withheld-VAT account when the
                        // line has withholding, and a plain VAT row otherwise. Every other type
                        // writes the plain VAT row.
                        if ((belgem.Turu == 2 && Borc == 0 && Alacak == 0) || belgem.Turu == 7 || belgem.Turu == 9 || belgem.Turu == 8)
                        {
                            if (TevkifatTutari > 0)
                            {
                                if (tevfikatkdv != null)
                                    HesapId = tevfikatkdv.Id;

                                var tevkifatKdvHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == HesapId).FirstOrDefault();

                                try
                                {
                                    HesapKodu = tevkifatKdvHesabi.Kod;
                                    HesapAdi = tevkifatKdvHesabi.Adi;
                                }
                                catch { }

                                // The foreign amount of both VAT row kinds is the line's foreign
                                // VAT, not its foreign net amount.
                                hareketler.Add(new DocumentAccountingRow() { Id = detay.ID, Alacak = Alacak, Borc = Borc, HesapId = HesapId, HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = malzemeadi, KalemTuru = 5, Tipi = "Tevkifat Kdv", DovizTuru = detay.DovizTuru, DovizTutari = dovizKdv, MasrafMerkeziId = detay.MasrafMerkeziId, ProjeKoduId = detay.ProjeId });
                            }
                            else
                            {
                                if (kdvHesabi != null)
                                    HesapId = kdvHesabi.Id;

                                try
                                {
                                    HesapKodu = kdvHesabi.Kod;
                                    HesapAdi = kdvHesabi.Adi;
                                }
                                catch { }

                                hareketler.Add(new DocumentAccountingRow() { Id = detay.ID, Alacak = Alacak, Borc = Borc, HesapId = HesapId, HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = malzemeadi, KalemTuru = 1, Tipi = "Kdv", DovizTuru = detay.DovizTuru, DovizTutari = dovizKdv, MasrafMerkeziId = detay.MasrafMerkeziId, ProjeKoduId = detay.ProjeId });

                            }
                        }
                        else
                        {
                            if (kdvHesabi != null)
                                HesapId = kdvHesabi.Id;

                            try
                            {
                                HesapKodu = kdvHesabi.Kod;
                                HesapAdi = kdvHesabi.Adi;
                            }
                            catch { }

                            hareketler.Add(new DocumentAccountingRow() { Id = detay.ID, Alacak = Alacak, Borc = Borc, HesapId = HesapId, HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = malzemeadi, KalemTuru = 1, Tipi = "Kdv", DovizTuru = detay.DovizTuru, DovizTutari = dovizKdv, MasrafMerkeziId = detay.MasrafMerkeziId, ProjeKoduId = detay.ProjeId });
                        }
                    }

                    // The withholding row is written only for types below 6, against the
                    // document's TevkifatHesapId account. Types 1, 3 and 4 credit the withheld
                    // amount, while types 2 and 5 leave both sides at zero.
                    if (TevkifatTutari > 0)
                    {
                        if (belgem.Turu < 6)
                        {
                            HesapId = 0;
                            HesapKodu = "";
                            HesapAdi = "";

                            var tevfikathesapgelir = erp.MuhasebeHesapPlani.Where(d => d.Id == belgem.TevkifatHesapId).FirstOrDefault();
                            if (tevfikathesapgelir != null)
                            {
                                HesapKodu = tevfikathesapgelir.Kod;
                                HesapAdi = tevfikathesapgelir.Adi;
                                HesapId = tevfikathesapgelir.Id;
                            }

                            hareketler.Add(new DocumentAccountingRow() { Id = detay.ID, Alacak = TevkifatHesaplatgelir, Borc = TevkifatHesapltek, HesapId = HesapId, HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = malzemeadi, KalemTuru = 5, Tipi = "Tevkifat", DovizTuru = detay.DovizTuru, DovizTutari = dovizKdv, MasrafMerkeziId = detay.MasrafMerkeziId, ProjeKoduId = detay.ProjeId });

                        }
                    }

                    // Debits the non-deductible vehicle share. The foreign amount divides by the
                    // line's DovizKuru: 360 at a rate of 20 gives 18.
                    if (binekAracGk > 0)
                    {
                        HesapId = 0;
                        HesapKodu = "";
                        HesapAdi = "";

                        if (binekAracKdvkar != null)
                            HesapId = binekAracKdvkar.Id;

                        var PersonelBinekAracMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(d => d.Id == HesapId).FirstOrDefault();
                        try
                        {
                            HesapKodu = PersonelBinekAracMuhasebeHesabi.Kod;
                            HesapAdi = PersonelBinekAracMuhasebeHesabi.Adi;
                        }
                        catch { }
                        hareketler.Add(new DocumentAccountingRow() { Id = detay.ID, Alacak = 0, Borc = binekAracGk, HesapId = HesapId, HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = malzemeadi, KalemTuru = 6, Tipi = "Kanunen Kabul Edilmeyen", DovizTuru = detay.DovizTuru, DovizTutari = binekAracGk / detay.DovizKuru.Value, MasrafMerkeziId = detay.MasrafMerkeziId, ProjeKoduId = detay.ProjeId });

                    }

                    // Additional-tax row: types 1, 3 and 4 debit it and types 6 to 9 credit it.
                    // Types 2, 5 and 10 write it with zero amounts, because their branches never
                    // set EkVergiBorc or EkVergiAlacak.
                    if (EkVergi > 0)
                    {
                        HesapId = 0;
                        HesapKodu = "";
                        HesapAdi = "";

                        if (ekVergiHesabi != null)
                            HesapId = ekVergiHesabi.Id;

                        var kanEdileCek = erp.MuhasebeHesapPlani.Where(d => d.Id == HesapId).FirstOrDefault();
                        try
                        {
                            HesapKodu = kanEdileCek.Kod;
                            HesapAdi = kanEdileCek.Adi;
                        }
                        catch { }
                        hareketler.Add(new DocumentAccountingRow() { Id = detay.ID, Alacak = EkVergiAlacak, Borc = EkVergiBorc, HesapId = HesapId, HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = malzemeadi, KalemTuru = 2, Tipi = "Ek Vergi", DovizTuru = detay.DovizTuru, DovizTutari = EkVergi / detay.DovizKuru.Value, MasrafMerkeziId = detay.MasrafMerkeziId, ProjeKoduId = detay.ProjeId });

                    }
                }

                // Document-level rows start here; the account fields and the description are
                // cleared so that per-line values do not leak into them.
                HesapId = 0;
                HesapKodu = "";
                HesapAdi = "";
                Muhasebekodu = "";
                Aciklama = "";


                // An account stored on the document takes precedence; only when it is missing is
                // one chosen from the flags below.
                var muhasebehesap = erp.MuhasebeHesapPlani
                    .Where(x => x.Id == belgem.MuhasebeHesabi)
                    .FirstOrDefault();


                string muhasebeTuru = "Cari Hesap";
                // The flags are tested in a fixed order: bank, staff, customer, cash, credit card,
                // POS. The first that applies supplies the account code and the description, and
                // muhasebeTuru names the choice; the customer case keeps the default label.
                if (muhasebehesap == null)
                {
                    if (belgem.Banka == true)
                    {
                        muhasebeTuru = "Banka Hesabı";


                        if (bankaHesap != null)
                        {
                            Muhasebekodu = bankaHesap.MuhasebeKoduNakit;
                            Aciklama = bankaHesap.HesapAdi + "," + bankaHesap.HesapKodu;
                        }

                    }
                    else if (belgem.Personel == true)
                    {
                        muhasebeTuru = "Personel Hesabı";

                        if (personel != null)
                        {
                            Muhasebekodu = personel.MuhasebeKodu;
                            Aciklama = personel.Adi + "," + personel.Kodu;
                        }


                    }
                    else if (cari != null)
                    {

                        Muhasebekodu = cari.MuhasebeKodu;
                        Aciklama = cari.Adi + "," + cari.Kodu;

                    }
                    else if (belgem.Pesin == true)
                    {
                        muhasebeTuru = "Kasa Hesabı";


                        KasaKarti kasakart = erp.KasaKartlari.Where(Belge => Belge.Id == belgem.KasaKartId).FirstOrDefault();
                        if (kasakart != null)
                        {
                            Muhasebekodu = kasakart.MuhasebeKodu;
                            Aciklama = kasakart.Adi + "," + kasakart.KasaKodu;
                        }
                    }
                    else if (belgem.PesinKart == true)
                    {
                        muhasebeTuru = "Kredi Kartı";

                        // For a card, the card record points to a bank account, whose cash account
                        // code is used.
                        KrediKartlari kartlari = erp.KrediKartlari.Where(Belge => Belge.Id == belgem.KrediKartID).FirstOrDefault();
                        if (kartlari != null)
                        {

                            var visa = erp.BankaHesaplari.Where(Belge => Belge.ID == kartlari.BankaHesapId).FirstOrDefault();
                            if (visa != null)
                            {
                                Muhasebekodu = visa.MuhasebeKoduNakit;
                                Aciklama = visa.HesapAdi + "," + visa.HesapKodu;
                            }
                        }
                    }
                    else if (belgem.PesinVisaPos == true)
                    {
                        muhasebeTuru = "Visa Pos";
                        // For a POS, the POS record points to a bank account, whose cash account
                        // code is used.
                        var visa = erp.VisaPoslar.Where(Belge => Belge.PosId == belgem.VisaPosId).FirstOrDefault();
                        if (visa != null)
                        {

                            var visaa = erp.BankaHesaplari.Where(Belge => Belge.ID == visa.BankaHesapId).FirstOrDefault();
                            if (visaa != null)
                            {
                                Muhasebekodu = visaa.MuhasebeKoduNakit;
                                Aciklama = visaa.HesapAdi + "," + visaa.HesapKodu;
                            }
                        }
                    }

                    // The chosen code is turned into an account record by matching Kod.
                    muhasebehesap = erp.MuhasebeHesapPlani.Where(Muhasebe => Muhasebe.Kod == Muhasebekodu).FirstOrDefault();
                }

                if (muhasebehesap != null)
                {
                    HesapId = muhasebehesap.Id;
                    HesapAdi = muhasebehesap.Adi;
                    HesapKodu = muhasebehesap.Kod;
                }



                // Export-registered VAT and the rounding amount both count as zero when empty.
                decimal ihrackkayit = 0;
                try
                {
                    ihrackkayit = belgem.IhracKayitliKdv.Value;
                }
                catch
                {


                }


                decimal yuvarlamatutari = 0;

                try
                {
                    yuvarlamatutari = belgem.YuvarlamaTutari.Value;
                }
                catch
                {


                }



                decimal borc = 0;
                decimal alacak = 0;

                // Types above 5 debit the counterparty and the rest credit it, each with the grand
                // total less export-registered VAT: GenelToplam 1180 with IhracKayitliKdv 180
                // gives 1000.
                if (belgem.Turu > 5)
                {
                    alacak = 0;
                    borc = belgem.GenelToplam.Value - ihrackkayit;
                }
                else
                {
                    alacak = belgem.GenelToplam.Value - ihrackkayit;
                    borc = 0;
                }


                // The currency code starts as TRY; when no currency row matches, the null
                // dereference is caught and TRY is kept.
                string currency = "TRY";
                try
                {
                    currency = erp.Dovizturleri
                        .Where(d => d.DovizTuruId == belgem.DovizTuruId)
                        .FirstOrDefault().MerkezBankasıKodu;
                }
                catch { }


                // Foreign total of the document; an empty DovizGenelToplam falls back to
                // GenelToplam.
                decimal dövizAraToplambeKdv = 0;

                try
                {
                    dövizAraToplambeKdv = belgem.DovizGenelToplam.Value;
                }
                catch
                {
                    dövizAraToplambeKdv = belgem.GenelToplam.Value;
                }





                // Company deduction rows are written only when company settings exist, and they
                // come before the counterparty row. Types 2 and 5 pass their amount in the second
                // amount argument and type 10 in the first; empty amounts become 0.
                if (company != null)
                { if (belgem.Turu == 2)
                    {
                        SirketKesintiSatiriEkle(hareketler, erp, belgem, "Gelir Vergisi Stopajı", company.MustahsilMakbuzuStopajHesapKodu, 0m, belgem.GvStopajTutari ?? 0m, currency);
                        SirketKesintiSatiriEkle(hareketler, erp, belgem, "Mera Fonu", company.MustahsilMakbuzuMeraFonuHesapKodu, 0m, belgem.MeraFonuTutari ?? 0m, currency);
                        SirketKesintiSatiriEkle(hareketler, erp, belgem, "Borsa Tescil", company.MustahsilMakbuzuBorsaTescilHesapKodu, 0m, belgem.BorsaTescilUcretTutari ?? 0m, currency);
                        SirketKesintiSatiriEkle(hareketler, erp, belgem, "SGK Prim Kesintisi", company.MustahsilMakbuzuSgkPrimHesapKodu, 0m, belgem.SgkPrimKesintisiTutari ?? 0m, currency);
                    }
                    else if (belgem.Turu == 5)
                    {
                        SirketKesintiSatiriEkle(hareketler, erp, belgem, "Gelir Vergisi Stopajı", company.SerbestMeslekMakbuzuStopajHesapKodu, 0m, belgem.GvStopajTutari ?? 0m, currency);
                    }
                    else if (belgem.Turu == 10)
                    {
                        SirketKesintiSatiriEkle(hareketler, erp, belgem, "Gelir Vergisi Stopajı", company.KesilenSerbestMeslekMakbuzuStopajHesapKodu, belgem.GvStopajTutari ?? 0m, 0m, currency);
                    }
                }

                // Counterparty row, KalemTuru 3: it is keyed by the document id, has no cost
                // centre or project, and its foreign amount is the document's foreign total.
                hareketler.Add(new DocumentAccountingRow()
                {
                    HesapKodu = HesapKodu,
                    HesapAdi = HesapAdi,
                    Aciklama = faturaturu + " " + Aciklama,
                    Alacak = alacak,
                    Borc = borc,
                    DovizTuru = currency,
                    DovizTutari = dövizAraToplambeKdv,
                    HesapId = HesapId,
                    Id = belgem.BelgeId,
                    KalemTuru = 3,
                    Tipi = muhasebeTuru,
                    MasrafMerkeziId = 0,
                    ProjeKoduId = 0
                });



                // Rounding posting counts as on unless company settings exist and turn it off.
                var yuvarlamaAktif = true;
                try
                {
                    if (company != null && company.YuvarlamaMuhasebelestirilsin == false)
                    {
                        yuvarlamaAktif = false;
                    }
                }
                catch
                {
                }

                // A rounding row is written when the amount exceeds 0.01 in size or, with rounding
                // posting off, for any non-zero amount. Example: 0.005 with the setting on adds
                // nothing; with the setting off, it adds a row.
                bool yuvarlamaAnlasmaVarMi = Math.Abs(yuvarlamatutari) > 0.01M;
                if ((!yuvarlamaAktif && yuvarlamatutari != 0) || yuvarlamaAnlasmaVarMi)
                {
                    decimal yuvarlamaBorc;
                    decimal yuvarlamaAlacak;

                    yuvarlamaBorc = 0;
                    yuvarlamaAlacak = 0;

                    // Side of the rounding row: for types above 5 a positive amount is credited
                    // and a negative one debited, and for the other types it is the reverse.
                    // Example: type 1 with 0.50 debits 0.50.
                    if (belgem.Turu > 5)
                    {
                        if (yuvarlamatutari > 0)
                        {
                            yuvarlamaAlacak = yuvarlamatutari;
                        }
                        else
                        {
                            yuvarlamaBorc = Math.Abs(yuvarlamatutari);
                        }
                    }
                    else
                    {
                        if (yuvarlamatutari > 0)
                            yuvarlamaBorc = yuvarlamatutari;
                        else
                            yuvarlamaAlacak = Math.Abs(yuvarlamatutari);
                    }

                    // Without company settings the null dereference is caught and both codes stay
                    // empty.
                    string farkKodu = "";
                    string alacakFarkKodu = "";
                    try
                    {
                        farkKodu = company.MuhasebelestirmeYuvarlamaFarkHesabiBorc;
                        alacakFarkKodu = company.MuhasebelestirmeYuvarlamaFarkHesabiAlacak;
                    }
                    catch
                    {
                    }

                    // A credited rounding amount uses the credit-difference code and a debited one
                    // the debit code. For amounts of 0.01 or less, a blank choice falls back to
                    // whichever of the two codes is set.
                    string yuvarlamaKodu = yuvarlamaAlacak > 0 ? alacakFarkKodu : farkKodu;

                    if (!yuvarlamaAnlasmaVarMi && string.IsNullOrWhiteSpace(yuvarlamaKodu))
                    {
                        yuvarlamaKodu = string.IsNullOrWhiteSpace(farkKodu) ? alacakFarkKodu : farkKodu;
                    }

                    if (!string.IsNullOrWhiteSpace(yuvarlamaKodu))
                    {
                        yuvarlamaKodu = yuvarlamaKodu.Trim();
                    }

                    MuhasebeHesapPlani farkHesabi = erp.MuhasebeHesapPlani
                        .Where(x => x.Kod == yuvarlamaKodu)
                        .FirstOrDefault();

                    // An account that HasChildren reports as having sub-accounts is dropped; the
                    // row then keeps the raw code, with no name and HesapId 0.
                    if (farkHesabi != null && HasChildren(erp, farkHesabi.Kod))
                    {
                        farkHesabi = null;
                    }

                    // Amounts over 0.01 are labelled as a loss when debited and a gain when
                    // credited; smaller ones keep the generic label.
                    string yuvarlamaTuru = "Yuvarlama Farkı";
                    if (yuvarlamaAnlasmaVarMi)
                    {
                        yuvarlamaTuru = yuvarlamaBorc > 0 ? "Yuvarlama Zararı" : "Yuvarlama Karı";
                    }

                    hareketler.Add(new DocumentAccountingRow()
                    {
                        HesapKodu = farkHesabi != null ? farkHesabi.Kod : yuvarlamaKodu,
                        HesapAdi = farkHesabi != null ? farkHesabi.Adi : "",
                        Aciklama = yuvarlamaTuru,
                        Alacak = yuvarlamaAlacak,
                        Borc = yuvarlamaBorc,
                        DovizTuru = currency,
                        DovizTutari = yuvarlamatutari,
                        HesapId = farkHesabi != null ? farkHesabi.Id : 0,
                        Id = belgem.BelgeId,
                        KalemTuru = 5,
                        Tipi = yuvarlamaTuru,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = 0
                    });
                }




                // Export-registered VAT row, debited with the document's IhracKayitliKdv against
                // the account named by the document. With GenelToplam 1180, of which 180 is
                // export-registered VAT, the counterparty shows 1000 and this row 180.
                if (belgem.IhracKayitli == true)
                {
                    MuhasebeHesapPlani dektAlt = erp.MuhasebeHesapPlani
                         .Where(Belge => Belge.Id == belgem.IhracKayitliKdvMuhasebeKoduId).FirstOrDefault();
                    if (dektAlt == null)
                        dektAlt = erp.MuhasebeHesapPlani
                         .Where(Belge => Belge.Id == belgem.IhracKayitliKdvMuhasebeKoduId).FirstOrDefault();

                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";

                    if (dektAlt != null)
                    {
                        HesapId = dektAlt.Id;
                        HesapAdi = dektAlt.Adi;
                        HesapKodu = dektAlt.Kod;
                    }



                    hareketler.Add(new DocumentAccountingRow() { HesapKodu = HesapKodu, HesapAdi = HesapAdi, Aciklama = "İhrac Kayıtlı Kdv", Alacak = 0, Borc = (decimal)belgem.IhracKayitliKdv, DovizTuru = currency, DovizTutari = dövizAraToplambeKdv, HesapId = HesapId, Id = belgem.BelgeId, KalemTuru = 4, Tipi = "İhraç Kayıtlı Kdv", MasrafMerkeziId = 0, ProjeKoduId = 0 });

                }


                // The finished list holds the per-line rows first, then the deduction,
                // counterparty, rounding and export rows, in that order.
                return hareketler;

            }

            return new List<DocumentAccountingRow>();
        }
    }
}
