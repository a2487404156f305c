/*
 * Builds the posting rows for one cheque and note bordro: it loads the CekSenetBordrolari record
 * by ID, returns an empty list when that record is marked Muhasebelesti, and otherwise walks the
 * bordro's CekSenetHareketleri movements. For each movement it loads the customer, the banks, the
 * cheque or note and the currency, then works out a local amount and a currency amount.
 * belgem.Turu and belgem.IslemBordroTuru then pick at most one case. Each case resolves two
 * MuhasebeHesapPlani accounts through fallback chains and adds a balancing pair of
 * DocumentAccountingRow entries. The account and text variables are shared between rows, and a
 * last pass sets each row's DovizTuru and DovizKuru.
 */
namespace BrivoVel.Application.AccountingCodes;

public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Gelenbelgeıd is the bordro ID. In each pair, the first row is the customer or bank side
    /// (KalemTuru 1 or 4) and the second is the cheque or note side (KalemTuru 0 or 3). Pairs
    /// follow the order in which the movements are enumerated. A movement whose kind and operation
    /// match no case adds no rows, so a bordro of a kind not handled below yields an empty list.
    /// </summary>
    internal List<DocumentAccountingRow> Cheque(int Gelenbelgeıd)
    {
        // FirstOrDefault gives null when no bordro has this ID. The Muhasebelesti check reads the
        // result straight away, so the ID is expected to exist.
        var belgem = erp.CekSenetBordrolari.Where(bordro => bordro.ID == Gelenbelgeıd).FirstOrDefault();

        // Muhasebelesti is compared with true, so both null and false go on to build rows; only an
        // explicit true stops here.
        if (belgem.Muhasebelesti== true)
        {
            // A new empty list is returned, not null, so a caller can iterate the result for an
            // already posted bordro without a special case.
            var bosmuh = new List<DocumentAccountingRow>();

            return bosmuh;
        }
        // The Where is not run here. The movements are read when the foreach below enumerates
        // them, and each movement whose BordroId equals the bordro's ID is posted.
        var bordro = erp.CekSenetHareketleri.Where(b => b.BordroId == belgem.ID);
        // banka is the bordro-level bank from belgem.BankaId. Kind 3 operation 3, kind 4 operation
        // 1 and kind 13 operations 3, 5, 6 and 8 take bank codes from it. banka2, inside the loop,
        // is each movement's own bank.
        var banka = erp.BankaHesaplari.Where(bank => bank.ID == belgem.BankaId).FirstOrDefault();
        // muhasebe gathers every row in posting order. The currency pass at the end edits these
        // same row objects before the list is returned.
        var muhasebe = new List<DocumentAccountingRow>();



        // Hesapid, Hesapkodu and Hesapadi hold the account of the row being built. They are reset
        // to 0 and empty text before each account is read, so a missing account leaves the row
        // blank instead of repeating the previous row's account.
        int Hesapid; string Hesapkodu; string Hesapadi;


        Hesapid = 0; Hesapkodu = ""; Hesapadi = "";
        // belgem.Turu.Value throws InvalidOperationException when the bordro kind is null, so a
        // kind must be set before any movement is read.
        var belgeAciklama = CekSenetBordro_Turu_SozelGetir(belgem.Turu.Value);
        // Kinds 1 and 2 set this text afresh for each movement. The other kinds append to it,
        // starting from an empty text for each movement.
        var satirAciklama = "";
        // Each pass works on one movement and adds at most one pair of rows. Only the shared
        // account variables carry over between passes, and every case resets them before use.
        foreach (var bordrohareket in bordro)
        {
            // Clearing the text here keeps one movement's description out of the next. Without it,
            // the kinds that append would pile every earlier movement's text onto later rows.
            satirAciklama = "";
            // customer is null when no Cari record has the movement's CariId. The cases that read
            // customer.MuhasebeKodu, Adi or Kodu expect a match.
            var customer = erp.Cariler.Where(cari => cari.CariId == bordrohareket.CariId).FirstOrDefault();
            // banka2 is the movement's own bank and is null when BankaId matches nothing. Kind 3
            // operation 4 later replaces it with the cheque's collection bank.
            var banka2 = erp.BankaHesaplari.Where(bank => bank.ID == bordrohareket.BankaId).FirstOrDefault();
            Cekler cek = null;
            Senetler senet = null;
            // Only one instrument is loaded. A Cek flag of true loads the cheque; false or null
            // loads the note; the other variable stays null. Cases that read cek.No or senet.No
            // therefore expect the flag to fit the bordro kind.
            if (bordrohareket.Cek == true)
                cek = erp.Cekler.Where(c => c.Id == bordrohareket.CekSenetId).FirstOrDefault();
            else
                senet = erp.Senetler.Where(c => c.Id == bordrohareket.CekSenetId).FirstOrDefault();

            // The currency number, amount and rate start at 1, 0 and 0. They then take the loaded
            // instrument's DovizTuru, DovizTutari and DovizKuru, and any null field keeps its
            // default.
            var dovizTurNo = 1;
            var hareketDovizTutari = 0M;
            var hareketDovizKuru = 0M;
            if (bordrohareket.Cek == true && cek != null)
            {
                // Null cheque fields keep the defaults, so a cheque without DovizTuru counts as
                // currency 1.
                dovizTurNo = cek.DovizTuru ?? 1;
                hareketDovizTutari = cek.DovizTutari ?? 0M;
                hareketDovizKuru = cek.DovizKuru ?? 0M;
            }
            else if (senet != null)
            {
                // The note branch runs when the cheque branch is not taken and a note was loaded.
                // It fills the same three values.
                dovizTurNo = senet.DovizTuru ?? 1;
                hareketDovizTutari = senet.DovizTutari ?? 0M;
                hareketDovizKuru = senet.DovizKuru ?? 0M;
            }

            // The movement's own currency number overrides the instrument's when it is above 1;
            // with neither, currency 1 is used.
            if (bordrohareket.DovizTuru != null && bordrohareket.DovizTuru > 1)
                dovizTurNo = bordrohareket.DovizTuru.Value;
            // The currency record is matched on DovizTuru, and its MerkezBankasıKodu becomes the
            // currency text of the rows.
            var dovizturu2 = erp.Dovizturleri.Where(dov => dov.DovizTuru == dovizTurNo).FirstOrDefault();
            // With no matching record, a placeholder is built so the rows can still be written.
            // Currency 1 gives "TRY" and any other number gives its digits, for example 2 gives
            // "2".
            if (dovizturu2 == null)
            {
                dovizturu2 = new Dovizturleri();
                // Only MerkezBankasıKodu is filled on the placeholder, and it is the one field of
                // this object that the rows read.
                dovizturu2.MerkezBankasıKodu = dovizTurNo == 1 ? "TRY" : dovizTurNo.ToString();
            }
            var dovizTutari = 0M;
            try
            {
                // If this cast throws, the catch leaves 0, which the next check treats as no
                // movement amount.
                dovizTutari = (Decimal)(bordrohareket.DovizTutari);
            }
            catch { }
            // A zero or negative movement amount falls back to the instrument's DovizTutari.
            if (dovizTutari <= 0)
                dovizTutari = hareketDovizTutari;

            // localAmount is the movement's Tutar. When that is null, zero or negative, the
            // instrument's Tutar is used, and 0 when neither exists. For example, Tutar null and
            // cek.Tutar 1500 give 1500. This one value goes into the Borc or Alacak column of both
            // rows of the pair.
            var localAmount = bordrohareket.Tutar ?? 0M;
            if (localAmount <= 0)
                localAmount = (cek != null ? cek.Tutar : senet != null ? senet.Tutar : 0M) ?? 0M;

            // When the instrument gives no rate, it is derived from the two amounts: a local 3000
            // over a currency amount of 100 gives 30.
            if (hareketDovizKuru <= 0 && dovizTutari > 0 && localAmount > 0)
                hareketDovizKuru = localAmount / dovizTutari;
            // When no currency amount is known but a rate is, the amount is derived: a local 3000
            // at rate 30 gives 100. This runs only while dovizTutari is still 0 or below, so the
            // rate used here is the instrument's own.
            if (dovizTutari <= 0 && hareketDovizKuru > 0 && localAmount > 0)
                dovizTutari = localAmount / hareketDovizKuru;
            // A currency number of 1 or below with no rate gets rate 1.
            if (dovizTurNo <= 1 && hareketDovizKuru <= 0)
                hareketDovizKuru = 1m;

            // Kinds 1 and 2 post between the customer and a cheque account; (Turu ?? 0) lets a
            // null kind fall through to the later checks. The customer row is on Borc for kind 2
            // and on Alacak for kind 1, and the cheque row takes the other column, so each pair
            // balances on localAmount.
            if ((belgem.Turu ?? 0) == 1 || (belgem.Turu ?? 0) == 2)
            {
                var carimuhasebekodu = customer.MuhasebeKodu;
                // kartvesiraadi joins the customer's Adi and Kodu with a comma: Adi A and Kodu K
                // give "A,K". It is appended to the row text below.
                var kartvesiraadi = customer.Adi + "," + customer.Kodu;
                // Customer account precedence is the movement's MuhasebeHesapId2, then the
                // customer's MuhasebeKodu. Every chart lookup is restricted to company.SirketKodu.
                var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                if (muhasebeid == null)
                    muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                // cekkodu is the cheque-side account. It starts from the movement's
                // MuhasebeHesapId, and every fallback below runs only while it is still null.
                var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                // Kind 2 splits on CekSenetTuru. Value 2 takes the issued-cheque chain, and every
                // other value, null included, takes the received-cheque chain.
                if (belgem.Turu == 2)
                {
                    // CekSenetTuru 2 within kind 2 uses the issued-cheque chain: the movement
                    // bank's MuhasebeKoduKesilenCek, then OzelBaglantiKoduGetirCekSenet with code
                    // 3, then company.VerilenCeklerMuhasebeHesabi.
                    if (bordrohareket.CekSenetTuru == 2)
                    {
                        satirAciklama = "Borç Çeki Çıkış Bordrosu";
                        // The bank step runs only when the movement has a bank and its
                        // MuhasebeHesapId found no account. A null banka2 skips straight to the
                        // code 3 lookup.
                        if (banka2 != null && cekkodu == null)
                            cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, banka2.MuhasebeKoduKesilenCek, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (cekkodu == null)
                        {
                            var gelenkod = 3;
                            // The arguments are the bordro date, which must have a value here, and
                            // the cheque's DovizTuru and ProjeId, with null mapped to 1 and 0.
                            cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                        }

                        // The company setting is the last step. If it also finds nothing, cekkodu
                        // stays null and the cheque row is written with HesapId 0.
                        if (cekkodu == null)
                            cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    else
                    {
                        // Other cheques use OzelBaglantiKoduGetirCekSenet with code 1, then
                        // company.AlinanCeklerMuhasebeHesabi; kind 1 below uses the same chain.
                        satirAciklama = "Müşteri Çeki Ciro Çıkış (Borç) Bordrosu";
                        // This guard tests only the movement's MuhasebeHesapId result, because no
                        // bank step comes before it in this branch.
                        if (cekkodu == null)
                        {
                            var gelenkod = 1;
                            cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                        }
                        if (cekkodu == null)
                            cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                }
                else
                {
                    // CekSenetTuru is not consulted for kind 1, so every movement of a kind 1
                    // bordro gets the same text and the same chain.
                    satirAciklama = "Müşteri Çeki Giriş Bordrosu";
                    if (cekkodu == null)
                    {
                        var gelenkod = 1;
                        cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }
                    if (cekkodu == null)
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                }
                // With the text "Müşteri Çeki Giriş Bordrosu", Adi A and Kodu K, the stored text
                // becomes "Müşteri Çeki Giriş Bordrosu A,K".
                satirAciklama = satirAciklama + " " + kartvesiraadi;


                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                // Borc and Alacak start at 0, and the kind checks below put localAmount in one of
                // them.
                Decimal Borc = 0; decimal Alacak = 0;

                // The customer row gets Borc for kind 2 and Alacak for kind 1. This block is
                // entered only for those two kinds, so one of the branches always applies.
                if (belgem.Turu == 2)
                {
                    Borc = localAmount; Alacak = 0;
                }
                else if (belgem.Turu == 1)
                {
                    Borc = 0; Alacak = localAmount;
                }

                // If muhasebeid is null, reading Id throws and the catch keeps the reset values.
                // The row is still added, with HesapId 0 and empty HesapKodu and HesapAdi.
                try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                catch { }

                // Row Id is the movement Id converted to int, so both rows of a pair share it.
                // ProjeKoduId comes from the movement, and MasrafMerkeziId is 0 in every row this
                // method builds.
                muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacak, Borc = Borc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                // This reset comes before the second account, so a missing cekkodu yields a blank
                // row instead of the customer account.
                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                Borc = 0; Alacak = 0;
                try
                {
                    Hesapid = cekkodu.Id;
                    Hesapkodu = cekkodu.Kod;
                    Hesapadi = cekkodu.Adi;
                }
                catch { }
                // The cheque row takes the column the customer row left empty: Alacak for kind 2,
                // Borc for kind 1. With localAmount 1500 and kind 1, the pair is customer Alacak
                // 1500 and cheque Borc 1500.
                if (belgem.Turu == 2)
                {
                    Borc = 0; Alacak = localAmount;
                }
                else if (belgem.Turu == 1)
                {
                    Borc = localAmount; Alacak = 0;
                }


                // KalemTuru 0 and Tipi "Çek" mark the cheque side. It uses the same currency text
                // and currency amount as the customer row.
                muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacak, Borc = Borc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Çek", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
            }

            // Kind 3 works on cheques and branches on IslemBordroTuru 2, 3, 4, 6 and 7. The checks
            // are separate ifs but test different values, so at most one runs, and other operation
            // values add no rows. satirAciklama is empty on entry, so each text here begins with a
            // single space.
            if (belgem.Turu == 3)
            {
                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                // Borcc and Alacakk are shared by the operation branches of this kind and are
                // reset before each row.
                decimal Borcc = 0; decimal Alacakk = 0;


                // Operation 2 takes the customer account from MuhasebeHesapId2, then from the
                // customer's MuhasebeKodu. It puts the customer row on Borc and the cheque row on
                // Alacak.
                if (belgem.IslemBordroTuru == 2)
                {
                    var carimuhasebekodu = customer.MuhasebeKodu;
                    // The text reads cek.No directly, so a cheque must have been loaded for this
                    // movement.
                    var kartvesiraadi = customer.Adi + "," + customer.Kodu + " Cari Hesabına " + cek.No + " Çekin İadesi ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // cekkodu follows the received-cheque chain: the movement's MuhasebeHesapId,
                    // then code 1, then company.AlinanCeklerMuhasebeHesabi. Operations 3, 6 and 7
                    // of this kind use the same chain.
                    var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (cekkodu == null)
                    {
                        var gelenkod = 1;
                        cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }

                    if (cekkodu == null)
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // Because satirAciklama is empty for kind 3, the text is a space followed by
                    // the customer, the cheque number and the fixed return wording.
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = cekkodu.Id;
                        Hesapkodu = cekkodu.Kod;
                        Hesapadi = cekkodu.Adi;
                    }
                    catch { }



                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Çek", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }


                // Operation 3 uses the bordro bank banka, not the movement's bank. The first row
                // (KalemTuru 4, Tipi "Banka") goes to MuhasebeHesapId2 or else to
                // banka.MuhasebeKoduCek and is on Borc. The cheque row goes to the received-cheque
                // chain and is on Alacak.
                if (belgem.IslemBordroTuru == 3)
                {
                    var bankamuhasebe = banka.MuhasebeKoduCek;
                    // banka is read without a null check here, so operation 3 expects the bordro
                    // to name a bank that exists.
                    var kartvesiraadi = banka.HesapAdi + ",Hesabına " + cek.No + " Çekin Tahsile Çıkışı ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (cekkodu == null)
                    {
                        var gelenkod = 1;
                        cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }

                    if (cekkodu == null)
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = cekkodu.Id;
                        Hesapkodu = cekkodu.Kod;
                        Hesapadi = cekkodu.Adi;
                    }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Çek", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }


                // Operation 4 replaces banka2 with the bank named by
                // cek.TahsileCikilanBankaHesapId, so the movement's own BankaId plays no part in
                // this case.
                if (belgem.IslemBordroTuru == 4)
                {
                    banka2 = erp.BankaHesaplari.Where(bank => bank.ID == cek.TahsileCikilanBankaHesapId).FirstOrDefault();
                    var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The cheque account falls back to that bank's MuhasebeKoduCek only when the
                    // bank exists. If the bank is missing, or its code matches nothing, cekkodu
                    // stays null and the cheque row gets HesapId 0.
                    if (cekkodu == null && banka2 != null)
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, banka2.MuhasebeKoduCek, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var kartvesiraadi = "";
                    // If banka2 is null, the concatenation throws and kartvesiraadi stays empty,
                    // so the row text is then just a single space.
                    try
                    {
                        kartvesiraadi = banka2.HesapAdi + ",Hesabına " + cek.No + " Çekin Bankada Tahsili ";
                    }
                    catch { }
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The bank row falls back to the bank's MuhasebeKoduNakit, again only when the
                    // bank exists.
                    if (muhasebeid == null && banka2 != null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, banka2.MuhasebeKoduNakit, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    // The bank row is on Borc and the cheque row on Alacak. The cheque row's Tipi
                    // "Çek Banka Tahsil Hesabı" sets this case apart from the others.
                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = cekkodu.Id;
                        Hesapkodu = cekkodu.Kod;
                        Hesapadi = cekkodu.Adi;
                    }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Çek Banka Tahsil Hesabı", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });


                }

                // Operation 6 reverses the sides of operation 3: the bank row is on Alacak and the
                // cheque row on Borc. Its bank code comes from the movement bank banka2, read
                // inside a try so that a missing bank leaves an empty code.
                if (belgem.IslemBordroTuru == 6)
                {
                    // tepeparabirimi starts as "TRY" and takes the currency code. Both rows of
                    // this case use it as their DovizTuru.
                    var tepeparabirimi = "TRY";
                    try
                    {
                        tepeparabirimi = dovizturu2.MerkezBankasıKodu;
                    }
                    catch { }
                    var bankamuhasebe = "";
                    try
                    {
                        bankamuhasebe = banka2.MuhasebeKoduCek;
                    }
                    catch { }
                    // The text first leaves out the bank name. It is rebuilt with banka2.HesapAdi
                    // only if that read succeeds.
                    var kartvesiraadi = cek.No + " Çekin Tahsile Çıkışı ";
                    try
                    {
                        kartvesiraadi = banka2.HesapAdi + ",Hesabına " + cek.No + " Çekin Tahsile Çıkışı ";
                    }
                    catch { }
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (cekkodu == null)
                    {
                        var gelenkod = 1;
                        cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }

                    if (cekkodu == null)
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }
                    // The bank row is on Alacak, and the cheque row below is on Borc.
                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = tepeparabirimi, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = cekkodu.Id;
                        Hesapkodu = cekkodu.Kod;
                        Hesapadi = cekkodu.Adi;
                    }
                    catch { }
                    Borcc = localAmount; Alacakk = 0;
                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = tepeparabirimi, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Çek", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                }

                // Operation 7 reverses operation 2: the customer row is on Alacak and the cheque
                // row on Borc, with the same received-cheque chain for the cheque account.
                if (belgem.IslemBordroTuru == 7)
                {
                    var carimuhasebekodu = customer.MuhasebeKodu;
                    var kartvesiraadi = customer.Adi + "," + customer.Kodu + " Cari Hesabından " + cek.No + " Numaralı Ciro Çekin İadesi ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (cekkodu == null)
                    {
                        var gelenkod = 1;
                        cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }

                    if (cekkodu == null)
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = cekkodu.Id;
                        Hesapkodu = cekkodu.Kod;
                        Hesapadi = cekkodu.Adi;
                    }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Çek", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }
            }

            // Kind 4 handles operations 1 and 2. Both resolve the cheque account through code 3
            // and then the issued-cheque settings.
            if (belgem.Turu == 4)
            {
                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                decimal Borcc = 0; decimal Alacakk = 0;

                // Operation 1 takes the bank row's account from MuhasebeHesapId2, then from the
                // MuhasebeKoduNakit of the bordro bank banka. The bank row is on Alacak and the
                // cheque row on Borc.
                if (belgem.IslemBordroTuru == 1)
                {
                    var bankamuhasebe = "";
                    try
                    {
                        bankamuhasebe = banka.MuhasebeKoduNakit;
                    }
                    catch { }
                    var kartvesiraadi = banka.HesapAdi + ",Hesabından " + cek.No + " Çekin Ödenmesi ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The cheque account starts from the movement's MuhasebeHesapId, and code 3 is
                    // tried next. The issued-cheque steps below run only when both find nothing.
                    var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (cekkodu == null)
                    {
                        var gelenkod = 3;
                        cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }

                    // Here company.VerilenCeklerMuhasebeHesabi is looked up first. When
                    // cek.BankaId points to an existing bank, that bank's MuhasebeKoduKesilenCek
                    // lookup replaces the result, even when it finds nothing. The company setting
                    // is then looked up again if cekkodu is null. For example, if the bank is
                    // found but its code has no chart entry, cekkodu becomes null and the company
                    // account is used after all.
                    if (cekkodu == null)
                    {
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (cek.BankaId != null)
                        {
                            var cekinbankasi = erp.BankaHesaplari.Where(bank => bank.ID == cek.BankaId).FirstOrDefault();
                            if (cekinbankasi != null)
                            {
                                cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, cekinbankasi.MuhasebeKoduKesilenCek, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            }
                        }
                        if (cekkodu == null)
                            cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    // The bank row is on Alacak and the cheque row below is on Borc. With
                    // localAmount 800, the bank side gets Alacak 800 and the cheque side Borc 800.
                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = cekkodu.Id;
                        Hesapkodu = cekkodu.Kod;
                        Hesapadi = cekkodu.Adi;
                    }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Çek", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }

                // Operation 2 posts against the customer instead of a bank: the customer row is on
                // Alacak and the cheque row on Borc, with Tipi "Borç Çeki". The cheque account
                // uses the same chain as operation 1.
                if (belgem.IslemBordroTuru == 2)
                {
                    var carimuhasebekodu = customer.MuhasebeKodu;
                    var kartvesiraadi = customer.Adi + "," + customer.Kodu + " Cari Hesabına " + cek.No + " Çekin İadesi ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var cekkodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (cekkodu == null)
                    {
                        var gelenkod = 3;
                        cekkodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }

                    if (cekkodu == null)
                    {
                        cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (cek.BankaId != null)
                        {
                            var cekinbankasi = erp.BankaHesaplari.Where(bank => bank.ID == cek.BankaId).FirstOrDefault();
                            if (cekinbankasi != null)
                            {
                                cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, cekinbankasi.MuhasebeKoduKesilenCek, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            }
                        }
                        if (cekkodu == null)
                            cekkodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = cekkodu.Id;
                        Hesapkodu = cekkodu.Kod;
                        Hesapadi = cekkodu.Adi;
                    }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Borç Çeki", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }
            }

            // Kinds 11 and 12 post between the customer and a note account. Kind 12 puts the
            // customer on Borc and the note on Alacak; kind 11 does the reverse.
            if (belgem.Turu == 12 || belgem.Turu == 11)
            {
                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                decimal Borcc = 0; decimal Alacakk = 0;

                // Both kinds take the customer account from MuhasebeHesapId2 and then from the
                // customer's MuhasebeKodu, as kinds 1 and 2 do.
                var carimuhasebekodu = customer.MuhasebeKodu;
                var kartvesiraadi = customer.Adi + "," + customer.Kodu;
                var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                if (muhasebeid == null)
                    muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                // The note account is the movement's MuhasebeHesapId. The code-based fallbacks
                // below run only for kind 12, so a kind 11 movement whose MuhasebeHesapId finds
                // nothing gets a note row with HesapId 0.
                var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                if (senedinmuhaasebekodu == null)
                {
                    if (belgem.Turu == 12)
                    {
                        // CekSenetTuru 2 uses code 4 and company.VerilenSenetlerMuhasebeHesabi; other
                        // notes use code 2 and company.AlinanSenetlerMuhasebeHesabi.
                        if (bordrohareket.CekSenetTuru == 2)
                        {
                            var gelenkod = 4;
                            // This reads senet.DovizTuru and senet.ProjeId, so a note must have
                            // been loaded for the movement.
                            senedinmuhaasebekodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, senet.DovizTuru ?? 1, senet.ProjeId ?? 0);
                            if (senedinmuhaasebekodu == null)
                                senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.VerilenSenetlerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        else
                        {
                            var gelenkod = 2;
                            senedinmuhaasebekodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, senet.DovizTuru ?? 1, senet.ProjeId ?? 0);
                            if (senedinmuhaasebekodu == null)
                                senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                    }

                }
                // The text is a space followed by the customer's Adi and Kodu, with no wording for
                // the kind.
                satirAciklama = satirAciklama + " " + kartvesiraadi;


                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                Borcc = 0; Alacakk = 0;
                try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                catch { }
                // Kind 12 puts the customer on Borc and kind 11 on Alacak. The note row below
                // takes the other column.
                if (belgem.Turu == 12)
                {
                    Borcc = localAmount; Alacakk = 0;

                }
                else if (belgem.Turu == 11)
                {
                    Borcc = 0; Alacakk = localAmount;
                }


                muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                Borcc = 0; Alacakk = 0;
                try
                {
                    Hesapid = senedinmuhaasebekodu.Id;
                    Hesapkodu = senedinmuhaasebekodu.Kod;
                    Hesapadi = senedinmuhaasebekodu.Adi;
                }
                catch { }
                if (belgem.Turu == 12)
                {
                    Borcc = 0; Alacakk = localAmount;
                }
                else if (belgem.Turu == 11)
                {
                    Borcc = localAmount; Alacakk = 0;
                }


                // The note side is KalemTuru 3 with Tipi "Senet".
                muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 3, Tipi = "Senet", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
            }


            // Kind 13 handles notes through operations 2 to 8, each in its own if. The values
            // differ, so at most one runs per movement. As with kind 3, the text starts from an
            // empty satirAciklama.
            if (belgem.Turu == 13)
            {
                Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                decimal Borcc = 0; decimal Alacakk = 0;


                // Operation 2 puts the customer row on Borc and the note row on Alacak. The note
                // account comes from MuhasebeHesapId, then code 2, then
                // company.AlinanSenetlerMuhasebeHesabi.
                if (belgem.IslemBordroTuru == 2)
                {
                    var carimuhasebekodu = customer.MuhasebeKodu;
                    // senet.No is read directly, so the movement must have loaded a note.
                    var kartvesiraadi = customer.Adi + "," + customer.Kodu + " Cari Hesabına " + senet.No + " Senedin İadesi ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (senedinmuhaasebekodu == null)
                    {
                        var gelenkod = 2;
                        senedinmuhaasebekodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, senet.DovizTuru ?? 1, senet.ProjeId ?? 0);
                    }

                    if (senedinmuhaasebekodu == null)
                        senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = senedinmuhaasebekodu.Id;
                        Hesapkodu = senedinmuhaasebekodu.Kod;
                        Hesapadi = senedinmuhaasebekodu.Adi;
                    }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 3, Tipi = "Senet", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }


                // Operation 3 uses the bordro bank banka and its MuhasebeKoduSenet for the bank
                // row on Borc. The note row is on Alacak and uses the same note chain as operation
                // 2.
                if (belgem.IslemBordroTuru == 3)
                {
                    var bankamuhasebe = banka.MuhasebeKoduSenet;
                    // banka is read without a null check, so this operation expects the bordro to
                    // name a bank that exists.
                    var kartvesiraadi = banka.HesapAdi + ",Hesabına " + senet.No + " Senedin Tahsile Çıkışı ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (senedinmuhaasebekodu == null)
                    {
                        var gelenkod = 2;
                        senedinmuhaasebekodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, senet.DovizTuru ?? 1, senet.ProjeId ?? 0);
                    }

                    if (senedinmuhaasebekodu == null)
                        senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = senedinmuhaasebekodu.Id;
                        Hesapkodu = senedinmuhaasebekodu.Kod;
                        Hesapadi = senedinmuhaasebekodu.Adi;
                    }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 3, Tipi = "Senet", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }


                // Operation 4 works from the movement's bank. Its MuhasebeKoduNakit account is
                // debited and, as the fallback for the second row, its MuhasebeKoduSenet account
                // is credited.
                if (belgem.IslemBordroTuru == 4)
                {
                    // These read banka2 directly, so for operation 4 the movement must name a bank
                    // that exists.
                    var bankamuhasebe = banka2.MuhasebeKoduNakit;
                    var bankatlhesabi = banka2.MuhasebeKoduSenet;
                    var kartvesiraadi = banka2.HesapAdi + ",Hesabına " + senet.No + " Senedin Bankada Tahsili ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // No code lookup is made here. When MuhasebeHesapId finds nothing, the note
                    // account falls back only to the bank's MuhasebeKoduSenet.
                    if (senedinmuhaasebekodu == null)
                        senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankatlhesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    // The bank row is on Borc and the note row on Alacak. The note row's Tipi
                    // "Senet Banka Tahsil Hesabı" sets this case apart.
                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = senedinmuhaasebekodu.Id;
                        Hesapkodu = senedinmuhaasebekodu.Kod;
                        Hesapadi = senedinmuhaasebekodu.Adi;
                    }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Senet Banka Tahsil Hesabı", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });


                }

                // Operation 5 credits the bank row and debits the note row. The note row goes to
                // company.KarsiliksizSenetlerMuhasebeHesabi unless the movement names an account.
                if (belgem.IslemBordroTuru == 5)
                {
                    // bankamuhasebe stays empty when banka is null, because reading
                    // MuhasebeKoduSenet then throws inside the try.
                    var bankamuhasebe = "";
                    try
                    {
                        bankamuhasebe = banka.MuhasebeKoduSenet;
                    }
                    catch { }
                    // The text starts with the note number and gets the movement bank's HesapAdi
                    // put in front only when banka2 exists.
                    var kartvesiraadi = senet.No + " Senedin Bankada Tahsil Edilemiyor Karşılıksız ";
                    try
                    {
                        kartvesiraadi = banka2.HesapAdi + ",Hesabına " + kartvesiraadi;
                    }
                    catch { }

                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The third fallback for the bank row is the bank the note was sent to for
                    // collection, found through senet.TahsileCikilanBankaHesapId, and that bank's
                    // MuhasebeKoduSenet. It runs only when that bank exists.
                    if (muhasebeid == null)
                    {
                        var bound = erp.BankaHesaplari.Where(bnk => bnk.ID == senet.TahsileCikilanBankaHesapId).FirstOrDefault();
                        if (bound != null)
                        {
                            muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bound.MuhasebeKoduSenet, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                    }

                    var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (senedinmuhaasebekodu == null)
                        senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.KarsiliksizSenetlerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;


                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    // With localAmount 2000, the bank row gets Alacak 2000 and the note row gets
                    // Borc 2000, with Tipi "Senet Karşılıksız Hesabı".
                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = senedinmuhaasebekodu.Id;
                        Hesapkodu = senedinmuhaasebekodu.Kod;
                        Hesapadi = senedinmuhaasebekodu.Adi;
                    }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Senet Karşılıksız Hesabı", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }


                // Operation 6 credits the bank row and debits the note account through the
                // received-notes chain: code 2, then company.AlinanSenetlerMuhasebeHesabi.
                if (belgem.IslemBordroTuru == 6)
                {
                    // As in operation 5, the bank code comes from the bordro bank banka inside a
                    // try. The movement bank banka2 only adds its HesapAdi to the text, and only
                    // when it exists.
                    var bankamuhasebe = "";
                    try
                    {
                        bankamuhasebe = banka.MuhasebeKoduSenet;
                    }
                    catch { }
                    var kartvesiraadi = senet.No + " Senedin Bankada Tahsilden Portföy İadesi ";
                    try
                    {
                        kartvesiraadi = banka2.HesapAdi + ",Hesabına " + kartvesiraadi;
                    }
                    catch { }

                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // When MuhasebeHesapId2 finds nothing, the bank row takes banka's
                    // MuhasebeKoduSenet. Unlike operation 5, there is no further step through the
                    // note's collection bank.
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (senedinmuhaasebekodu == null)
                    {
                        var gelenkod = 2;
                        senedinmuhaasebekodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, senet.DovizTuru ?? 1, senet.ProjeId ?? 0);
                    }

                    if (senedinmuhaasebekodu == null)
                        senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }
                    Borcc = 0; Alacakk = localAmount;
                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 4, Tipi = "Banka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = senedinmuhaasebekodu.Id;
                        Hesapkodu = senedinmuhaasebekodu.Kod;
                        Hesapadi = senedinmuhaasebekodu.Adi;
                    }
                    catch { }
                    Borcc = localAmount; Alacakk = 0;
                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Senet Pörtföy Hesabı", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }


                // Operation 7 puts the customer row on Alacak and the note row on Borc. The note
                // row is KalemTuru 0 here, not 3 as in operations 2, 3 and 8.
                if (belgem.IslemBordroTuru == 7)
                {
                    var carimuhasebekodu = customer.MuhasebeKodu;
                    var kartvesiraadi = customer.Adi + "," + customer.Kodu + " Cari Hesabından " + senet.No + " Numaralı Ciro Senedin İadesi ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The note account uses the received-notes chain: MuhasebeHesapId, then code
                    // 2, then company.AlinanSenetlerMuhasebeHesabi.
                    var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (senedinmuhaasebekodu == null)
                    {
                        var gelenkod = 2;
                        senedinmuhaasebekodu = OzelBaglantiKoduGetirCekSenet(gelenkod, belgem.Tarih.Value, senet.DovizTuru ?? 1, senet.ProjeId ?? 0);
                    }

                    if (senedinmuhaasebekodu == null)
                        senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    satirAciklama = satirAciklama + " " + kartvesiraadi;

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = senedinmuhaasebekodu.Id;
                        Hesapkodu = senedinmuhaasebekodu.Kod;
                        Hesapadi = senedinmuhaasebekodu.Adi;
                    }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 0, Tipi = "Senet", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }

                // Operation 8 puts the customer row on Borc and the note row on Alacak. The note
                // account chain is MuhasebeHesapId, then the bordro bank's MuhasebeKoduSenet, then
                // the MuhasebeKoduSenet of the bank from senet.TahsileCikilanBankaHesapId.
                if (belgem.IslemBordroTuru == 8)
                {
                    var carimuhasebekodu = customer.MuhasebeKodu;
                    var kartvesiraadi = customer.Adi + "," + customer.Kodu + " Cari Hesabına " + senet.No + " Senedin İadesi ";
                    var muhasebeid = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (muhasebeid == null)
                        muhasebeid = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carimuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // bankamuhasebe stays empty when banka is null, because the read then throws
                    // inside the try.
                    var bankamuhasebe = "";
                    try
                    {
                        bankamuhasebe = banka.MuhasebeKoduSenet;
                    }
                    catch { }
                    var senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => p.Id == bordrohareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (senedinmuhaasebekodu == null)
                        senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebe, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (senedinmuhaasebekodu == null)
                    {
                        var bound = erp.BankaHesaplari.Where(bnk => bnk.ID == senet.TahsileCikilanBankaHesapId).FirstOrDefault();
                        if (bound != null)
                        {
                            senedinmuhaasebekodu = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bound.MuhasebeKoduSenet, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                    }
                    satirAciklama = satirAciklama + " " + kartvesiraadi;

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try { Hesapid = muhasebeid.Id; Hesapkodu = muhasebeid.Kod; Hesapadi = muhasebeid.Adi; }
                    catch { }

                    Borcc = localAmount; Alacakk = 0;

                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 1, Tipi = "Cari", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });

                    Hesapid = 0; Hesapkodu = ""; Hesapadi = "";

                    Borcc = 0; Alacakk = 0;
                    try
                    {
                        Hesapid = senedinmuhaasebekodu.Id;
                        Hesapkodu = senedinmuhaasebekodu.Kod;
                        Hesapadi = senedinmuhaasebekodu.Adi;
                    }
                    catch { }

                    Borcc = 0; Alacakk = localAmount;

                    // The note side here is KalemTuru 3 with Tipi "Senet TahsilBanka".
                    muhasebe.Add(new DocumentAccountingRow() { HesapKodu = Hesapkodu, HesapAdi = Hesapadi, Aciklama = satirAciklama, Alacak = Alacakk, Borc = Borcc, DovizTuru = dovizturu2.MerkezBankasıKodu, DovizTutari = dovizTutari, HesapId = Hesapid, Id = Convert.ToInt32(bordrohareket.Id), KalemTuru = 3, Tipi = "Senet TahsilBanka", MasrafMerkeziId = 0, ProjeKoduId = bordrohareket.ProjeId });
                }
            }
        }

        // This pass runs after all movements are posted and sets the currency text and rate on
        // every row.
        foreach (var row in muhasebe)
        {
            // Blank or missing currency text becomes "TRY", so placeholder or empty
            // MerkezBankasıKodu values end up as local currency.
            if (string.IsNullOrWhiteSpace(row.DovizTuru))
                row.DovizTuru = "TRY";

            // rowNet is whichever column holds the amount: Borc when it is positive, else Alacak.
            // Each row built above has localAmount in one column and 0 in the other.
            var rowNet = row.Borc > 0 ? row.Borc : row.Alacak;
            // The comparison is on trimmed upper-case text, so " try " or "tl" also count as local
            // currency.
            var rowCurrency = (row.DovizTuru ?? "").Trim().ToUpperInvariant();
            if (rowCurrency == "TRY" || rowCurrency == "TL")
            {
                // A local currency row keeps a positive rate or gets 1, and the loop moves on
                // without deriving a rate.
                if (row.DovizKuru <= 0)
                    row.DovizKuru = 1m;
                continue;
            }

            // A foreign row gets rate = amount / currency amount: Borc 3000 with DovizTutari 100
            // gives DovizKuru 30. With no currency amount or no amount, a rate of zero or below
            // becomes 1 and a positive rate is kept.
            if (row.DovizTutari > 0 && rowNet > 0)
                row.DovizKuru = rowNet / row.DovizTutari;
            else if (row.DovizKuru <= 0)
                row.DovizKuru = 1m;
        }

        // The same list is returned. It is empty when no movement matched a case.
        return muhasebe;
    }

}
