using BrivoVel.Contracts;
namespace BrivoVel.Application;
public interface ICustomerReader
{
    Task<CustomerPage> ReadAsync(CustomerListRequest request,CancellationToken cancellation);
}
