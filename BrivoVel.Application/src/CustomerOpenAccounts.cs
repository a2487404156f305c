/*
 * Defines the open-accounts report filter and the rules that check it. Each mode maps to a numeric
 * report type. Validate rejects bad dates, ranges and lists. FromPrint turns a print request into
 * a filter, validates it and requires it to agree with the print fields.
 */
namespace BrivoVel.Application;
public sealed record CustomerOpenAccountsFilter(string Mode,DateOnly To,string CodeFrom="",string CodeTo="",string Status="all",
    string[]? Groups=null,string[]? Subgroups=null,string[]? Special1=null,string[]? Special2=null,string[]? Special3=null,string[]? Special4=null,string[]? Special5=null,
    int[]? Usages=null,int[]? Sectors=null,int[]? Salespeople=null,int[]? RouteDays=null,string Visibility="all",string[]? Departments=null,int CustomerId=0,
    DateOnly? From=null);
public static class CustomerOpenAccountsRules
{
    /// <summary>
    /// Unknown modes throw, so calling this also validates Mode.
    /// </summary>
    public static int Type(string mode)=>mode switch{"collection"=>5,"payment"=>6,"detailed-payment"=>11,_=>throw new ArgumentException("Kapanmamış hesap rapor modu geçersiz.")};
    public static void Validate(CustomerOpenAccountsFilter f)
    {
        _ = Type(f.Mode);
        // Detailed-payment needs a From in year 1753 or later that is not after To, and no route
        // days, visibility or departments filter.
        if(f.Mode=="detailed-payment" && !(f.From is {} start && start.Year>=1753 && start<=f.To && f.RouteDays is null && f.Visibility=="all" && f.Departments is null or {Length:0}))throw new ArgumentException("Detaylı ödeme raporu için geçerli vade aralığı seçin; uygulanmayan filtre göndermeyin.");
        // To equal to DateOnly.MaxValue is refused because End adds a day to it, which would
        // overflow.
        if(f.To.Year<1753 || f.To==DateOnly.MaxValue || f.CodeFrom is null || f.CodeTo is null || f.CodeFrom.Length>100 || f.CodeTo.Length>100 || f.CustomerId<0 || f.Status is not("all" or "active" or "inactive") || f.Visibility is not("all" or "normal" or "hidden"))
            throw new ArgumentException("Kapanmamış hesap rapor filtreleri geçersiz.");
        if(f.Mode=="payment" && f.Visibility!="all")throw new ArgumentException("ERP ödeme raporu belge görünümü filtresi uygulamaz.");
        // Each string list may hold at most 500 non-blank entries of up to 100 characters; null
        // means no filter.
        foreach(var values in new[]{f.Groups,f.Subgroups,f.Special1,f.Special2,f.Special3,f.Special4,f.Special5,f.Departments})if(values is not null&&(values.Length>500||values.Any(v=>string.IsNullOrWhiteSpace(v)||v.Length>100)))throw new ArgumentException("Rapor kod seçimleri geçersiz.");
        foreach(var values in new[]{f.Usages,f.Sectors,f.Salespeople})if(values is not null&&(values.Length>500||values.Any(v=>v<0)))throw new ArgumentException("Rapor seçimleri geçersiz.");
        // Route days allow up to seven distinct values from 1 to 7.
        if(f.RouteDays is not null&&(f.RouteDays.Length>7||f.RouteDays.Any(d=>d is<1 or>7)||f.RouteDays.Distinct().Count()!=f.RouteDays.Length))throw new ArgumentException("Rut günü seçimi geçersiz.");
    }
    public static DateTime End(DateOnly day)=>day.ToDateTime(TimeOnly.MinValue).AddDays(1).AddMilliseconds(-941);
    public static CustomerOpenAccountsFilter FromPrint(ReportPrintFilter input)
    {
        // Only module 2 print requests of types 5, 6 or 11 pass, with no document, cash, project
        // or material selection and no pending-only flag.
        if(!(input.Module==2 && input.Type is 5 or 6 or 11 && input.DocumentId==0 && input.CashIds is null or {Length:0} && input.ProjectIds is null or {Length:0} && input.MaterialIds is null or {Length:0} && !input.PendingOnly))
            throw new ArgumentException("Kapanmamış hesap baskı filtresi geçersiz.");
        // An attached OpenAccounts filter is used as is; otherwise one is built from the print
        // fields, keeping From only for type 11.
        var filter=input.OpenAccounts ?? new(input.Type==5?"collection":input.Type==6?"payment":"detailed-payment",input.To??throw new ArgumentException("Son tarih gerekli."),"","","all",null,null,null,null,null,null,null,null,null,null,null,input.Visibility,input.Departments,input.CustomerId,input.Type==11?input.From:null);
        Validate(filter);
        if(input.Type==11 && filter.From!=input.From)throw new ArgumentException("Baskı vade başlangıcı uyuşmuyor.");
        // A supplied filter must match the print request. Null and empty department lists count as
        // equal, and a null print To never matches.
        if(Type(filter.Mode)!=input.Type || filter.To!=input.To || filter.CustomerId!=input.CustomerId || filter.Visibility!=input.Visibility || !(filter.Departments??Array.Empty<string>()).SequenceEqual(input.Departments??Array.Empty<string>()))throw new ArgumentException("Baskı ile rapor kapsamı uyuşmuyor.");
        return filter;
    }
}
