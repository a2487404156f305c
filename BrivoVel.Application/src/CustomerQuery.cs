/*
 * Checks a customer list request's paging, text lengths, status, type, sort field and grid
 * filters. It then passes the reader a copy with the search text trimmed.
 */
using BrivoVel.Contracts;
namespace BrivoVel.Application;
public sealed class CustomerQuery(ICustomerReader reader)
{
    public Task<CustomerPage> ExecuteAsync(CustomerListRequest request,CancellationToken cancellation)
    {
        if(request.Page is<1 or>100000 || request.PageSize is<1 or>100)throw new ArgumentException("Sayfa veya sayfa boyutu geçersiz.");
        if(new[]{request.Search,request.Code,request.Name,request.City,request.Usage,request.Sector,request.BeforeCode,request.AfterCode}.Any(x=>x?.Length>100))throw new ArgumentException("Filtre en fazla 100 karakter olabilir.");
        if(request.Status is not("all" or "allactive" or "active" or "passive") || !CustomerListFilters.IsValid(request.Type))throw new ArgumentException("Cari durum/tür filtresi geçersiz.");
        _=GridFilters.Fields.ContainsKey(request.Sort)?true:throw new ArgumentException("Sıralama alanı desteklenmiyor.");
        // Parsed only as a check; the result is discarded, and the raw Filters reach the reader
        // unchanged.
        _=GridFilters.Parse(request.Filters);
        return reader.ReadAsync(request with{Search=request.Search?.Trim()},cancellation);
    }
}
