using BrivoVel.Application.AccountingCodes;
using Xunit;

namespace BrivoVel.Tests;

public class DocumentAccountingTests
{
    [Fact]
    public void InvoiceWithVatLineGivesItemVatAndCustomerRows()
    {
        var snapshot = new AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 1, Kod = "600.01", Adi = "Yurtiçi Satışlar", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 2, Kod = "391.01", Adi = "Hesaplanan KDV", SirketKodu = "01", Aktif = true });
        snapshot.MuhasebeHesapPlani.Add(new MuhasebeHesapPlani { Id = 3, Kod = "120.01", Adi = "Alıcılar", SirketKodu = "01", Aktif = true });
        snapshot.Cariler.Add(new Cari { CariId = 7, Adi = "Müşteri", Kodu = "M1", MuhasebeKodu = "120.01", Koddurumu = "M" });
        snapshot.Malzemeler.Add(new Malzeme { MalzemeId = 5, Kodu = "S1", Adi = "Sandalye", SirketKodu = "01" });
        snapshot.Belgeler.Add(new Belgeler { BelgeId = 10, Turu = 8, CariId = 7, MuhasebeHesabi = 3, GenelToplam = 1200m });
        snapshot.BelgeDetaylari.Add(new BelgeDetaylari { ID = 11, BelgeId = 10, ErpMalzemeId = 5, MalzemeId = 5, MalzemeAdi = "Sandalye", Net = 1000m, Kdv = 200m, KdvOran = 20m, MuhasebeHesabi = 1, KdvMuhasebeHesabi = 2 });

        var rows = new DocumentAccountingProjection(snapshot, new Sirketler { SirketKodu = "01" }).Project(DocumentAccountingKind.Invoice, 10);

        Assert.Equal(3, rows.Count);
        Assert.Contains(rows, r => r.HesapKodu == "600.01" && r.Alacak == 1000m);
        Assert.Contains(rows, r => r.HesapKodu == "391.01" && r.Alacak == 200m);
        Assert.Contains(rows, r => r.HesapKodu == "120.01" && r.Borc == 1200m);
    }
}
