/*
 * Resolves ledger accounts from link-code tables by retrying the lookup with progressively looser
 * match keys, maps numeric document type codes to Turkish display titles, and collects finance
 * posting plans in memory. PostFinance clears the shared financePlans list, loads settings and
 * dispatches by document kind to a kind-specific detail method. The MuhasebeFisiKaydet wrappers
 * route each captured voucher through CaptureFinance, which appends to financePlans.
 * PrepareFinanceLines checks the lines before any plan is stored: each account must belong to the
 * current company and debits and credits must balance. It then applies the optional merge and
 * zero-line filters. PostFinance returns a copy of whatever was captured and throws if nothing
 * was.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes;
#nullable disable
public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Returns null at once when MalzemeId is 0; otherwise looks up a link-code row through up to
    /// ten queries, each tried only when the earlier ones found nothing. Turu and Kdvorani must
    /// match exactly at every step. Customer group, material category and warehouse are relaxed to
    /// blank in turn. A final step also accepts ProjeId 0 with all three blank. Example: for group
    /// A, category K and warehouse 01, a row with group A, category K and a blank warehouse wins
    /// over a row with a blank group, category K and warehouse 01.
    /// </summary>
    private MuhasebeHesapPlani OzelBaglantiKoduGetir(int Turu, Decimal Kdvorani, string Ambarkodu, int MalzemeId, int CariId, int ProjeId)
    {
        if (MalzemeId == 0)
            return null;
        // A customer that is not found yields a blank group code, so it matches only rows whose
        // group column compares equal to an empty string.
        Cari cari1 = ((IEnumerable<Cari>) this.erp.Cariler).Where<Cari>((Func<Cari, bool>) (c => c.CariId == CariId)).FirstOrDefault<Cari>();
        int Id = 0;
        string carigrupkodu = "";
        if (cari1 != null)
            carigrupkodu = cari1.GrupKodu == null ? "" : cari1.GrupKodu;
        Malzeme malzeme = ((IEnumerable<Malzeme>) this.erp.Malzemeler).Where<Malzeme>((Func<Malzeme, bool>) (m => m.MalzemeId == MalzemeId)).FirstOrDefault<Malzeme>();
        // A missing material or a null category becomes an empty string, for the same
        // blank-matching reason as the group code.
        string kategorikodu = malzeme == null || malzeme.Kategorikodu == null ? "" : malzeme.Kategorikodu;
        // The first attempt requires all six keys to match the document exactly, including the
        // given project.
        MuhasebeBaglantiKodlari muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, carigrupkodu, "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, kategorikodu, "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && this.StringEqual(mk.AmbarKodu, Ambarkodu, "AmbarKodu") && mk.KdvOrani == (Nullable<Decimal>) Kdvorani)).FirstOrDefault<MuhasebeBaglantiKodlari>();
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, carigrupkodu, "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, kategorikodu, "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, "", "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        // This attempt keeps the warehouse but accepts a row with a blank customer group.
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, "", "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, kategorikodu, "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, Ambarkodu, "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        // This attempt keeps group and warehouse but accepts a row with a blank material category.
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, carigrupkodu, "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, "", "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, Ambarkodu, "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, carigrupkodu, "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, kategorikodu, "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, "", "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        // From here the warehouse must be blank, and the group, then the category, then both are
        // relaxed.
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, "", "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, kategorikodu, "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, "", "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, carigrupkodu, "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, "", "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, "", "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        // This attempt keeps only the warehouse, with both group and category blank.
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, "", "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, "", "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, Ambarkodu, "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, "", "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, "", "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) ProjeId && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, "", "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        // This is the broadest attempt: every string key blank and project 0, so a general rule
        // for this type and VAT rate applies to any project.
        if (muhasebeBaglantiKodlari == null)
            muhasebeBaglantiKodlari = ((IEnumerable<MuhasebeBaglantiKodlari>) this.erp.MuhasebeBaglantiKodlari).Where<MuhasebeBaglantiKodlari>((Func<MuhasebeBaglantiKodlari, bool>) (mk => mk.TurKodu == (int?) Turu && this.StringEqual(mk.CariGrupKodu, "", "CariGrupKodu") && this.StringEqual(mk.MalzemeKategoriKodu, "", "MalzemeKategoriKodu") && mk.ProjeId == (Nullable<int>) 0 && mk.KdvOrani == (Nullable<Decimal>) Kdvorani && this.StringEqual(mk.AmbarKodu, "", "AmbarKodu"))).FirstOrDefault<MuhasebeBaglantiKodlari>();
        // A matched row whose HesapId is null throws InvalidOperationException here.
        if (muhasebeBaglantiKodlari != null)
            Id = muhasebeBaglantiKodlari.HesapId.Value;
        // When nothing matched, Id stays 0 and the result is the plan account with Id 0 if one
        // exists, otherwise null.
        return this.erp.MuhasebeHesapPlani.Where<MuhasebeHesapPlani>((Func<MuhasebeHesapPlani, bool>) (p => p.Id == Id)).FirstOrDefault<MuhasebeHesapPlani>();
    }

    /// <summary>
    /// Returns null when Turu is 0; otherwise tries four queries in order. Every query requires a
    /// matching Turu and a row whose start and end dates are both set and enclose Tarih, with both
    /// ends inclusive. The order prefers the project over the currency. Example: for ProjeId 5 and
    /// DovizTuru 2, a row with project 5 and no currency beats a row with currency 2 and no
    /// project.
    /// </summary>
    private MuhasebeHesapPlani OzelBaglantiKoduGetirCekSenet(
    int Turu,
    DateTime Tarih,
    int DovizTuru,
    int ProjeId)
    {
        if (Turu == 0)
            return null;
        int Id = 0;
        // Exact project and exact currency. When ProjeId is 0, this step matches only rows stored
        // with 0, not rows with a null project.
        MuhasebeBaglantiKodlariCekSenet codlariCekSenet = this.erp.MuhasebeBaglantiKodlariCekSenet.Where<MuhasebeBaglantiKodlariCekSenet>((Func<MuhasebeBaglantiKodlariCekSenet, bool>) (mk => mk.TurKodu == (int?) Turu && mk.Baslangictarihi.HasValue && mk.Baslangictarihi.GetValueOrDefault() <= Tarih && mk.BitisTarihi.HasValue && mk.BitisTarihi.GetValueOrDefault() >= Tarih && mk.ProjeId == (Nullable<int>) ProjeId && mk.DovizTuru == (Nullable<int>) DovizTuru)).FirstOrDefault<MuhasebeBaglantiKodlariCekSenet>();
        // Same project, but only rows with no currency set.
        if (codlariCekSenet == null)
            codlariCekSenet = this.erp.MuhasebeBaglantiKodlariCekSenet.Where<MuhasebeBaglantiKodlariCekSenet>((Func<MuhasebeBaglantiKodlariCekSenet, bool>) (mk => mk.TurKodu == (int?) Turu && mk.Baslangictarihi.HasValue && mk.Baslangictarihi.GetValueOrDefault() <= Tarih && mk.BitisTarihi.HasValue && mk.BitisTarihi.GetValueOrDefault() >= Tarih && !mk.DovizTuru.HasValue && mk.ProjeId == (Nullable<int>) ProjeId)).FirstOrDefault<MuhasebeBaglantiKodlariCekSenet>();
        // Exact currency, with no project given (null or 0).
        if (codlariCekSenet == null)
            codlariCekSenet = this.erp.MuhasebeBaglantiKodlariCekSenet.Where<MuhasebeBaglantiKodlariCekSenet>((Func<MuhasebeBaglantiKodlariCekSenet, bool>) (mk => mk.TurKodu == (int?) Turu && mk.Baslangictarihi.HasValue && mk.Baslangictarihi.GetValueOrDefault() <= Tarih && mk.BitisTarihi.HasValue && mk.BitisTarihi.GetValueOrDefault() >= Tarih && mk.DovizTuru == (Nullable<int>) DovizTuru && (!mk.ProjeId.HasValue || mk.ProjeId == (Nullable<int>) 0))).FirstOrDefault<MuhasebeBaglantiKodlariCekSenet>();
        // Last resort: neither currency nor project set on the row.
        if (codlariCekSenet == null)
            codlariCekSenet = this.erp.MuhasebeBaglantiKodlariCekSenet.Where<MuhasebeBaglantiKodlariCekSenet>((Func<MuhasebeBaglantiKodlariCekSenet, bool>) (mk => mk.TurKodu == (int?) Turu && mk.Baslangictarihi.HasValue && mk.Baslangictarihi.GetValueOrDefault() <= Tarih && mk.BitisTarihi.HasValue && mk.BitisTarihi.GetValueOrDefault() >= Tarih && !mk.DovizTuru.HasValue && (!mk.ProjeId.HasValue || mk.ProjeId == (Nullable<int>) 0))).FirstOrDefault<MuhasebeBaglantiKodlariCekSenet>();
        // As in the other lookup, a matched row with a null HesapId throws here; with no match, Id
        // 0 is looked up below.
        if (codlariCekSenet != null)
            Id = codlariCekSenet.HesapId.Value;
        return this.erp.MuhasebeHesapPlani.Where<MuhasebeHesapPlani>((Func<MuhasebeHesapPlani, bool>) (p => p.Id == Id)).FirstOrDefault<MuhasebeHesapPlani>();
    }

    /// <summary>
    /// Invoice type titles cover codes 1 to 10; any other code gives an empty string.
    /// </summary>
    private static string Fatura_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Alım Faturası";
            case 2:
                return "Müstahsil Makbuzu";
            case 3:
                return "Toptan Satış İade Faturası";
            case 4:
                return "Alınan Hizmet Faturası";
            case 5:
                return "Alınan Serbest Meslek Makbuzu";
            case 6:
                return "Alım İade faturası";
            case 7:
                return "Perakende Satış Fişi";
            case 8:
                return "Toptan Satış Faturası";
            case 9:
                return "Verilen Hizmet Faturası";
            case 10:
                return "Kesilen Serbest Meslek Makbuzu";
            default:
                return "";
        }
    }

    /// <summary>
    /// Cash voucher codes are sparse (1, 2, 5, 20, 30 to 35, 70 to 74, 80, 85, 90, 91); unmapped
    /// values, such as 33, give an empty string.
    /// </summary>
    private static string KasaFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Nakit Cari Tahsilat";
            case 2:
                return "Nakit Cari Ödeme";
            case 5:
                return "Muhtelif Giriş";
            case 20:
                return "Perakende Tahsilat Girişi";
            case 30:
                return "Çek Tahsilatı";
            case 31:
                return "Çek Ödeme";
            case 32:
                return "Senet Tahsilatı";
            case 34:
                return "Parçalı Senet Tahsilatı";
            case 35:
                return "Senet Ödeme";
            case 70:
                return "Banka Hesabtan Çekme";
            case 71:
                return "Banka Hesaba Yatırma";
            case 72:
                return "Kendi Kredi Kartı Borç Ödemesi";
            case 73:
                return "Kredi Kartından Nakit Avans";
            case 74:
                return "Kredi Girişi";
            case 80:
                return "Muhtelif Fiş";
            case 85:
                return "Kur Farkı Fişi";
            case 90:
                return "Kasa Devir Girişi";
            case 91:
                return "Virman Fişi";
            default:
                return "";
        }
    }

    /// <summary>
    /// Unlike the other title maps, an unknown positive bank code is not left blank. For example,
    /// 99 becomes "Tür 99", while zero and negative codes give an empty string.
    /// </summary>
    private static string BankaFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Gelen Havale";
            case 2:
                return "Gelen Eft";
            case 3:
                return "Gönderilen Havale";
            case 4:
                return "Gönderilen Eft";
            case 5:
                return "Hesaplar Arası Havale";
            case 6:
                return "Hesaplar Arası Eft";
            case 7:
                return "Kredi Kartı Visa Blokaj Çözülmesi";
            case 8:
                return "Kredi Kartından Nakit Avans";
            case 9:
                return "Kredi Girişi";
            case 10:
                return "Hesaptan Kredi Taksidi Ödeme";
            case 11:
                return "İşlem Fişi";
            case 13:
                return "Hesaptan Kredi Kartı Ödeme";
            case 14:
                return "Kredi Kartı İşlemi";
            case 22:
                return "Kredi Kartı Cari Pos Tahsilatı";
            case 38:
                return "Dekont Fişi";
            case 44:
                return "Akreditif Açılışı";
            case 47:
                return "Akreditif Ödemesi";
            case 51:
                return "Dbs Hesaba Geçme";
            case 52:
                return "Dbs Fatura Ödemesi";
            case 54:
                return "Bankadan Alınan Hizmet Faturası";
            case 58:
                return "Bankaya Toptan Satış Faturası";
            case 59:
                return "Bankaya Verilen Hizmet Faturası";
            case 61:
                return "Müşteri Çek Tahsili";
            case 62:
                return "Borç Çeki Ödeme";
            case 63:
                return "Müşteri Seneti Tahsili";
            case 64:
                return "Borç Senedi Ödeme";
            case 70:
                return "Banka Hesabtan Çekme";
            case 71:
                return "Banka Hesaba Yatırma";
            case 72:
                return "Personele Yapılan Ödemeler";
            case 73:
                return "Personelden Gelen Ödeme İadeleri";
            case 74:
                return "Personele Gönderilen Havale Eft";
            case 75:
                return "Personelden Gelen Havale Eft";
            case 85:
                return "Kur Farkı Fişi";
            case 90:
                return "Banka Devir Girişi";
            case 91:
                return "Hesaplar Arası Virman Fişi";
            default:
                return turu <= (short) 0 ? "" : "Tür " + turu.ToString();
        }
    }

    /// <summary>
    /// Customer voucher titles; the code 11 entry is the one FinancePostingTitle forces for company
    /// card spending.
    /// </summary>
    private static string CariFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 2:
                return "Kredi Kartı Tahsilatı";
            case 6:
                return "Cari Alacak Fişi";
            case 11:
                return "Kredi Kartı İle Ödeme";
            case 16:
                return "Cari Borç Fişi";
            case 85:
                return "Kur Farkı Fişi";
            case 90:
                return "Devir Fişi";
            case 91:
                return "Virman Fişi";
            case 92:
                return "Planlanan Ödeme Fişi";
            default:
                return "";
        }
    }

    /// <summary>
    /// Cheque codes are 1 to 4 and promissory note codes are 11 to 14, in the same order (entry,
    /// exit, customer process, debt process); other codes give an empty string.
    /// </summary>
    private static string CekSenetBordro_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Çek Giriş Bordrosu (Müşteri Çeki)";
            case 2:
                return "Çek Çıkış Bordrosu (Borç Çeki)";
            case 3:
                return "Müşteri Çeki İşlem Bordrosu";
            case 4:
                return "Borç Çeki İşlem Bordrosu";
            case 11:
                return "Senet Giriş Bordrosu (Müşteri Senedi)";
            case 12:
                return "Senet Çıkış Bordrosu (Borç Senedi)";
            case 13:
                return "Müşteri Senedi İşlem Bordrosu";
            case 14:
                return "Borç Senedi İşlem Bordrosu";
            default:
                return "";
        }
    }

    /// <summary>
    /// Bank uses the bank title map; every other kind uses the customer map. CompanyCard ignores
    /// type and always maps as 11. Example: Customer with type 16 gives "Cari Borç Fişi", but
    /// CompanyCard with type 16 gives "Kredi Kartı İle Ödeme".
    /// </summary>
    public static string FinancePostingTitle(DocumentAccountingKind kind, short type)
    {
        switch (kind)
        {
            case DocumentAccountingKind.Bank:
                return DocumentAccountingProjection.BankaFisi_Turu_SozelGetir(type);
            default:
                return DocumentAccountingProjection.CariFisi_Turu_SozelGetir(kind == DocumentAccountingKind.CompanyCard ? (short)11 : type);
        }
    }

    public IReadOnlyList<FinancePostingPlan> PostFinance(DocumentAccountingKind kind, int id)
    {
        // financePlans is instance state that the capture methods append to. Without this clear,
        // plans from an earlier call would be returned again with the new ones.
        financePlans.Clear();
        // Settings are loaded before dispatch, so the kind-specific method runs with the current
        // settings.
        this.MuhasebelestirmeAyarlariniYukle();
        switch (kind)
        {
            case DocumentAccountingKind.Bank:
                this.BankaFisiMuhasebelestirDetay(id);
                break;
            case DocumentAccountingKind.Customer:
                this.CariFisiMuhasebelestirDetay(id);
                break;
            case DocumentAccountingKind.CompanyCard:
                this.CariKrediKartiHarcamaMuhasebelestirDetay(id, false);
                break;
            default:
                // Only Bank, Customer and CompanyCard can be posted here; any other kind fails
                // before anything is captured.
                throw new ArgumentException("Finans muhasebeleştirme belge türü geçersiz.");
        }
        // An empty result is treated as an error rather than returned, so callers never receive a
        // plan list with no vouchers.
        if (financePlans.Count == 0)
            throw new ArgumentException("Belge için muhasebe satırı üretilemedi. Belge türü ve muhasebe kodlarını kontrol edin.");
        // ToArray returns a separate copy, so a later call that clears financePlans does not
        // change the list already handed out.
        return financePlans.ToArray();
    }

    /// <summary>
    /// The id parameter is not used. The bank detail value is passed through, while the customer
    /// and card wrappers below pass 0. All three always return true, because failures surface as
    /// exceptions from PrepareFinanceLines.
    /// </summary>
    private bool MuhasebeFisiKaydetBanka(
      DateTime date,
      int id,
      string description,
      List<DocumentAccountingProjection.MuhasebeFisDetayi> lines,
      int detail,
      bool? hidden)
    {
        return CaptureFinance(DocumentAccountingKind.Bank, date, detail, description, lines, hidden);
    }

    private bool MuhasebeFisiKaydetCariFis(
      DateTime date,
      int id,
      string description,
      List<DocumentAccountingProjection.MuhasebeFisDetayi> lines,
      bool? hidden)
    {
        return CaptureFinance(DocumentAccountingKind.Customer, date, 0, description, lines, hidden);
    }

    private bool MuhasebeFisiKaydetCariFisKrediKartiIleOdeme(
      DateTime date,
      int id,
      string description,
      List<DocumentAccountingProjection.MuhasebeFisDetayi> lines,
      bool? hidden)
    {
        return CaptureFinance(DocumentAccountingKind.CompanyCard, date, 0, description, lines, hidden);
    }

    /// <summary>
    /// The lines are validated and transformed before the plan is added. An invalid line set
    /// therefore throws and leaves financePlans unchanged.
    /// </summary>
    private bool CaptureFinance(
        DocumentAccountingKind kind,
        DateTime date,
        int detail,
        string description,
        List<DocumentAccountingProjection.MuhasebeFisDetayi> lines,
        bool? hidden)
    {
        financePlans.Add(new FinancePostingPlan(kind, date, detail, description, hidden, PrepareFinanceLines(lines)));
        return true;
    }

    /// <summary>
    /// Returns the lines ready for posting, or throws ArgumentException. An empty input passes the
    /// account and balance checks (the sum is 0) but is rejected by the final count check.
    /// </summary>
    public IReadOnlyList<DocumentAccountingProjection.MuhasebeFisDetayi> PrepareFinanceLines(List<DocumentAccountingProjection.MuhasebeFisDetayi> lines)
    {
        // Reloaded here too, because this method is public and can be called without going through
        // PostFinance.
        this.MuhasebelestirmeAyarlariniYukle();
        foreach (DocumentAccountingProjection.MuhasebeFisDetayi line in lines)
        {
            // Each line's HesapId must name a plan account whose SirketKodu matches the current
            // company. KarsiHesapId is checked the same way, but only when it is above 0. Example:
            // HesapId 10 that exists under another company code throws.
            if (!this.erp.MuhasebeHesapPlani.Any<MuhasebeHesapPlani>((Func<MuhasebeHesapPlani, bool>) (a =>
            {
                int id = a.Id;
                int index = line.HesapId;
                if (id != index)
                    return false;
                return this.StringEqual(a.SirketKodu, this.company.SirketKodu, "SirketKodu");
            })) || line.KarsiHesapId > 0 && !this.erp.MuhasebeHesapPlani.Any<MuhasebeHesapPlani>((Func<MuhasebeHesapPlani, bool>) (a =>
            {
                int id = a.Id;
                int index = line.KarsiHesapId;
                if (id != index)
                    return false;
                return this.StringEqual(a.SirketKodu, this.company.SirketKodu, "SirketKodu");
            })))
                throw new ArgumentException("Finans belgesinin muhasebe hesabı veya karşı hesabı şirkette bulunamadı.");
        }
        // The signed total of Borc minus Alacak over all lines may differ from zero by at most
        // 0.05. Example: debits 100.00 and credits 99.97 leave 0.03 and pass, while credits of
        // 99.90 leave 0.10 and throw. This check runs before merging and filtering.
        if (Math.Abs(lines.Sum<DocumentAccountingProjection.MuhasebeFisDetayi>((Func<DocumentAccountingProjection.MuhasebeFisDetayi, Decimal>) (l => l.Borc - l.Alacak))) > 0.05M)
            throw new ArgumentException("Finans belgesinin muhasebe borç/alacak toplamlarında fark var.");
        // Merging runs before the zero-amount filter, so the filter works on the merged lines.
        if (this.checkEditKalemBirlesitir.Checked)
            lines = this.DetaylariBirlestir(lines);
        // Only lines with a non-zero debit or credit survive. A line whose only amount is
        // negative is kept.
        if (this.checkEditSifirTutarliSatirlarAktarilmasin.Checked)
            lines = lines.Where<DocumentAccountingProjection.MuhasebeFisDetayi>((Func<DocumentAccountingProjection.MuhasebeFisDetayi, bool>) (l => l.Borc != 0M || l.Alacak != 0M)).ToList<DocumentAccountingProjection.MuhasebeFisDetayi>();
        // This catches input that was empty and input whose every line was removed by the zero
        // filter.
        if (lines.Count == 0)
            throw new ArgumentException("Belge için sıfırdan farklı muhasebe satırı bulunamadı.");
        // When neither setting is checked, the returned list is the same List instance the caller
        // passed in.
        return (IReadOnlyList<DocumentAccountingProjection.MuhasebeFisDetayi>) lines;
    }

}
