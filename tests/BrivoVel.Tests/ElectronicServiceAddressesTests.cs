using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

public class ElectronicServiceAddressesTests
{
    [Fact]
    public void BlankCompanyFieldFallsBackToIntegratorDefaultAndBadAddressIsRefused()
    {
        // A whitespace-only value counts as blank, so Query falls back to DefaultQuery; the ftp
        // address is refused, not replaced by a default.
        var company = new Dictionary<string, object?> { [ElectronicServiceAddresses.Query] = "  ", [ElectronicServiceAddresses.Invoice] = "ftp://x" };
        Assert.Equal(ElectronicServiceAddresses.DefaultQuery, ElectronicServiceAddresses.Resolve(company, ElectronicServiceAddresses.Query));
        Assert.ThrowsAny<Exception>(() => ElectronicServiceAddresses.Resolve(company, ElectronicServiceAddresses.Invoice));
    }
}
