using System.Text;
using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

public class InvoiceTests
{
    const string Ns = "xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\"";
    static byte[] Invoice(string lineTax, string headerTax, string extra = "") => Encoding.UTF8.GetBytes($"""
        <Invoice {Ns}><cbc:ProfileID>TICARIFATURA</cbc:ProfileID><cbc:ID>ABC2025000000001</cbc:ID><cbc:UUID>u-1</cbc:UUID><cbc:IssueDate>2025-03-10</cbc:IssueDate><cbc:InvoiceTypeCode>SATIS</cbc:InvoiceTypeCode><cbc:DocumentCurrencyCode>TRY</cbc:DocumentCurrencyCode>
        <cac:AccountingSupplierParty><cac:Party><cac:PartyIdentification><cbc:ID schemeID="VKN">1234567890</cbc:ID></cac:PartyIdentification><cac:PartyName><cbc:Name>Tedarikçi A.Ş.</cbc:Name></cac:PartyName></cac:Party></cac:AccountingSupplierParty>
        {headerTax}{extra}<cac:LegalMonetaryTotal><cbc:TaxExclusiveAmount currencyID="TRY">90</cbc:TaxExclusiveAmount><cbc:PayableAmount currencyID="TRY">108</cbc:PayableAmount></cac:LegalMonetaryTotal>
        <cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode="C62">2</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID="TRY">90</cbc:LineExtensionAmount>
        <cac:AllowanceCharge><cbc:ChargeIndicator>false</cbc:ChargeIndicator><cbc:MultiplierFactorNumeric>0.1</cbc:MultiplierFactorNumeric><cbc:Amount currencyID="TRY">10</cbc:Amount><cbc:BaseAmount currencyID="TRY">100</cbc:BaseAmount></cac:AllowanceCharge>
        {lineTax}<cac:Item><cbc:Name>Vida</cbc:Name><cac:SellersItemIdentification><cbc:ID>V-1</cbc:ID></cac:SellersItemIdentification></cac:Item><cac:Price><cbc:PriceAmount currencyID="TRY">50</cbc:PriceAmount></cac:Price></cac:InvoiceLine></Invoice>
        """);
    const string Vat = """<cac:TaxTotal><cbc:TaxAmount currencyID="TRY">18</cbc:TaxAmount><cac:TaxSubtotal><cbc:TaxableAmount currencyID="TRY">90</cbc:TaxableAmount><cbc:TaxAmount currencyID="TRY">18</cbc:TaxAmount><cbc:Percent>20</cbc:Percent><cac:TaxCategory><cac:TaxScheme><cbc:TaxTypeCode>0015</cbc:TaxTypeCode></cac:TaxScheme></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>""";

    [Fact]
    public void IncomingUblReadsHeaderLinesDiscountsAndVat()
    {
        var document = IncomingInvoiceUbl.Parse(Invoice(Vat, Vat));
        Assert.Equal(("ABC2025000000001", "u-1", new DateTime(2025, 3, 10), "SATIS", "1234567890", "Tedarikçi A.Ş."), (document.Number, document.Uuid, document.Date, document.Type, document.SupplierTaxId, document.SupplierName));
        Assert.Equal((90m, 18m, 108m, 1m), (document.Net, document.Tax, document.Total, document.ExchangeRate));
        var line = Assert.Single(document.Lines);
        Assert.Equal(("V-1", "Vida", "C62", 2m, 50m, 20m, 90m, 18m), (line.Code, line.Name, line.Unit, line.Quantity, line.Price, line.Vat, line.Net, line.Tax));
        Assert.Equal(new decimal[] { 10, 0, 0, 0, 0, 0 }, line.Discounts);
        Assert.Empty(document.Blockers);
    }

    [Fact]
    public void IncomingUblTakesLineVatFromTheDocumentRateAndBlocksUnsupportedTax()
    {
        var document = IncomingInvoiceUbl.Parse(Invoice("", Vat));
        Assert.Equal((20m, 18m), (document.Lines[0].Vat, document.Lines[0].Tax));
        var withholding = """<cac:TaxTotal><cac:TaxSubtotal><cbc:TaxableAmount>90</cbc:TaxableAmount><cbc:TaxAmount>5</cbc:TaxAmount><cbc:Percent>5</cbc:Percent><cac:TaxCategory><cac:TaxScheme><cbc:TaxTypeCode>9015</cbc:TaxTypeCode></cac:TaxScheme></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>""";
        Assert.NotEmpty(IncomingInvoiceUbl.Parse(Invoice(Vat, Vat, withholding)).Blockers);
        Assert.Throws<ArgumentException>(() => IncomingInvoiceUbl.Parse(Encoding.UTF8.GetBytes($"<Invoice {Ns}><cbc:IssueDate>10.03.2025</cbc:IssueDate></Invoice>")));
    }

    [Fact]
    public void InvoiceLineTakesItsDiscountBeforeVatAndALineWithoutMaterialIsRefused()
    {
        var line = new InvoiceLineInput(0, 7, "ADET", 2m, 50m, 20m, [10m, 0, 0, 0, 0, 0]);
        var input = new InvoiceEditInput("sales", 0, "", 8, "A1", new DateTime(2025, 3, 10), 1, "MRK", 1, 0, new DateTime(2025, 3, 10), "", "", "", "", "", 0m, false, [line]);
        var amounts = InvoiceCalculations.Calculate(input);
        Assert.Equal((100m, 10m, 90m, 18m, 108m), (amounts.Gross, amounts.Discount, amounts.Net, amounts.Tax, amounts.Total));
        var refused = Assert.Throws<ArgumentException>(() => InvoiceCalculations.Calculate(input with { Lines = [line with { MaterialId = 0 }] }));
        Assert.Equal("Kalem miktarını, fiyatını, KDV ve altı iskonto oranını kontrol edin.", refused.Message);
    }

    // The check InvoiceEditorService runs before the web editor takes a stored invoice: what it cannot keep whole blocks editing, by name.
    [Fact]
    public void A_cancelled_e_invoice_with_a_special_scenario_is_kept_from_the_web_editor()
    {
        var header = new Dictionary<string, object?> { ["Turu"] = 8, ["Durumu"] = 1, ["Efatura"] = true, ["EfaturaSenaryo"] = 2 };
        Assert.Equal(["Özel e-belge senaryosu/tipi", "İptal/geçersiz belge"], BrivoVel.Server.InvoiceEditorService.StandardBlockers(header, []));
    }

    // What the web editor stores for a line's extra tax: the VAT rate of the selected tax goes with it.
    [Fact]
    public void A_line_with_an_extra_tax_stores_that_tax_s_vat_rate()
    {
        var line = new InvoiceLineInput(0, 7, "ADET", 2m, 50m, 20m, [0m, 0, 0, 0, 0, 0], ExtraTax: new InvoiceExtraTax("4071", 10m, 0m, 18m));
        var input = new InvoiceEditInput("sales", 0, "", 8, "A1", new DateTime(2025, 3, 10), 1, "MRK", 1, 0, new DateTime(2025, 3, 10), "", "", "", "", "", 0m, false, [line]);
        var values = new Dictionary<string, object?>();
        BrivoVel.Server.InvoiceEditorService.ExtraTaxLineValues(line, InvoiceCalculations.Calculate(input).Lines[0], values);
        Assert.Equal((10m, 10m, 18m), (values["EkVergiOrani"], values["EkVergiTutari"], values["EkVergiKdvOrani"]));
    }

    // A VisionPlus sales invoice listed for import keeps its gross total as Gross and its net total as Net.
    [Fact]
    public async Task A_VisionPlus_invoice_keeps_its_gross_and_net_totals_apart()
    {
        using var http = new HttpClient(new VisionPlusStub());
        var profile = new Dictionary<string, object> { ["VisionPlusSalesServiceUrl"] = "http://vp/s", ["VisionPlusCustomerServiceUrl"] = "http://vp/c", ["VisionPlusItemServiceUrl"] = "http://vp/i" };
        var document = Assert.Single(await new BrivoVel.Server.VisionPlusClient(new BrivoVel.Server.IntegrationSoapClient(http), profile).List(0, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), CancellationToken.None));
        Assert.Equal(("", 100m, 90m), (document.Error, document.Gross, document.Net));
    }

    sealed class VisionPlusStub : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var action = request.Headers.GetValues("SOAPAction").Single().Trim('"'); var ns = action[..(action.LastIndexOf('/') + 1)]; var op = action[ns.Length..];
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent($"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><{op}Response xmlns=\"{ns}\"><{op}Result><InvoiceParameter><DocumentDate>2025-03-10</DocumentDate><GrossTotal>100</GrossTotal><NetTotal>90</NetTotal><TotalDiscount>10</TotalDiscount><TotalVat>18</TotalVat><Lines><Line><ItemId>V-1</ItemId><ConvFact2>1</ConvFact2><InvoiceQuantity>2</InvoiceQuantity><Price>50</Price><VatRate>20</VatRate></Line></Lines></InvoiceParameter><ItemParameter /></{op}Result></{op}Response></s:Body></s:Envelope>") });
        }
    }
}
