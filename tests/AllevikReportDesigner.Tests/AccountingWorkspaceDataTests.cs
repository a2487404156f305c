using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;
using Quantum.ReportDesigner;
using Xunit;

public class AccountingWorkspaceDataTests
{
    [Fact]
    public void AmountsAndDatesKeepTheirValueUnderTurkishCulture()
    {
        // GatewayModule runs accounting pages under tr-TR; the server writes amounts as JSON numbers and dates as ISO text.
        var culture = Thread.CurrentThread.CurrentCulture;
        // tr-TR uses a comma as its decimal separator. Any culture-bound parse of 1234.56, 0.5 or
        // 99.9 would change the value. The finally puts the thread's culture back.
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        try
        {
            var ledger = AccountingWorkspaceData.Table(JObject.Parse("{\"mode\":\"analytic\",\"items\":[{\"HesapKodu\":\"100\",\"Tarih\":\"2026-01-13T00:00:00\",\"Borc\":1234.56,\"Alacak\":0.5}]}"));
            Assert.Equal(1234.56m, ledger.Rows[0]["Borc"]);
            Assert.Equal(0.5m, ledger.Rows[0]["Alacak"]);
            Assert.Equal(new System.DateTime(2026, 1, 13), ledger.Rows[0]["Tarih"]);
            var tax = InvoiceTaxWorkbook.Table(JObject.Parse("{\"mode\":\"invoice-tax\",\"columns\":[{\"field\":\"Matrah\",\"numeric\":true}],\"items\":[{\"Matrah\":99.9}]}"));
            Assert.Equal(99.9m, tax.Rows[0]["Matrah"]);
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }
}
