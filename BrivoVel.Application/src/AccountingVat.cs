/*
 * Filters VAT report documents by date range, source, direction and electronic kind, and turns
 * each match into a row keyed by the names in Columns. Create calls Validate before filtering, so
 * a bad filter throws before any document is read. InvoiceType maps a numeric invoice type to a
 * direction and a VAT sign, and Create does not call it.
 */
using BrivoVel.Application;

namespace BrivoVel.Application;

public sealed record AccountingVatDocument(string Source, int Id, int Type, DateTime Date, string Number, string DocumentNumber, string Customer, string Electronic, string Direction, decimal? Base, decimal Vat, decimal Withholding, decimal ExportVat, string Description);

public static class AccountingVatRules
{
    /// <summary>
    /// Each key that Create writes into a row matches one of these fifteen names, so a column added
    /// here needs a matching entry there.
    /// </summary>
    public static readonly ReportDataColumn[] Columns =
    [
        new("Source","string"),new("Id","int"),new("Type","int"),new("Tarih","datetime"),new("No","string"),new("BelgeNo","string"),new("CariAdi","string"),new("Elektronik","string"),new("Yon","string"),new("Matrah","decimal"),new("Kdv","decimal"),new("Tevkifat","decimal"),new("BrutKdv","decimal"),new("IhracKayitliKdv","decimal"),new("Aciklama","string")];
    public static void Validate(AccountingVatFilter f)
    {
        // From must fall in year 1753 or later, To may not be DateOnly.MaxValue, and an empty
        // range where From is after To is rejected.
        if (f.From.Year < 1753 || f.To == DateOnly.MaxValue || f.From > f.To) throw new ArgumentException("KDV raporu tarih veya kapsam seçimi geçersiz.");
        if (f.Source is not ("all" or "invoice" or "dekont") || f.Direction is not ("all" or "purchase" or "sale") || f.Electronic is not ("all" or "e-invoice" or "e-archive" or "paper")) throw new ArgumentException("KDV raporu tarih veya kapsam seçimi geçersiz.");
    }
    /// <summary>
    /// Example: type 6 gives ("purchase", -1) and type 3 gives ("sale", -1); any type outside 1–10
    /// throws.
    /// </summary>
    public static (string Direction,int VatSign) InvoiceType(int type) => type switch
    {1 or 2 or 4 or 5 => ("purchase",1),6 => ("purchase",-1),3 => ("sale",-1),7 or 8 or 9 or 10 => ("sale",1),_ => throw new ArgumentException("KDV fatura türü geçersiz.")};
    public static ReportDataTable Create(IEnumerable<AccountingVatDocument> source,AccountingVatFilter f)
    {
        Validate(f);
        // Only the date part is compared, so a document at 23:59 on To is still included. BrutKdv
        // is Vat plus Withholding, for example 18 + 2 = 20. A non-e-invoice, non-e-archive
        // document shows as Dekont only when its source is dekont; any direction other than
        // purchase shows as Satış.
        var rows = source.Where(d=>DateOnly.FromDateTime(d.Date)>=f.From&&DateOnly.FromDateTime(d.Date)<=f.To&&(f.Source=="all"||d.Source==f.Source)&&(f.Direction=="all"||d.Direction==f.Direction)&&(f.Electronic=="all"||d.Electronic==f.Electronic)).Select(d=>new Dictionary<string,object?>{["Source"]=d.Source,["Id"]=d.Id,["Type"]=d.Type,["Tarih"]=d.Date,["No"]=d.Number,["BelgeNo"]=d.DocumentNumber,["CariAdi"]=d.Customer,["Elektronik"]=d.Electronic switch{"e-invoice"=>"E-Fatura","e-archive"=>"E-Arşiv",_=>d.Source=="dekont"?"Dekont":"Fatura"},["Yon"]=d.Direction=="purchase"?"Alış":"Satış",["Matrah"]=d.Base,["Kdv"]=d.Vat,["Tevkifat"]=d.Withholding,["BrutKdv"]=d.Vat+d.Withholding,["IhracKayitliKdv"]=d.ExportVat,["Aciklama"]=d.Description}).ToArray();
        return new("KdvRaporu",Columns,rows);
    }
}
