/*
 * Computes stock cost report rows for one material at a time. Calculate keeps the movements up to
 * the report date and the chosen warehouses, values the remaining stock by one of six methods and
 * adds a funding cost based on how long the stock has been held. It builds a row keyed by Fields,
 * plus a Preview of the inbound movements. Summary totals the resulting items, and Reprice
 * recomputes only the funding columns of existing lines at a new interest.
 */
namespace BrivoVel.Application;

public static class StockCostRules
{
    /// <summary>
    /// Row keys written by Calculate; Titles holds the display header for each key at the same
    /// index, so the two arrays must change together.
    /// </summary>
    public static readonly string[] Fields = new[]{"MalzemeKodu","MalzemeAdi","StokMiktari","MalzemeTuru","AnaBrm","StoktaDurmaGunu","BrmMaliyet","ToplamTutar","FonlamaOrani","FonlamaMaliyeti","FonlamaDahilBrmMaliyet","FonlamaDahilTutar","BelgedekiMaliyet","YansiyanMasraflar","YansiyanGelirler","DovizliBrmMaliyet"};
    public static readonly string[] Titles = new[]{"Malzeme Kodu","Malzeme Adı","Stok Miktarı","Malzeme Türü","Ana Brm","Stokta Durma Günü","Brm Maliyet","Toplam Tutar","Fonlama Oranı %","Fonlama Maliyeti","Fonlama Dahil Brm Maliyet","Fonlama Dahil Tutar","Belgedeki Maliyet","Yansıyan Masraflar","Yansıyan Gelirler","Dövizli Brm Maliyet"};
    /// <summary>
    /// Keys of each Preview dictionary, paired by index with PreviewTitles.
    /// </summary>
    public static readonly string[] PreviewFields = new[]{"Tarih","No","FisTuru","Miktar","HesaplananMiktar","NetBrmMaliyet","NetTutar","YansiyanMasraflarToplami","MasrafDahilBrmMaliyet","MasrafDahilTutar"};
    public static readonly string[] PreviewTitles = new[]{"Tarih","No","Fiş Türü","Miktar","Hesaplanan Miktar","Net Brm Maliyet","Net Tutar","Yansıyan Masraflar Toplamı","Masraf Dahil Brm Maliyet","Masraf Dahil Net Tutar"};
    /// <summary>
    /// Last second of the day, so movements at any time on the report date are included.
    /// </summary>
    public static DateTime End(DateOnly date) => date.ToDateTime(new TimeOnly(23, 59, 59));
    public static void Validate(StockCostFilter f)
    {
        if (f.Date < new DateOnly(1753,1,1) || f.Date > new DateOnly(9999,12,30)) throw new ArgumentException("Geçerli bir stok tarihi seçin.");
        if (f.Method is < 0 or > 5) throw new ArgumentException("Maliyet yöntemi geçersiz.");
        if (f.Warehouses is null || f.Warehouses.Length == 0) throw new ArgumentException("Lütfen en az bir ambar seçin.");
        // Warehouses, Categories and Groups are each capped at 500 entries of at most 100
        // characters; null Categories or Groups pass.
        foreach (var values in new[] { f.Warehouses, f.Categories, f.Groups })
            if (values is not null && (values.Length > 500 || values.Any(v => v is null || v.Length > 100))) throw new ArgumentException("Filtre seçimi geçersiz veya çok geniş.");
    }
    /// <summary>
    /// Missing keys and null values read as zero; a non-numeric value makes Convert throw.
    /// </summary>
    static decimal N(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0);
    static decimal Expenses(MaterialCostMovement m) => (m.WarehouseUnitCost ?? 0) + (m.ExpenseUnit ?? 0) + (m.ForeignUnit ?? 0);
    static decimal Document(MaterialCostMovement m) => (m.Quantity ?? 0) == 0 ? 0 : (m.Net ?? 0) / m.Quantity.Value;
    /// <summary>
    /// Landed unit cost is the document unit price plus warehouse, expense and foreign unit
    /// charges, minus income per unit.
    /// </summary>
    static decimal Cost(MaterialCostMovement m) => Document(m) + Expenses(m) - (m.IncomeUnit ?? 0);
    /// <summary>
    /// Divides by the rate only for a non-lira currency with a positive rate other than 1;
    /// otherwise the cost comes back unchanged.
    /// </summary>
    static decimal Foreign(decimal cost, StockCostMovement m) => (!string.IsNullOrWhiteSpace(m.Currency) && !new[] { "TRY", "TL", "TRL" }.Contains(m.Currency.ToUpperInvariant()) && m.Rate > 0 && m.Rate != 1) ? cost / m.Rate : cost;
    public static string MaterialType(int type) => type switch { 0 => "Ticari Malzeme", 1 => "Hammadde", 2 => "Yarı Mamül", 3 => "Mamül", 4 => "Hizmet Kartı", 5 => "Sınıf Ağacı", 6 => "Sınıf Ağacı Hizmet", 7 => "Depozitolu Malzeme", 8 => "Hurda Ürün", 9 => "Sarf Malzemesi", 10 => "Taslak Malzeme", 11 => "Karma Koli", _ => "" };
    public static StockCostItem? Calculate(StockCostFilter f, IReadOnlyDictionary<string, object?> card, IEnumerable<StockCostMovement> source, bool allWarehouses, IEnumerable<StockCostPrice> prices)
    {
        Validate(f);
        var rows = source.Where(m => m.Cost.Date <= End(f.Date)).ToArray();
        // With ProducedOnly, a material with no inbound type-26 movement up to the date yields no
        // row.
        if (f.ProducedOnly && !rows.Any(m => m.Cost.Direction == 1 && m.Cost.Type == 26)) return null;
        int Age(StockCostMovement m) => Math.Max(0, (f.Date.ToDateTime(TimeOnly.MinValue) - m.Cost.Date.Date).Days);
        // Uses the first positive list price of that type, else the card field floored at zero.
        decimal Price(int type, string field) => prices.FirstOrDefault(p => p.Type == type && p.Price > 0)?.Price ?? Math.Max(0, N(card, field));
        // Newest first, with ties broken by higher Id, so the method 0 walk consumes the latest
        // receipts first.
        var ordered = rows.Where(m => allWarehouses || f.Warehouses.Contains(m.Cost.Warehouse)).OrderByDescending(m => m.Cost.Date).ThenByDescending(m => m.Cost.Id).ToArray();
        // Net balance, with Direction 1 counting in and -1 counting out; zero or negative stock
        // yields no row.
        decimal currentStock = ordered.Sum(m => (m.Cost.Quantity ?? 0) * m.Cost.Direction);
        if (currentStock <= 0) return null;
        var ins = ordered.Where(m => m.Cost.Direction == 1).ToArray();
        decimal qty=0,total=0,funding=0,net=0,document=0,expense=0,income=0,foreign=0;
        // Method 0 values the current stock from the newest receipts backward: stock 15 against
        // receipts of 10 then 8, newest first, takes 10 and then 5.
        if (f.Method == 0)
        {
            decimal remaining = currentStock;
            foreach (var m in ins)
            {
                var q = m.Cost.Quantity ?? 0; if (remaining <= 0) break; if(q<=0) continue;
                decimal take = Math.Min(remaining,q), unit = Cost(m.Cost), value = unit*take;
                // Funding for each layer is value/100 × age/30 × Interest, so 1000 held 60 days at
                // Interest 2 gives 10 × 4 = 40; net sums age × quantity as a day weight.
                qty += take; total += value; funding += value/100*((decimal)Age(m)/30*f.Interest);
                net += (decimal)Age(m)*take; document += Document(m.Cost)*take; expense += Expenses(m.Cost)*take; income += (m.Cost.IncomeUnit??0)*take; foreign += Foreign(unit,m)*take; remaining -= take;
            }
            if (qty <= 0) return null;
        }
        else
        {
            StockCostMovement? m = null;
            // Method 1 prefers the newest inbound movement of type 1 or 11, falling back to the
            // newest inbound when that one has no quantity or no positive cost.
            if (f.Method == 1) { m = ins.FirstOrDefault(x => x.Cost.Type is 1 or 11); if (m is null || (m.Cost.Quantity ?? 0) <= 0 || Cost(m.Cost) <= 0) m = ins.FirstOrDefault(); }
            // Method 2 takes the newest outbound movement of type 7, 8, 9, 17 or 18.
            if (f.Method == 2) m = ordered.FirstOrDefault(x => x.Cost.Direction == -1 && x.Cost.Type is (7 or 8 or 9 or 17 or 18));
            decimal unit=0;
            if (m is not null){ document=Document(m.Cost); expense=Expenses(m.Cost); income=m.Cost.IncomeUnit??0; unit=document+expense-income; foreign=Foreign(unit,m); }
            if (f.Method >= 3)
            {
                // Methods 3, 4 and 5 use the type 2, 1 and 0 prices; method 4 falls back to the
                // type 2 price when its own is zero.
                decimal main=Price(2,"FiyatM1"), base_=f.Method==3?main:f.Method==4?Price(1,"FiyatA1"):Price(0,"FiyatS1"); if(f.Method==4&&base_<=0)base_=main; unit=base_; document=foreign=unit;
            }
            // Age comes from the chosen movement, or from the newest receipt when none was chosen;
            // with no receipts the age is zero.
            var aged = m ?? ins.FirstOrDefault();
            qty=currentStock; total=unit*qty; net=(decimal)(aged is null ?0:Age(aged))*qty;
            // Same funding formula as method 0, applied once to the whole stock, with net/qty as
            // its single age.
            funding=total/100*(net/qty/30*f.Interest);
            // Per-unit components are scaled to totals so that the shared division by qty below
            // works for every method.
            document*=qty; expense*=qty; income*=qty; foreign*=qty;
        }
        decimal day=net/qty;
        var row=new Dictionary<string, object?>{["id"]=card.GetValueOrDefault("MalzemeId"),["MalzemeKodu"]=card.GetValueOrDefault("Kodu")??"",["MalzemeAdi"]=card.GetValueOrDefault("Adi")??"",["MalzemeTuru"]=MaterialType((int)N(card,"Turu")),["AnaBrm"]=card.GetValueOrDefault("Brm1")??""};
        row["StokMiktari"]=decimal.Round(qty,3); row["StoktaDurmaGunu"]=decimal.Round(day,2); row["BrmMaliyet"]=decimal.Round(total/qty,3); row["ToplamTutar"]=decimal.Round(total,2);
        // Method 0 reports the effective rate funding/total × 100 across its layers; the other
        // methods report age/30 × Interest directly.
        row["FonlamaOrani"]=decimal.Round(f.Method==0?(total==0?0:funding/total*100):day/30*f.Interest,3); row["FonlamaMaliyeti"]=decimal.Round(funding,2);
        row["FonlamaDahilBrmMaliyet"]=decimal.Round((total+funding)/qty,3); row["FonlamaDahilTutar"]=decimal.Round(total+funding,2);
        row["BelgedekiMaliyet"]=decimal.Round(document/qty,3); row["YansiyanMasraflar"]=decimal.Round(expense/qty,3); row["YansiyanGelirler"]=decimal.Round(income/qty,3); row["DovizliBrmMaliyet"]=decimal.Round(foreign/qty,3);
        // The rounded stock quantity is what Preview allocates across the receipts.
        var preview = Preview(ins, N(row, "StokMiktari"));
        return new StockCostItem(row, preview, qty, total, funding, net);
    }
    /// <summary>
    /// Allocates remaining across the rows in the order given (newest first from Calculate); rows
    /// past it get 0. Stored expense and income totals win, and when one is zero its per-unit value
    /// times quantity is used instead.
    /// </summary>
    public static Dictionary<string,object?>[] Preview(IEnumerable<StockCostMovement> rows, decimal remaining) => rows.Select(m => { var c=m.Cost; decimal q=c.Quantity??0; decimal h=q>0&&remaining>0?Math.Min(q,remaining):0; remaining-=h; decimal ex=(c.WarehouseCost??0)+(c.Expense??0)+(c.ForeignCost??0); if(ex==0&&q>0)ex=Expenses(c)*q; decimal inc=c.Income??0; if(inc==0&&q>0)inc=(c.IncomeUnit??0)*q; decimal tot=(c.Net??0)+ex-inc; return new Dictionary<string,object?>{["id"]=c.Id,["Tarih"]=c.Date,["No"]=m.Number,["FisTuru"]=m.TypeName,["Miktar"]=decimal.Round(q,3),["HesaplananMiktar"]=decimal.Round(h,3),["NetBrmMaliyet"]=decimal.Round(Document(c),2),["NetTutar"]=decimal.Round(c.Net??0,2),["YansiyanMasraflarToplami"]=decimal.Round(ex,2),["MasrafDahilBrmMaliyet"]=decimal.Round(q==0?0:tot/q,2),["MasrafDahilTutar"]=decimal.Round(tot,2)}; }).ToArray();
    /// <summary>
    /// AverageWeightedDay divides the summed DayWeight by total quantity; zero quantity gives 0 for
    /// both averages.
    /// </summary>
    public static object Summary(IReadOnlyList<StockCostItem> items){var qty=items.Sum(i=>i.Quantity);var total=items.Sum(i=>i.Total);var fund=items.Sum(i=>i.Funding);return new{RecordCount=items.Count,Quantity=qty,Total=total,Funding=fund,FundedTotal=total+fund,AverageUnitCost=qty==0?0:total/qty,AverageWeightedDay=qty==0?0:items.Sum(i=>i.DayWeight)/qty};}
    public static object Reprice(StockCostFundingRequest request)
    {
        if (request.Lines is null || request.Lines.Length > 10000) throw new ArgumentException("Fonlama satırları geçersiz.");
        decimal total=0,funding=0;
        // Totals build up inside the Select, so ToArray must run before they are read on the next
        // line; negative days count as zero.
        var rows=request.Lines.Select(r=>{decimal days=Math.Max(0,r.Days),rate=days/30*request.Interest,f=r.Total/100*rate;total+=r.Total;funding+=f;return new Dictionary<string,object?>{["id"]=r.Id,["FonlamaOrani"]=decimal.Round(rate,3),["FonlamaMaliyeti"]=decimal.Round(f,2),["FonlamaDahilBrmMaliyet"]=decimal.Round(r.UnitCost+(r.Quantity==0?0:f/r.Quantity),3),["FonlamaDahilTutar"]=decimal.Round(r.Total+f,2)};}).ToArray();
        return new{Rows=rows,Funding=funding,FundedTotal=total+funding};
    }
}
