using BrivoVel.Contracts;
namespace BrivoVel.Application;
/// <summary>Reads one page of the customer list; the server hands a SQL or a demo reader.</summary>
public interface ICustomerReader
{
    Task<CustomerPage> ReadAsync(CustomerListRequest request,CancellationToken cancellation);
}
