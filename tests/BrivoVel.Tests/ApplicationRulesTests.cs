using System.Data;
using BrivoVel.Application;
using BrivoVel.Application.AccountingAudit;
using BrivoVel.Application.IncomeStatement;
using BrivoVel.Application.InvoiceFlow;
using BrivoVel.Application.PersonnelPayroll;
using BrivoVel.Application.PersonnelPayrollModel;
using BrivoVel.Application.PreAccounting;
using Xunit;
using IncomeLine = BrivoVel.Application.IncomeStatement.BelgeDetaylari;
using AuditMovement = BrivoVel.Application.AccountingAudit.CariHareketleri;
using CashVoucher = BrivoVel.Application.AccountingControl.KasaFisi;
using Belgeler = BrivoVel.Application.InvoiceFlow.Belgeler;
using BankaHareketleri = BrivoVel.Application.PreAccounting.BankaHareketleri;

namespace BrivoVel.Tests;

public class ApplicationRulesTests
{
    static StockStatusMovement Move(int id, int day, int direction, int type, decimal quantity) =>
        new(new MaterialCostMovement(id, new DateTime(2025, 3, day), direction, type, quantity, quantity * 10, null, null, null, null, null, null, null, null, "A"), false);

    [Fact]
    public void StockOpeningSplitsPeriodMovementsByDocumentType()
    {
        var row = StockOpeningRules.Calculate(new StockStatusFilter(new DateOnly(2025, 3, 10), new DateOnly(2025, 3, 31), ["A"], []),
            new Dictionary<string, object>(), [Move(1, 1, 1, 11, 10), Move(2, 12, 1, 13, 2), Move(3, 13, -1, 16, 1), Move(4, 14, -1, 18, 3), Move(5, 15, 1, 1, 4)],
            [], new StockStatusRates(0, 0), false, null, null);
        Assert.Equal(10m, row["Devir Miktarı"]);
        Assert.Equal(2m, row["Iade Miktarı"]);
        Assert.Equal(1m, row["Alım Iade Miktarı"]);
        Assert.Equal(3m, row["Satis Miktarı"]);
        Assert.Equal(4m, row["Alim Miktarı"]);
    }

    [Fact]
    public void StockStatusNetKgIsTheStockTimesTheCardsNetWeight()
    {
        var row = StockStatusRules.Calculate(new StockStatusFilter(new DateOnly(2025, 3, 1), new DateOnly(2025, 3, 31), ["A"], []),
            new Dictionary<string, object?> { ["Brm1NetKg"] = 0.5m }, [Move(1, 1, 1, 11, 10)], [], new StockStatusRates(0, 0), false, null, null);
        Assert.Equal(5m, row["Stok Net Kg"]);
    }

    [Fact]
    public void IncomeStatementRatesAreTheSelectedCategoriesShareOfSales()
    {
        var march = new DateTime(2025, 3, 5);
        var snapshot = new IncomeSnapshot
        {
            Company = "01",
            Malzemeler = [new Malzemeler { MalzemeId = 1, Kategorikodu = "C1" }, new Malzemeler { MalzemeId = 2, Kategorikodu = "C2" }],
            BelgeDetaylari = [new IncomeLine { ID = 1, MalzemeId = 1, Turu = 8, GirisCikisKodu = -1, Brut = 250, Tarih = march, SirketKodu = "01" },
                new IncomeLine { ID = 2, MalzemeId = 2, Turu = 8, GirisCikisKodu = -1, Brut = 750, Tarih = march, SirketKodu = "01" }]
        };
        var rates = new IncomeStatementCalculation(snapshot, new IncomeStatementFilter(2025, ["C1"], ["A"], 0, 0, 0, false, new decimal[12])).CalculateRates();
        Assert.Equal(25m, rates[2]);
        Assert.Equal(0m, rates[3]);
    }

    [Fact]
    public void InvoiceFlowWithoutPostingsHasOnlyTheInvoiceNodeAndNoPayment()
    {
        var data = new InvoiceFlowData { Belgeler = new[] { new Belgeler { BelgeId = 7, Turu = 8, No = "F7", GenelToplam = 100, SirketKodu = "01" } }.AsQueryable() };
        var model = new InvoiceFlowRules(data).Getir(7);
        Assert.Null(model.Hata);
        Assert.Equal(FaturaAkisAsama.Fatura, Assert.Single(model.Dugumler, d => d.Id == "FATURA:7").Asama);
        Assert.Equal(FaturaAkisOdemeDurumu.Yok, model.OdemeDurumu);
    }

    [Fact]
    public void PreAccountingBalanceCountsCurrentBankAccountNetOfTransferCommission()
    {
        var erp = new BalanceSnapshot
        {
            Company = "01",
            BankaHesaplari = new[] { new BankaHesaplari { ID = 3, SirketKodu = "01", HesapTuru = BalanceBankAccountType.Vadesiz, HesapKodu = "B1", HesapAdi = "Ana", DovizTuru = 1 } }.AsQueryable(),
            BankaHareketleri = new[] {
                new BankaHareketleri { ID = 1, SirketKodu = "01", BankaId = 3, Turu = 1, Borc = 1000, Tarih = new DateTime(2025, 1, 2) },
                new BankaHareketleri { ID = 2, SirketKodu = "01", BankaId = 3, Turu = 3, Alacak = 200, Komisyon = 10, Tarih = new DateTime(2025, 1, 3) } }.AsQueryable()
        };
        var result = OnMuhasebeBilancoServisi.Hesapla(erp, new DateTime(2025, 1, 31), new OnMuhasebeBilancoKurlar(), 0, new OnMuhasebeBilancoSecenekler { StoklarDahil = false, DemirbasDahil = false });
        var bank = result.AlacaklarOzet.Rows.Cast<DataRow>().Single(r => ((string)r["KalemAdi"]).Trim() == "Banka");
        Assert.Equal(790m, (decimal)bank["TutarTRY"]);
    }

    [Fact]
    public void AuditFlagsCashVoucherWhoseCustomerMovementDiffers()
    {
        var day = new DateTime(2025, 4, 2);
        var erp = new AccountingAuditSnapshot();
        erp.KasaFisleri.Add(new CashVoucher { ID = 11, SirketKodu = "01", Turu = 1, CariId = 5, KasaId = 1, Toplam = 150, Tarih = day, No = "K11" });
        erp.CariHareketleri.Add(new AuditMovement { SirketKodu = "01", HareketModul = 4, HareketBelgeId = 11, CariId = 5, Tutar = 100, Tarih = day });
        var result = new MuhasebeDenetimMotoru().Calistir(erp, new DenetimFiltre { Yil = 2025, Aylar = [4], SirketKodu = "01" });
        var finding = Assert.Single(result.Bulgular, b => b.KontrolKodu == "CARI");
        Assert.Equal(DenetimSeviye.Sorun, finding.Seviye);
        Assert.Contains("uyuşmuyor", finding.Aciklama);
    }

    [Fact]
    public void AuditResultKeepsItsFindingsWhenTheEngineRunsAgain()
    {
        var day = new DateTime(2025, 4, 2);
        var erp = new AccountingAuditSnapshot();
        erp.KasaFisleri.Add(new CashVoucher { ID = 11, SirketKodu = "01", Turu = 1, CariId = 5, KasaId = 1, Toplam = 150, Tarih = day, No = "K11" });
        erp.CariHareketleri.Add(new AuditMovement { SirketKodu = "01", HareketModul = 4, HareketBelgeId = 11, CariId = 5, Tutar = 100, Tarih = day });
        var engine = new MuhasebeDenetimMotoru();
        var april = engine.Calistir(erp, new DenetimFiltre { Yil = 2025, Aylar = [4], SirketKodu = "01" });
        engine.Calistir(erp, new DenetimFiltre { Yil = 2025, Aylar = [5], SirketKodu = "01" });
        Assert.Single(april.Bulgular, b => b.KontrolKodu == "CARI");
    }

    [Fact]
    public void PayrollBreakdownTaxesTheGrossedUpAmountAtTheMonthsBracket()
    {
        var snapshot = new Erp_EntitiyEntities
        {
            Company = "01",
            Personel = [new Personel { PersonelId = 9, SirketKodu = "01" }],
            PersonelBordroSabitleri = [new PersonelBordroSabitleri { SirketKodu = "01", Yil = 2025, Ay = 3, SigortaPrimOranMalYaslilikVeOlumIsci = 9, SigortaPrimOranGenelSaglikIsci = 5, SigortaPrimOranIssizlikSigortaIsci = 1, DamgaVerOran = 1, GelirVergi1DilimOran = 20 }]
        };
        var values = PersonnelVoucherPayroll.Breakdown(snapshot, 9, 3, 2025, new Dictionary<string, decimal> { ["Tutar"] = 10000 });
        var gross = values["DamgaVergisiTutar"] * 100;
        Assert.True(gross > 10000);
        Assert.Equal(gross * 15 / 100, values["SgkTutar"]);
        Assert.Equal((gross - values["SgkTutar"]) * 20 / 100, values["GelirVergisiTutar"]);
    }

    [Fact]
    public void RoundingTrimsOnlyTheRemainderLeftAfterTheFractions()
    {
        // 0.03 over: 120.02 gives up its 0.02 and 100.00 has no fraction, so 0.01 is left for the fallback.
        var posted = AccountingPostingRounding.Apply([new(1, 1, "153.01", 120.02m, 0), new(2, 2, "153.02", 100m, 0), new(3, 3, "320", 0, 219.99m)], 0, .1m);
        Assert.Equal(0m, posted.Lines.Sum(l => l.Debit - l.Credit));
        var plan = AccountingRoundingRules.Calculate([new(1, "153.01", 120.02m, 0), new(2, "153.02", 100m, 0), new(3, "320", 0, 219.99m)], 0, .1m);
        Assert.Equal("Fark kapatılacak", plan.Status);
        Assert.Equal(0m, plan.After);
    }

    [Fact]
    public void VatInclusiveOrderSwitchedToCurrencyKeepsItsTotals()
    {
        var draft = new OrderDraft("sales", [new OrderLineInput(1, "AD", 1, 1, 2, 120, 20, new decimal[6])], VatIncluded: true, Currency: new InvoiceCurrency(2, 25));
        var local = OrderCalculations.Calculate(draft);
        var foreign = OrderCalculations.Calculate(OrderCommandRules.Apply(new OrderCommandInput(draft, "currency", Confirmed: true)));
        Assert.Equal(200m, local.Net);
        Assert.Equal(local.Net, foreign.Net);
        Assert.Equal(local.Total, foreign.Total);
    }

    [Fact]
    public void LoanPrincipalAddsUpToTheLoanWithKkdf()
    {
        var lines = LoanScheduleRules.Calculate(new DateTime(2025, 1, 15), 12000, 2, 5, 15, 12);
        Assert.InRange(lines.Sum(l => l.AnaParaTutar), 11999.95m, 12000.05m);
    }

    [Fact]
    public void AgingCountsTodaysMovementOnceOnTheMonthsLastDay()
    {
        var result = CustomerAgingAnalysisRules.Calculate(new CustomerAgingAnalysisFilter("transaction-months", false), new DateTime(2025, 6, 30),
            [new AgingMovement(new DateTime(2025, 6, 30, 10, 30, 0), null, 100, 0, 1)]);
        Assert.Equal(100m, result.Raw.Sum());
    }

    [Fact]
    public void StationAutomationLineKeepsPlateAndMaterialCodeApart()
    {
        var line = "05.03.2024 10:30:00" + "FILO".PadRight(31) + "C001".PadRight(7) + "34ABC123".PadRight(12) + "M0000001".PadRight(9)
            + "0004000" + "04250" + "000017000" + "001" + "002" + "0000123";
        var row = Assert.Single(StationAutomationFile.Parse(System.Text.Encoding.ASCII.GetBytes("baslik\r\nbaslik\r\n" + line)).Rows);
        Assert.Equal(("34ABC123", "M0000001", 40m, 170m), (row.Plate, row.MaterialCode, row.Quantity, row.Amount));
    }

    [Fact]
    public void PersonnelDailyCountsAnExitAfterMidnightAsExtraTime()
    {
        var snapshot = new PersonnelDailySnapshot
        {
            Company = "01",
            Personel = [new Personel { PersonelId = 9, SirketKodu = "01", Kodu = "P9", Adi = "Ali", Soyad = "Veli" }],
            PersonelDevamKontrolMerkezKayitlari = [new BrivoVel.Application.PersonnelDailyModel.PersonelDevamKontrolMerkezKayitlari { SirketKodu = "01", PersonelId = 9, GirisSaatiDt = new DateTime(2025, 3, 5, 9, 0, 0), CikisSaatiDt = new DateTime(2025, 3, 6, 1, 0, 0) }]
        };
        var result = PersonnelDailyEngine.Calculate(new DateTime(2025, 3, 5), snapshot);
        var summary = result.Summary.Rows[0];
        Assert.Equal(("00:00", "08:00"), ((string)summary["EksikSaat"], (string)summary["FazlaSaat"]));
        Assert.Equal("08:00", result.Detail.Rows[0]["FazlaSaat"]);
    }

    [Fact]
    public void PelbetraInvoiceAmountWithADecimalCommaIsReadAsWritten()
    {
        var xml = "<INVOICES><INVOICE><NUMBER>F1</NUMBER><DATE>05.03.2024</DATE><TOTAL_NET>12,50</TOTAL_NET><TRANSACTIONS><TRANSACTION><QUANTITY>2</QUANTITY><PRICE>6,25</PRICE></TRANSACTION></TRANSACTIONS></INVOICE></INVOICES>";
        var invoice = Assert.Single(PelbetraXmlOkuyucu.FaturalariOku(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(xml))));
        Assert.Equal((12.50m, 2m, 6.25m), (invoice.NetTutar, invoice.Kalemler.Single().Miktar, invoice.Kalemler.Single().Fiyat));
    }

    [Fact]
    public void TorvafenInvoiceLineKeepsAFractionalQuantity()
    {
        var json = System.Text.Json.JsonDocument.Parse("{\"invoiceNumber\":\"F1\",\"invoiceDate\":\"2025-03-05\",\"lines\":[{\"productErpCode\":\"M1\",\"quantity\":2.5,\"unitPrice\":10,\"discountAmount\":5}]}").RootElement;
        var line = TorvafenImport.Parse(json, false, DateTime.MinValue, DateTime.MaxValue)!.Lines.Single();
        Assert.Equal((2.5m, 20m), (line.Quantity, TorvafenImport.Discount(line)));
    }

    [Fact]
    public void PeriodTrialWithSeveralCostCentresSkipsLinesWithoutOne()
    {
        var snapshot = new AccountingInventoryProjection.Snapshot
        {
            MuhasebeHesapPlani = [new AccountingInventoryProjection.MuhasebeHesapPlani { Id = 1, Kod = "100" }],
            MuhasebeFisDetaylari = [new AccountingInventoryProjection.MuhasebeFisDetaylari { Id = 1, HesapId = 1, Tarih = new DateTime(2025, 3, 5), Borc = 10, Alacak = 0, MasrafMerkeziId = 5 },
                new AccountingInventoryProjection.MuhasebeFisDetaylari { Id = 2, HesapId = 1, Tarih = new DateTime(2025, 3, 5), Borc = 20, Alacak = 0 }]
        };
        var filter = new AccountingTransferFilter("period-trial", new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), CostCenters: [5, 6]);
        var table = new AccountingInventoryProjection(snapshot, "01", filter, true, [], []).PeriodTrial();
        Assert.Equal(10m, Assert.Single(table.Rows.Cast<DataRow>())["Borc"]);
    }
}
