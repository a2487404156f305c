
/*
 * Provides the income statement calculation with stock valuation helpers and its report row type.
 * Stock values are built from the shared erp data, the filter's warehouses, the category set and
 * the per-material movement lookup. The actual costing is handed to FinancialStockValuation or
 * MaterialMovementCalculations. Raporyaz serves as a cancellation checkpoint.
 */
namespace BrivoVel.Application.IncomeStatement;
public sealed partial class IncomeStatementCalculation
{
    private void Raporyaz(string a)
    {
        // Throws OperationCanceledException once the shared token is cancelled, which stops the
        // run at this point.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Keeps materials of the current company whose category is in the set, and movements dated on
    /// or before the date in a filtered warehouse. A null Tarih compares false, so undated rows are
    /// excluded. The per-key values are summed, which gives 0 when nothing matches.
    /// </summary>
    private decimal LastPurchaseStock(DateTime date)
    {
        return FinancialStockValuation.LastPurchase(erp.Malzemeler.Where(m => m.SirketKodu == erp.Company && kategoriler.Contains(m.Kategorikodu)).Select(m => new StockValuationCard(m.MalzemeId, m.Turu, m.FiyatM1, m.FiyatDovizliMaliyet1, m.FiyatDovizliMaliyet1DovizTuru)), erp.BelgeDetaylari.Where(m => m.SirketKodu == erp.Company && m.Tarih <= date && filter.Warehouses.Contains(m.AmbarKodu)).Select(m => new StockValuationMovement(m.MalzemeId, m.AmbarKodu, m.Tarih, m.Turu, m.GirisCikisKodu, m.AnaMiktari, m.Net)), null).Values.Sum();
    }

    /// <summary>
    /// Gives an empty sequence when the material has no entry or a null entry, so callers never
    /// enumerate null.
    /// </summary>
    private IEnumerable<BelgeDetaylari> Movements(int material) { return movements.GetValueOrDefault(material) ?? []; }

    /// <summary>
    /// A null Tarih is passed as DateTime.MinValue, and a null GirisCikisKodu or Turu as 0, before
    /// the FIFO cost is computed for the date and warehouse.
    /// </summary>
    private decimal Fifo(int material, DateTime date, string warehouse)
        => MaterialMovementCalculations.Calculate(Movements(material).Select(r => new MaterialCostMovement(r.ID, r.Tarih ?? DateTime.MinValue, (int)r.GirisCikisKodu.GetValueOrDefault(), (int)r.Turu.GetValueOrDefault(), r.AnaMiktari, r.Net, r.YansiyanAntrepoMasraflariNet, r.YansiyanAntrepoMasraflariFiyat, r.YansiyanGiderlerNet, r.YansiyanGiderlerNetFiyat, r.YansiyanDisTicaretMasraflari, r.YansiyanDisTicaretMasraflariFiyat, r.YansiyanFiyatFarkiHizmetBedeliGelirleri, r.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat, r.AmbarKodu)), date, warehouse).Fifo;

    public class RaporVerisiGelirTablosu
    {
        public string VeriTuru { get; set; }
        public decimal Ay01 { get; set; }
        public decimal Ay02 { get; set; }
        public decimal Ay03 { get; set; }
        public decimal Ay04 { get; set; }
        public decimal Ay05 { get; set; }
        public decimal Ay06 { get; set; }
        public decimal Ay07 { get; set; }
        public decimal Ay08 { get; set; }
        public decimal Ay09 { get; set; }
        public decimal Ay10 { get; set; }
        public decimal Ay11 { get; set; }
        public decimal Ay12 { get; set; }
        public decimal Toplam { get; set; }

        /// <summary>
        /// Decimal addition can overflow; in that case the catch leaves a at 0. Toplam is not
        /// assigned here.
        /// </summary>
        public decimal Topla()
        {
            decimal a = 0;
            try { a = Ay01 + Ay02 + Ay03 + Ay04 + Ay05 + Ay06 + Ay07 + Ay08 + Ay09 + Ay10 + Ay11 + Ay12; }
            catch { }
            return a;
        }

        public bool VeriOransal { get; set; }
        public bool ToplamSatiri { get; set; }
        public bool BoslukSatiri { get; set; }
    }
}
