/*
 * Holds the stateless arithmetic and field lists behind production documents: the print column
 * schema, status labels, recipe scaling, component consumption and cost totals. Header and Lines
 * are ProductionField arrays, so either can be passed as the field list to
 * ProductionDefinitions.Parse. Calculate folds ProductionCostLine values into a
 * ProductionDocumentTotals record. Each property returns a freshly built array.
 */
namespace BrivoVel.Application;

public static class ProductionDocumentPrintSchema
{
    /// <summary>
    /// Each column pairs a name with a type tag (string, decimal, int, boolean, dateTime). The
    /// getter builds a new array on every access, so a caller can change the result without
    /// affecting other callers.
    /// </summary>
    public static ReportDataColumn[] Columns=>[new("Aciklama","string"),new("AnaMiktari","decimal"),new("BelgeNo","string"),new("BolumKodu","string"),new("Brm","string"),new("BrmCarpani","decimal"),new("BrmMaliyet","decimal"),new("BrmSira","int"),new("Durumu","int"),new("HammaddeTutari","decimal"),new("IscilikTutari","decimal"),new("IsEmriId","int"),new("MalzemeAdi","string"),new("MalzemeId","int"),new("MalzemeKodu","string"),new("MalzemeBrm1","string"),new("MalzemeBrm2","string"),new("MalzemeBrm3","string"),new("MalzemeBrmCarpan2","decimal"),new("MalzemeBrmCarpan3","decimal"),new("MalzemeBrmCarpan4","decimal"),new("KoliIcı","decimal"),new("MalzemeBrm1BrutKg","decimal"),new("MalzemeBrm1NetKg","decimal"),new("MalzemeBrm2BrutKg","decimal"),new("MalzemeBrm2NetKg","decimal"),new("Miktar","decimal"),new("No","string"),new("OrtakRecete","boolean"),new("ReceteId","int"),new("Ozelkod","string"),new("BaslangicTarihi","dateTime"),new("SirketKodu","string"),new("Tarih","dateTime"),new("ToplamTutar","decimal"),new("Birim","string"),new("FifoBrmMaliyet","decimal"),new("FifoFaturalar","string"),new("FireMiktar","decimal"),new("FireOran","decimal"),new("ID","int"),new("AmbarId","int"),new("KalemMiktar","decimal"),new("KalemOran","decimal"),new("KalemMalzemeAdi","string"),new("KalemUrunKodu","string"),new("KalemUrunLogref","int"),new("KalemStok","decimal"),new("UretimYapan1","string"),new("UretimYapan2","string"),new("KaliteKontrolSorumlusu","string"),new("UretimMuduru","string"),new("KKontTankDepoNo","string"),new("KKontDolumPaketNo","string"),new("KaliteKontrolKriteri1","string"),new("KaliteKontrolKriteri2","string"),new("KaliteKontrolKriteri3","string"),new("KaliteKontrolKriteri4","string"),new("KaliteKontrolKriteri5","string"),new("KaliteKontrolKriteri6","string"),new("KaliteKontrolKriteri7","string"),new("KaliteKontrolKriteri8","string"),new("KaliteKontrolOlmasiGerekenDeger1","string"),new("KaliteKontrolOlmasiGerekenDeger2","string"),new("KaliteKontrolOlmasiGerekenDeger3","string"),new("KaliteKontrolOlmasiGerekenDeger4","string"),new("KaliteKontrolOlmasiGerekenDeger5","string"),new("KaliteKontrolOlmasiGerekenDeger6","string"),new("KaliteKontrolOlmasiGerekenDeger7","string"),new("KaliteKontrolOlmasiGerekenDeger8","string"),new("KaliteKontrolGozlemlenenDeger1","string"),new("KaliteKontrolGozlemlenenDeger2","string"),new("KaliteKontrolGozlemlenenDeger3","string"),new("KaliteKontrolGozlemlenenDeger4","string"),new("KaliteKontrolGozlemlenenDeger5","string"),new("KaliteKontrolGozlemlenenDeger6","string"),new("KaliteKontrolGozlemlenenDeger7","string"),new("KaliteKontrolGozlemlenenDeger8","string"),new("Sira","int")];
}

/// <summary>
/// In Calculate, Quantity and Waste are added together before being multiplied by Factor and Price.
/// </summary>
public sealed record ProductionCostLine(decimal Quantity,decimal Waste,decimal Factor,decimal Price);
/// <summary>
/// Labor, Expense1, Expense2 and Profit are percentages of Material, and Total is the sum of all
/// five. Unit is Total divided by actual quantity times factor, and Density is Unit scaled by the
/// optional density.
/// </summary>
public sealed record ProductionDocumentTotals(decimal Material,decimal Labor,decimal Expense1,decimal Expense2,decimal Profit,decimal Total,decimal Unit,decimal Density);
public static class ProductionDocuments
{
    /// <summary>
    /// Status codes other than 0, 1 and 2 give an empty string rather than throwing.
    /// </summary>
    public static string Status(int value)=>value switch{0=>"Bekliyor.",1=>"Üretiliyor.",2=>"Üretildi.",_=>string.Empty};
    /// <summary>
    /// Scales a recipe line to the main quantity: with main quantity 50, line ratio 4 and main
    /// ratio 10, the result is 50*4/10 = 20. A zero main ratio throws instead of dividing by zero,
    /// and no rounding is applied.
    /// </summary>
    public static decimal Scale(decimal mainQuantity,decimal lineRatio,decimal mainRatio)=>mainRatio==0?throw new ArgumentException("Reçetenin ana birim oranı sıfır; otomatik hesaplama yapılamıyor."):mainQuantity*lineRatio/mainRatio;
    public static decimal ComponentConsumption(decimal quantity,decimal factor,decimal target,string unit,decimal content)
    {
        if(content==0)throw new ArgumentException("Hammaddenin birim başı bileşen miktarı sıfır olamaz.");
        // Without the percent unit this is quantity*factor*target/content, e.g. 2*3*10/5 = 12. For
        // "%" the value is divided by 100 before the division by content and multiplied by 100
        // after it.
        return quantity*factor*target/(unit=="%"?100:1)/content*(unit=="%"?100:1);
    }
    public static ProductionDocumentTotals Calculate(IEnumerable<ProductionCostLine> lines,decimal actual,decimal factor,decimal labor,decimal expense1,decimal expense2,decimal profit,decimal? density)
    {
        // Waste is costed like consumed quantity: a line with quantity 10, waste 1, factor 1 and
        // price 2 adds 22. An empty sequence gives zero material, and so zero for every total.
        var material=lines.Sum(r=>(r.Quantity+r.Waste)*r.Factor*r.Price);
        var l=material*labor/100;var e1=material*expense1/100;var e2=material*expense2/100;var p=material*profit/100;
        // Continuing the example, labor 10 and expense1 5 on material 22 give 2.2 and 1.1, and
        // with the other rates at zero the total is 25.3. An actual of 11 with factor 1 then gives
        // a unit of 2.3. A zero actual or factor makes the unit 0 instead of throwing.
        var total=material+l+e1+e2+p;var unit=actual*factor==0?0:total/(actual*factor);
        // A null density leaves Density equal to Unit.
        return new ProductionDocumentTotals(material,l,e1,e2,p,total,unit,unit*(density??1));
    }
    /// <summary>
    /// The type strings select the conversion in Parse: integer fields such as IsEmriId need JSON
    /// numbers, and date fields accept an empty string as null.
    /// </summary>
    public static ProductionField[] Header=>[new("No","No","text"),new("Tarih","Tarih Saat","date"),new("Ozelkod","Özel Kodu","text"),new("BolumKodu","Şb / Bölüm","text"),new("Durumu","İşlem Durumu","integer"),new("IsEmriId","İş Emri","integer"),new("AmbarId","Ambar","integer"),new("MalzemeId","Ürün","integer"),new("Miktar","Hedef Miktar","decimal"),new("GercekMiktar","Gerçek Miktar","decimal"),new("Brm","Birimi","text"),new("BrmSira","Birim Sırası","integer"),new("BrmCarpani","Birim Çarpanı","decimal"),new("PartiNo","Parti No","text"),new("SktTarihi","Skt Tarihi","date"),new("ReceteId","Reçete No","integer"),new("Aciklama","Açıklama","text"),new("KKontDolumPaketNo","Dolum Paket No","text"),new("KKontTankDepoNo","Tank Depo No","text"),new("KaliteKontrolSorumlusu","Kalite Kontrol Sorumlusu","text"),new("UretimMuduru","Üretim Müdürü","text"),new("UretimYapan1","Üretim Yapanlar 1","text"),new("UretimYapan2","Üretim Yapanlar 2","text")];
    /// <summary>
    /// Line fields are parsed one line at a time with the same Parse rules, so FireMiktar and
    /// FireOran accept a blank string as 0.
    /// </summary>
    public static ProductionField[] Lines=>[new("MalzemeId","Malzeme","integer"),new("Miktar","Miktar","decimal"),new("Brm","Birimi","text"),new("BrmSira","Birim Sırası","integer"),new("BrmCarpani","Birim Çarpanı","decimal"),new("FireMiktar","Fire Miktarı","decimal"),new("FireOran","Fire Oranı","decimal"),new("Oran","Oran","decimal"),new("AmbarId","Ambar","integer"),new("Aciklama","Satır Açıklaması","text"),new("FifoBrmMaliyet","Maliyet","decimal"),new("ReceteDetayId","Reçete Detay Kimliği","integer")];
}
