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
}
