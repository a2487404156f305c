using BrivoVel.Application.AccountingCodes;
using Xunit;

namespace BrivoVel.Tests;

public class DocumentAccountingTests
{
    // A sales invoice of 1,000 net and 200 VAT to customer 7, with its accounts.
    static AccountingCodeSnapshot Invoice()
    {
        var snapshot = new AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 1, Kod = "600.01", Adi = "Yurtiçi Satışlar", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 2, Kod = "391.01", Adi = "Hesaplanan KDV", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 3, Kod = "120.01", Adi = "Alıcılar", SirketKodu = "01", Aktif = true });
        snapshot.Cariler.Add(new Cari { CariId = 7, Adi = "Müşteri", Kodu = "M1", MuhasebeKodu = "120.01", Koddurumu = "M" });
        snapshot.Malzemeler.Add(new Malzeme { MalzemeId = 5, Kodu = "S1", Adi = "Sandalye", SirketKodu = "01" });
        snapshot.Belgeler.Add(new Belgeler { BelgeId = 10, No = "F-1", Turu = 8, CariId = 7, MuhasebeHesabi = 3, GenelToplam = 1200m, AmbarKodu = "A1", Tarih = new DateTime(2026, 3, 1) });
        snapshot.BelgeDetaylari.Add(new BelgeDetaylari { ID = 11, BelgeId = 10, ErpMalzemeId = 5, MalzemeId = 5, MalzemeAdi = "Sandalye", Net = 1000m, Kdv = 200m, KdvOran = 20m, MuhasebeHesabi = 1, KdvMuhasebeHesabi = 2 });
        return snapshot;
    }

    [Fact]
    public void InvoiceWithVatLineGivesItemVatAndCustomerRows()
    {
        var rows = new DocumentAccountingProjection(Invoice(), new Sirketler { SirketKodu = "01" }).Project(DocumentAccountingKind.Invoice, 10);

        Assert.Equal(3, rows.Count);
        Assert.Contains(rows, r => r.HesapKodu == "600.01" && r.Alacak == 1000m);
        Assert.Contains(rows, r => r.HesapKodu == "391.01" && r.Alacak == 200m);
        Assert.Contains(rows, r => r.HesapKodu == "120.01" && r.Borc == 1200m);
    }

    [Fact]
    public void PostInvoiceTurnsTheProjectedRowsIntoABalancedPlan()
    {
        var plan = new DocumentAccountingProjection(Invoice(), new Sirketler { SirketKodu = "01" }).PostInvoice(10);

        Assert.StartsWith("F-1,", plan.Description);
        Assert.Equal("A1", plan.Warehouse);
        Assert.Equal(1200m, plan.Lines.Where(l => l.HesapId == 3).Sum(l => l.Borc));
        Assert.Equal(plan.Lines.Sum(l => l.Borc), plan.Lines.Sum(l => l.Alacak));
    }

    [Fact]
    public void PostInvoiceRefusesAnUnknownInvoice()
    {
        var projection = new DocumentAccountingProjection(new AccountingCodeSnapshot(), new Sirketler { SirketKodu = "01" });
        Assert.Throws<ArgumentException>(() => projection.PostInvoice(99));
    }

    [Fact]
    public void NoteCollectionAtTheBankDebitsCashAndDescribesEachMovementOnItsOwn()
    {
        var snapshot = new AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 1, Kod = "102.01", Adi = "Banka", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 2, Kod = "121.02", Adi = "Tahsildeki Senetler", SirketKodu = "01", Aktif = true });
        snapshot.BankaHesaplari.Add(new BankaHesaplari { ID = 1, HesapAdi = "Banka", MuhasebeKoduNakit = "102.01", MuhasebeKoduSenet = "121.02" });
        snapshot.CekSenetBordrolari.Add(new CekSenetBordrolari { ID = 30, No = "S-1", Turu = 13, IslemBordroTuru = 4, Tarih = new DateTime(2026, 3, 1) });
        snapshot.Senetler.Add(new Senetler { Id = 41, No = "N1", Tutar = 300m });
        snapshot.Senetler.Add(new Senetler { Id = 42, No = "N2", Tutar = 200m });
        snapshot.CekSenetHareketleri.Add(new CekSenetHareketleri { Id = 31, BordroId = 30, Cek = false, CekSenetId = 41, BankaId = 1, Tutar = 300m });
        snapshot.CekSenetHareketleri.Add(new CekSenetHareketleri { Id = 32, BordroId = 30, Cek = false, CekSenetId = 42, BankaId = 1, Tutar = 200m });

        var rows = new DocumentAccountingProjection(snapshot, new Sirketler { SirketKodu = "01" }).Project(DocumentAccountingKind.Cheque, 30);

        Assert.Equal(500m, rows.Where(r => r.HesapKodu == "102.01").Sum(r => r.Borc));
        Assert.Equal(500m, rows.Where(r => r.HesapKodu == "121.02").Sum(r => r.Alacak));
        Assert.All(rows.Where(r => r.Id == 32), r => Assert.DoesNotContain("N1", r.Aciklama));
    }

    [Fact]
    public void TransferWithCommissionOnTheIncomingBankGivesABalancedPlan()
    {
        var snapshot = new AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 1, Kod = "102.01", Adi = "Banka A", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 2, Kod = "102.02", Adi = "Banka B", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 3, Kod = "780.01", Adi = "Banka Masrafı", SirketKodu = "01", Aktif = true });
        snapshot.BankaHesaplari.Add(new BankaHesaplari { ID = 1, HesapAdi = "A", HesapKodu = "A1", HesapTuru = 0, MuhasebeKoduNakit = "102.01" });
        snapshot.BankaHesaplari.Add(new BankaHesaplari { ID = 2, HesapAdi = "B", HesapKodu = "B1", HesapTuru = 0, MuhasebeKoduNakit = "102.02", MuhasebeKoduMasraf = "780.01" });
        snapshot.BankaFisleri.Add(new BankaFisleri { ID = 20, No = "V-1", Turu = 5, Tarih = new DateTime(2026, 3, 1) });
        snapshot.BankaHareketleri.Add(new BankaHareketleri { ID = 21, BankaFisId = 20, BankaId = 1, Alacak = 500m, Borc = 0m });
        snapshot.BankaHareketleri.Add(new BankaHareketleri { ID = 22, BankaFisId = 20, BankaId = 2, Alacak = 0m, Borc = 500m, Komisyon = 5m });

        var plan = Assert.Single(new DocumentAccountingProjection(snapshot, new Sirketler { SirketKodu = "01" }).PostFinance(DocumentAccountingKind.Bank, 20));

        Assert.Equal(495m, plan.Lines.Where(l => l.HesapId == 2).Sum(l => l.Borc));
        Assert.Equal(5m, plan.Lines.Where(l => l.HesapId == 3).Sum(l => l.Borc));
        Assert.Equal(plan.Lines.Sum(l => l.Borc), plan.Lines.Sum(l => l.Alacak));
    }

    [Fact]
    public void SkippingZeroLinesKeepsANegativeCorrectionLine()
    {
        var snapshot = Invoice();
        snapshot.MuhasebelestirmeAyar.Add(new MuhasebelestirmeAyar { SirketKodu = "01", SifirTutarliSatirlarFiseAktarma = true });
        var lines = new DocumentAccountingProjection(snapshot, new Sirketler { SirketKodu = "01" }).PrepareFinanceLines([
            new() { HesapId = 3, Borc = 120m }, new() { HesapId = 3, Borc = -20m }, new() { HesapId = 1, Alacak = 100m }, new() { HesapId = 2 }]);

        Assert.Equal(3, lines.Count);
        Assert.Equal(lines.Sum(l => l.Borc), lines.Sum(l => l.Alacak));
    }

    [Fact]
    public void MiscellaneousCashSlipTakesTheAccountOfThePersonOfItsMovement()
    {
        var snapshot = new AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 1, Kod = "335.01", Adi = "Personel", SirketKodu = "01", Aktif = true });
        snapshot.Personel.Add(new Personel { PersonelId = 7, Adi = "Ali", Kodu = "P1", MuhasebeKodu = "335.01" });
        snapshot.PersonelHareketleri.Add(new PersonelHareketleri { ID = 50, PersonelId = 7 });
        snapshot.Dovizturleri.Add(new Dovizturleri { DovizTuru = 1, MerkezBankasıKodu = "TRY" });
        snapshot.Bolumler.Add(new Bolumler { BolumKodu = "B", SirketKodu = "01" });
        snapshot.KasaKartlari.Add(new KasaKarti { ID = 3, MuhasebeKodu = "100.01" });
        snapshot.KasaFisleri.Add(new KasaFisi { ID = 60, Turu = 80, SirketKodu = "01", BolumKodu = "B", KasaId = 3, DovizTuru = 1, PersonelFisDetayId = 50, Borc = 250m, Toplam = 250m });

        var rows = new DocumentAccountingProjection(snapshot, new Sirketler { SirketKodu = "01" }).Project(DocumentAccountingKind.Cash, 60);

        Assert.Equal(1, Assert.Single(rows, r => r.KalemTuru == 2).HesapId);
    }

    [Fact]
    public void BulkInvoicePaidByBankTakesTheBankAccount()
    {
        var snapshot = new AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 1, Kod = "102.01", Adi = "Banka", SirketKodu = "01", Aktif = true });
        snapshot.BankaHesaplari.Add(new BankaHesaplari { ID = 4, HesapAdi = "Banka", HesapKodu = "B1", MuhasebeKoduNakit = "102.01" });
        snapshot.Belgeler.Add(new Belgeler { BelgeId = 10, No = "F-1", Turu = 8, Banka = true, BankaHesapId = 4, GenelToplam = 100m, Tarih = new DateTime(2026, 3, 1) });

        var rows = new DocumentAccountingProjection(snapshot, new Sirketler { SirketKodu = "01" }).ProjectBulkInvoice(10);

        Assert.Equal(1, Assert.Single(rows, r => r.KalemTuru == 3).HesapId);
    }

    // A fixed-asset sale (type 5) of 1,000 net and 200 VAT to customer 7; the asset card names a
    // main, a sales VAT and a purchase VAT account.
    static FixedAssetPostingPlan FixedAssetSale()
    {
        var snapshot = new AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 1, Kod = "254.01", Adi = "Taşıtlar", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 2, Kod = "391.01", Adi = "Hesaplanan KDV", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 3, Kod = "120.01", Adi = "Alıcılar", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 4, Kod = "191.01", Adi = "İndirilecek KDV", SirketKodu = "01", Aktif = true });
        snapshot.Cariler.Add(new Cari { CariId = 7, Id = 7, Adi = "Müşteri", Kodu = "M1", MuhasebeKodu = "120.01", HesapId = 3 });
        var assets = new FixedAssetPostingSnapshot();
        assets.DemirbasBelgeleri.Add(new DemirbasBelgeleri { BelgeId = 10, No = "D-1", Turu = 5, CariId = 7, GenelToplam = 1200m, Tarih = new DateTime(2026, 3, 1) });
        assets.DemirbasBelgeDetaylari.Add(new DemirbasBelgeDetaylari { ID = 11, BelgeId = 10, MalzemeId = 5, Net = 1000m, Kdv = 200m, DovizKuru = 1m });
        assets.Demirbaslar.Add(new Demirbaslar { Id = 5, MalzemeId = 5, Adi = "Araç", MuhasebeHesabi = "254.01", MuhasebeHesapSatisKdv = "391.01", MuhasebeHesapAlisKdv = "191.01" });
        return new DocumentAccountingProjection(snapshot, new Sirketler { SirketKodu = "01" }) { AssetSource = assets }.PostFixedAsset(10);
    }

    [Fact]
    public void FixedAssetSaleCreditsTheNetToTheAssetAccount()
    {
        Assert.Equal(1000m, FixedAssetSale().Lines.Where(l => l.HesapId == 1).Sum(l => l.Alacak));
    }

    [Fact]
    public void FixedAssetSaleCreditsTheVatToTheSalesVatAccount()
    {
        Assert.Equal(200m, FixedAssetSale().Lines.Where(l => l.HesapId == 2).Sum(l => l.Alacak));
    }
}
