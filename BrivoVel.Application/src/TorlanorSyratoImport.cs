/*
 * Turns a base64-encoded XML upload into an array of documents and keeps nothing else. Parse
 * checks the mode and the size, decodes the upload and loads the XML, then requires the root
 * element that matches the mode. Modes 2 and 3 read SD_TRANSACTION elements, and the other modes
 * read INVOICE elements. Each element maps to one document with a 1-based Id. TYPE 0 transactions
 * become lines, and TYPE 2 transactions supply discounts. A missing or unparsable field becomes an
 * empty string, zero or a fallback date, not an error.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Application;

/// <summary>Normalizes supported Torlanor E-SGO XML documents without storing the uploaded file.</summary>
public static class TorlanorSyratoImport
{
	public static readonly string[] Modes = ["Satış Faturaları", "Alım Faturaları", "Kredi Kartı Tahsilatları", "Nakit Tahsilatları", "Alım İade Faturaları", "Satış İade Faturaları"];

	public static TorlanorSyratoDocument[] Parse(string base64, int mode, DateTime today)
	{
		// 22,000,000 base64 characters decode to at most 16,500,000 bytes, and the byte check
		// below enforces the tighter limit.
		if (mode < 0 || mode >= Modes.Length || string.IsNullOrEmpty(base64) || base64.Length > 22_000_000)
			throw new ArgumentException("XML dosyasını ve aktarım türünü kontrol edin.");
		byte[] bytes;
		try { bytes = Convert.FromBase64String(base64); }
		catch (FormatException) { throw new ArgumentException("XML dosyası kodlaması geçersiz."); }
		if (bytes.Length > 16_000_000) throw new ArgumentException("XML dosyası 16 MB sınırını aşıyor.");
		// Registering the code-page provider lets the reader decode files whose XML declaration
		// names a legacy code page.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		XDocument document;
		try
		{
			using MemoryStream stream = new(bytes);
			// DTDs are rejected and no external resources are resolved. The character cap matches
			// the byte cap.
			XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16_000_000 };
			using XmlReader reader = XmlReader.Create(stream, settings);
			document = XDocument.Load(reader);
		}
		catch (XmlException) { throw new ArgumentException("XML okunamadı. Dosya yapısını ve karakter kodlamasını kontrol edin."); }
		bool collection = mode is 2 or 3;
		string rootName = collection ? "SD_TRANSACTIONS" : mode == 1 ? "PURCHASE_INVOICES" : "SALES_INVOICES";
		if (document.Root?.Name != rootName) throw new ArgumentException("Seçilen aktarım türü için XML kökü " + rootName + " olmalıdır.");
		XElement[] xmlDocuments = document.Root.Elements(collection ? "SD_TRANSACTION" : "INVOICE").ToArray();
		if (xmlDocuments.Length is < 1 or > 10_000) throw new ArgumentException("Dosyada 1–10.000 belge bulunmalıdır.");
		return xmlDocuments.Select((XElement r, int index) =>
		{
			// An absent or unparsable DATE falls back to today.
			DateTime date = Date(Text(r, "DATE"), today);
			// Due comes from the first PAYMENT, and a missing due date falls back to the document
			// date.
			var due = Text(r.Element("PAYMENT_LIST")?.Elements("PAYMENT").FirstOrDefault(), "DATE");
			string customer = collection ? Text(r.Element("ATTACHMENT_ARP")?.Element("TRANSACTION"), "ARP_CODE") : Text(r, "ARP_CODE");
			List<TorlanorSyratoLine> lines = [];
			XElement[] details = r.Element("TRANSACTIONS")?.Elements("TRANSACTION").ToArray() ?? [];
			// The invoice-wide rate comes from the first TYPE 2 transaction at DETAIL_LEVEL 1, or
			// is 0 if there is none.
			decimal invoiceDiscount = Number(Text(details.FirstOrDefault(t => Text(t, "TYPE") == "2" && Text(t, "DETAIL_LEVEL") == "1"), "DISCOUNT_RATE"));
			foreach (XElement item in details)
			{
				string type = Text(item, "TYPE");
				if (type == "0")
				{
					decimal[] discounts = new decimal[6];
					if (invoiceDiscount > 0) discounts[1] = invoiceDiscount;
					AddDiscount(discounts, Number(Text(item, "DISCOUNT_RATE")));
					lines.Add(new TorlanorSyratoLine(Text(item, "MASTER_CODE"), string.IsNullOrWhiteSpace(Text(item, "UNIT_CODE")) ? string.Empty : Text(item, "UNIT_CODE"), Number(Text(item, "QUANTITY")), Number(Text(item, "PRICE")), Number(Text(item, "VAT_RATE")), discounts));
				}
				else if (type == "2" && Text(item, "DETAIL_LEVEL") != "1" && lines.Count > 0)
					AddDiscount(lines[^1].Discounts, Number(Text(item, "DISCOUNT_RATE")));
			}
			// Collections take the customer name from MASTER_TITLE and the total from their own
			// AMOUNT. Invoices reuse the customer code and take TOTAL from the first PAYMENT.
			return new TorlanorSyratoDocument(index + 1, mode, Text(r, "NUMBER"), Text(r, "DOC_NUMBER"), date, Date(due, date), customer, collection ? Text(r, "MASTER_TITLE") : customer, Text(r, "SALESMAN_CODE"), Text(r, "SOURCE_WH"), Text(r, "PAYMENT_CODE"), Text(r, collection ? "DESCRIPTION" : "NOTES1"), Number(Text(collection ? r : r.Element("PAYMENT_LIST")?.Elements("PAYMENT").FirstOrDefault(), collection ? "AMOUNT" : "TOTAL")), lines.ToArray());
		}).ToArray();
	}

	private static string Text(XElement? r, string key) => r?.Element(key)?.Value ?? string.Empty;
	/// <summary>
	/// Dots become commas before parsing, because tr-TR uses a comma as the decimal separator:
	/// "12.50" parses as 12.5.
	/// </summary>
	private static decimal Number(string text) => decimal.TryParse(text.Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out decimal value) ? value : 0;
	/// <summary>
	/// Only the exact day.month.four-digit-year form is accepted, and the time part is dropped.
	/// </summary>
	private static DateTime Date(string text, DateTime fallback) => DateTime.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value) ? value.Date : fallback.Date;
	private static void AddDiscount(decimal[] rates, decimal rate)
	{
		// Slot 1 is skipped because it holds the invoice discount. Once the other five slots are
		// filled, further rates are dropped.
		if (rate <= 0) return;
		foreach (int i in new[] { 0, 2, 3, 4, 5 })
			if (rates[i] <= 0) { rates[i] = rate; return; }
	}
}
