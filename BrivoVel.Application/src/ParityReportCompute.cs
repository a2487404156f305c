namespace BrivoVel.Application;

/// <summary>
/// Pre-accounting side of the customer control (parity) report: sums each customer's movements
/// (CariHareketleri) of the company dated from..to, both ends included. Hidden documents
/// (GizliBelge) count towards BakiyeGizli only.
/// </summary>
public static class ParityReportCompute
{
    public static AccountingInventoryReportPayload ComputeCustomerControl(AccountingInventoryProjection.Snapshot data, string company, DateTime from, DateTime to)
    {
        var payload = new AccountingInventoryReportPayload();
        foreach (var cari in data.Cariler.Where(c => c.SirketKodu == company).OrderBy(c => c.Kodu))
        {
            var hareketler = data.CustomerMovements(cari.CariId).Where(h => h.SirketKodu == company && h.Tarih >= from && h.Tarih <= to).ToList();
            var acik = hareketler.Where(h => h.GizliBelge != true).ToList();
            var gizli = hareketler.Where(h => h.GizliBelge == true).ToList();
            decimal borc = acik.Sum(h => h.Borc ?? 0), alacak = acik.Sum(h => h.Alacak ?? 0);
            payload.Rows.Add(new AccountingLineDto
            {
                Cari = cari,
                HareketSayisi = hareketler.Count,
                ToplamBorc = borc,
                ToplamAlacak = alacak,
                BakiyeGizliOlmayan = borc - alacak,
                BakiyeGizli = gizli.Sum(h => (h.Borc ?? 0) - (h.Alacak ?? 0))
            });
        }
        return payload;
    }
}
