/*
 * Builds a SALESINVOICES XML document from loosely typed row dictionaries and returns it as UTF-8
 * bytes. Each invoice header row becomes one INVOICE with a single DISPATCH that repeats its
 * totals. Detail rows matching that header's id and type become TRANSACTION lines, each followed
 * by up to seven discount lines made by Discount. Related rows are found by integer id through
 * small converters that substitute defaults for missing fields. A missing invoice date or material
 * card throws before serialization starts, so no bytes are returned.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using BrivoVel.Application.DataTransferLbs;

namespace BrivoVel.Application;

/// <summary>WinLOGO SALESINVOICES XML generator; no file is returned when a line's material card is missing.</summary>
public static class DataTransferXmlExport
{
    /// <summary>
    /// A missing key or null value gives 0. Any other value goes through Convert.ToDecimal with
    /// invariant culture, so a non-numeric string throws rather than defaulting.
    /// </summary>
    private static decimal D(IReadOnlyDictionary<string,object?> row, string field) => row.TryGetValue(field, out var v) && v is not null ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m;
    /// <summary>
    /// The cast truncates toward zero, so 2.9 becomes 2. A value outside int range throws
    /// OverflowException.
    /// </summary>
    private static int I(IReadOnlyDictionary<string,object?> row, string field) => (int)D(row, field);
    /// <summary>
    /// An absent key gives null. A key holding null goes through Convert.ToString, which gives an
    /// empty string.
    /// </summary>
    private static string? S(IReadOnlyDictionary<string,object?> row, string field) => row.TryGetValue(field, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
    /// <summary>
    /// DateTime.MinValue marks a missing or null date; Build tests for it.
    /// </summary>
    private static DateTime Date(IReadOnlyDictionary<string,object?> row, string field) => row.TryGetValue(field, out var v) && v is not null ? Convert.ToDateTime(v, CultureInfo.InvariantCulture) : DateTime.MinValue;

    /// <summary>
    /// Every lookup is a linear scan. SingleOrDefault throws InvalidOperationException when two
    /// rows share an id, which aborts the whole export.
    /// </summary>
    public static byte[] Build(IReadOnlyList<Dictionary<string,object?>> invoices, IReadOnlyList<Dictionary<string,object?>> details, IReadOnlyList<Dictionary<string,object?>> customers, IReadOnlyList<Dictionary<string,object?>> materials, IReadOnlyList<Dictionary<string,object?>> salespeople, IReadOnlyList<Dictionary<string,object?>> barcodes, IReadOnlyList<Dictionary<string,object?>> paymentTypes)
    {
        var payload = new SALESINVOICES { INVOICE = [] };
        foreach (var h in invoices)
        {
            // Id and type together identify a header; detail rows must match both.
            int id = I(h, "BelgeId"), type = I(h, "Turu");
            var dt = Date(h, "Tarih");
            if (dt == DateTime.MinValue) throw new ArgumentException("XML fatura tarihi bulunamadı.");
            // Without a matching customer, ARPCODE becomes an empty string and EDESCRIPTION null.
            // Rows lacking CariId read as 0, so they match each other.
            var customer = customers.SingleOrDefault(c => I(c, "CariId") == I(h, "CariId"));
            var sp = salespeople.SingleOrDefault(p => I(p, "PlasiyerId") == I(h, "PlasiyerId"));
            // Missing timestamps read as MinValue, which yields hour, minute and second 0.
            var c = Date(h, "EklemeZamani"); var m = Date(h, "DuzeltmeZamani");
            // Dates are written as two-digit day, two-digit month and four-digit year, separated
            // by spaces. GenelToplam feeds TOTALNET, TCNET and RCNET, with the decimal totals
            // narrowed to double.
            var invoice = new INVOICE { TYPE = type, NUMBER = S(h, "No"), DATE = dt.ToString("dd MM yyyy", CultureInfo.InvariantCulture), TIME = 137502001, ARPCODE = customer is null ? "" : S(customer, "Kodu"), POSTFLAGS = 247, VATRATE = 18, TOTALDISCOUNTS = (double)D(h,"Isk"), TOTALDISCOUNTED = (double)D(h,"Net"), TOTALVAT = (double)D(h,"Kdv"), TOTALGROSS = (double)D(h,"Brut"), TOTALNET = (double)D(h,"GenelToplam"), TCNET = (double)D(h,"GenelToplam"), RCNET = (double)D(h,"GenelToplam"), RCXRATE = 1, PRINTCOUNTER = 1, CREATEDBY = I(h,"EkleyenKullaniciId"), DATECREATED = dt.ToString("dd MM yyyy", CultureInfo.InvariantCulture), HOURCREATED = c.Hour, MINCREATED = c.Minute, SECCREATED = c.Second, MODIFIEDBY = I(h,"DuzeltenKullaniciId"), DATEMODIFIED = m.Date, HOURMODIFIED = m.Hour, MINMODIFIED = m.Minute, SECMODIFIED = m.Second, SALESMANCODE = sp is null ? null : S(sp,"Kodu"), SHIPPINGAGENT = 1, DATAREFERENCE = id, DEDUCTIONPART1 = 2, DEDUCTIONPART2 = 3, AFFECTRISK = 1, DOCDATE = dt.ToString("dd MM yyyy", CultureInfo.InvariantCulture), PROFILEID = 2, ESTATUS = 10, EDESCRIPTION = customer is null ? null : S(customer,"EfaturaPkEtiketi"), EDURATIONTYPE = 10, TOTALNETSTR = "", EXIMVAT = 0, EARCHIVEDETRINTPAYMENTTYPE = 0,
                TRANSACTIONS = new TRANSACTIONS{TRANSACTION=[]}
            };
            // The dispatch copies number, date, codes and users from the invoice, but keeps its
            // totals as decimal.
            invoice.DISPATCHES = new DISPATCHES { DISPATCH = new DISPATCH { TYPE=type, NUMBER=invoice.NUMBER, DATE=invoice.DATE, TIME=137502001, INVOICENUMBER=invoice.NUMBER, ARPCODE=invoice.ARPCODE, INVOICED=1, TOTALDISCOUNTS=D(h,"Isk"), TOTALDISCOUNTED=D(h,"Net"), TOTALVAT=D(h,"Kdv"), TOTALGROSS=D(h,"Brut"), TOTALNET=D(h,"GenelToplam"), RCRATE=1, RCNET=D(h,"GenelToplam"), CREATEDBY=invoice.CREATEDBY, DATECREATED=invoice.DATECREATED, HOURCREATED=c.Hour, MINCREATED=c.Minute, SECCREATED=c.Second, MODIFIEDBY=invoice.MODIFIEDBY, DATEMODIFIED=m.Date, HOURMODIFIED=m.Hour, MINMODIFIED=m.Minute, SECMODIFIED=m.Second, SALESMANCODE=invoice.SALESMANCODE, DATAREFERENCE=id, SHIPPINGAGENT=1, ORIGNUMBER=invoice.NUMBER, DEDUCTIONPART1=2, DEDUCTIONPART2=3, AFFECTRISK=1, DISPSTATUS=1, SHIPDATE=invoice.DATE, SHIPTIME=137502001, DOCDATE=invoice.DATE, DOCTIME=137502001, EDESPATCH=1 } };
            // A header with no matching details keeps an empty TRANSACTION list.
            foreach (var d in details.Where(d => I(d, "BelgeId") == id && I(d, "Turu") == type))
            {
                // Throwing here abandons every invoice built so far.
                var material = materials.SingleOrDefault(m => I(m, "MalzemeId") == I(d, "MalzemeId")) ?? throw new ArgumentException("XML kaleminin malzeme kartı bulunamadı; kısmi dosya oluşturulmadı.");
                // Only the barcode row with BirimSira 1 is used; if none exists, BARCODE is null.
                var barcode = barcodes.FirstOrDefault(b => I(b, "MalzemeId") == I(material,"MalzemeId") && I(b,"BirimSira")==1);
                // PAYMENTCODE takes the payment type's Gun value, or 0 when OdemeId matches
                // nothing.
                var payment = paymentTypes.SingleOrDefault(p => I(p, "ID") == I(d, "OdemeId"));
                var t = new TRANSACTION { TYPE=0, MASTERCODE=S(material,"Kodu"), ORDERREFERENCE=0, PAYMENTCODE=payment is null ? 0 : I(payment,"Gun"), QUANTITY=D(d,"Miktar"), PRICE=D(d,"BrmFiyati"), RCXRATE=1, COSTDISTR=D(d,"IskTutari"), DISCOUNTDISTR=D(d,"IskTutari"), UNITCODE=S(d,"Brm"), UNITCONV1=1, UNITCONV2=D(d,"BrmCarpani"), VATRATE=D(d,"KdvOran"), VATAMOUNT=D(d,"Kdv"), VATBASE=D(d,"Net"), BILLED=1, TOTALNET=D(d,"Net"), DATAREFERENCE=I(d,"ID"), DISPATCHNUMBER=S(d,"No"), DISTORDREFERENCE=0, MULTIADDTAX=0, EDTCURR=160, EDTPRICE=D(d,"BrmFiyati"), SALEMANCODE=invoice.SALESMANCODE, MONTH=dt.Month, YEAR=dt.Year, UNITGLOBALCODE="NIU", EDTCURRGLOBALCODE="TL", BARCODE=barcode is null ? null : S(barcode,"Barkod"), MASTERDEF=S(material,"Adi"), AFFECTRISK=1, FOREIGNTRADETYPE=0, DISTRIBUTIONTYPEWHS=0, DISTRIBUTIONTYPEFNO=0 };
                invoice.TRANSACTIONS.TRANSACTION.Add(t);
                // Isk1 to Isk7 are checked in order, and only positive rates add a line. Each
                // discount line follows its parent, so Isk2 = 10 with Isk2Tutar = 50 adds a line
                // coded "2".
                for (int i = 1; i <= 7; i++)
                    if (D(d, "Isk" + i) > 0m) invoice.TRANSACTIONS.TRANSACTION.Add(Discount(t, D(d, "Isk" + i), D(d, "Isk" + i + "Tutar"), i));
            }
            payload.INVOICE.Add(invoice);
        }
        using var ms = new MemoryStream();
        // UTF8Encoding(false) writes no byte-order mark. The writer's own using block disposes it,
        // and so flushes it, before ToArray reads the stream.
        using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
        new XmlSerializer(typeof(SALESINVOICES)).Serialize(w, payload);
        return ms.ToArray();
    }
    /// <summary>
    /// BASEAMOUNT is rate times amount, so 10 and 50 give 500. PARENTLNREF carries the parent's
    /// DATAREFERENCE, the detail row's ID.
    /// </summary>
    public static TRANSACTION Discount(TRANSACTION parent, decimal rate, decimal amount, int order) => new() { TYPE=2, MASTERCODE=order.ToString(CultureInfo.InvariantCulture), ORDERREFERENCE=0, PAYMENTCODE=parent.PAYMENTCODE, QUANTITY=0, RCXRATE=1, DISCOUNTRATE=rate, BASEAMOUNT=rate*amount, UNITCODE="", UNITCONV1=0, UNITCONV2=0, BILLED=1, DISTORDREFERENCE=0, MULTIADDTAX=0, SALEMANCODE=parent.SALEMANCODE, MONTH=parent.MONTH, YEAR=parent.YEAR, PARENTLNREF=parent.DATAREFERENCE, UNITGLOBALCODE="NIU", EDTCURRGLOBALCODE="TL", MASTERDEF=order + ".sıra", AFFECTRISK=1, FOREIGNTRADETYPE=0, DISTRIBUTIONTYPEWHS=0, DISTRIBUTIONTYPEFNO=0 };
}
/// <summary>
/// With no arguments, the query uses mode "stocks", keeps OnlyStock and OnlyPending true, and
/// leaves dates and dealers null.
/// </summary>
public sealed record DealerQuery(string Mode = "stocks", bool OnlyStock = true, DateTime? From = null, DateTime? To = null, int[]? Dealers = null, bool OnlyPending = true, int MaterialId = 0);
/// <summary>
/// Every confirmation flag starts false, so each must be set explicitly.
/// </summary>
public sealed record DealerInvoiceConfirmation(bool StockWarningConfirmed = false, bool ZeroPriceConfirmed = false, bool RiskLimitConfirmed = false, bool BelowCostConfirmed = false);
