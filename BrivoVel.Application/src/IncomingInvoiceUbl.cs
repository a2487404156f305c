/*
 * Reads incoming UBL invoice uploads and turns them into checked purchase invoices. An upload can
 * be raw XML, gzip-compressed XML or a ZIP of XML files. Unpack yields one byte array per invoice
 * and splits multi-invoice documents into standalone ones. Parse maps one invoice onto
 * IncomingInvoiceDocument, collecting non-fatal problems as blocker messages. ValidateTransfer
 * then refuses an edited invoice that has blockers or whose identity, lines or totals drift from
 * the parsed source. Every stage shares the same 20,000,000 cap, both for bytes and for XML
 * characters.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Contracts;

namespace BrivoVel.Application;

public static class IncomingInvoiceUbl
{
    /// <summary>
    /// Caps the raw upload size, the decompressed gzip output, the running ZIP total and the
    /// reader's character count.
    /// </summary>
    const int Limit = 20_000_000;
    public static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    public static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public static string LineDescription(IncomingInvoiceLine line)
    {
        // An empty Name leaves a leading space, which Trim removes; the joined text is cut to its
        // first 500 characters.
        var text = $"{line.Name} {line.Description}".Trim();
        return text.Length <= 500 ? text : text[..500];
    }
    /// <summary>
    /// Rejects empty or oversized input, then gunzips it only when it starts with the gzip magic
    /// bytes 0x1F 0x8B; any other input is returned as is.
    /// </summary>
    public static byte[] Decode(byte[] bytes)
    {
        if (bytes.Length is > Limit or 0) throw new ArgumentException("UBL dosyası boş veya çok büyük.");
        if (bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B)
        {
            using MemoryStream input = new(bytes);
            using GZipStream gzip = new(input, CompressionMode.Decompress);
            using MemoryStream output = new();
            byte[] buffer = new byte[8192];
            int read;
            while ((read = gzip.Read(buffer)) > 0)
            {
                // The cap is checked before each 8 KB chunk is written, so an oversized stream
                // fails without ever being fully expanded.
                if (output.Length + read > Limit) throw new ArgumentException("Açılan UBL dosyası çok büyük.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        return bytes;
    }
    /// <summary>
    /// DTDs are prohibited and no resolver is set, so external entities are not fetched; the
    /// character cap bounds the parsed document.
    /// </summary>
    public static XmlReader Reader(Stream stream) => XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = Limit });
    /// <summary>
    /// Goes through Decode first, so both Unpack and Parse accept gzip-compressed XML; whitespace
    /// is preserved.
    /// </summary>
    public static XDocument Load(byte[] bytes) { using MemoryStream stream = new(Decode(bytes)); using XmlReader reader = Reader(stream); return XDocument.Load(reader, LoadOptions.PreserveWhitespace); }
    /// <summary>
    /// Copies one embedded Invoice so it parses on its own. Ancestors are walked from the root
    /// inward, so for each namespace prefix the innermost declaration wins. A declaration already
    /// on the invoice is never overwritten.
    /// </summary>
    static byte[] StandaloneInvoice(XElement invoice)
    {
        XElement copy = new(invoice);
        foreach (var declaration in invoice.Ancestors().Reverse().SelectMany(e => e.Attributes().Where(a => a.IsNamespaceDeclaration)).GroupBy(a => a.Name).Select(g => g.Last()))
            if (copy.Attribute(declaration.Name) == null) copy.Add(new XAttribute(declaration));
        return Encoding.UTF8.GetBytes(copy.ToString(SaveOptions.DisableFormatting));
    }
    /// <summary>
    /// Returns one XML byte array per invoice. ZIP input is detected by the "PK" magic bytes;
    /// anything else is treated as a single (possibly gzip) XML document.
    /// </summary>
    public static byte[][] Unpack(byte[] bytes)
    {
        if (bytes.Length is > Limit or 0) throw new ArgumentException("UBL paketi boş veya 20 MB sınırının üzerinde.");
        List<byte[]> files = [];
        long size = 0;
        if (bytes.Length > 2 && bytes[0] == 0x50 && bytes[1] == 0x4B)
        {
            using MemoryStream input = new(bytes);
            using ZipArchive archive = new(input, ZipArchiveMode.Read);
            // Entries not ending in .xml, in any letter case, are skipped.
            foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                // The entry's declared uncompressed length is checked against the remaining budget
                // before it is read.
                if (entry.Length > Limit - size) throw new ArgumentException("Açılan UBL paketi boyut sınırını aşıyor.");
                using Stream stream = entry.Open();
                using MemoryStream content = new();
                byte[] buffer = new byte[8192]; int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    // Reading stops if the entry yields more bytes than it declared, so a wrong
                    // header cannot push past the budget checked above.
                    if (content.Length + read > entry.Length) throw new ArgumentException("ZIP boyutu geçersiz.");
                    content.Write(buffer, 0, read);
                }
                Add(content.ToArray());
            }
        }
        else Add(bytes);
        if (files.Count == 0) throw new ArgumentException("Paket içinde XML yok.");
        return files.ToArray();
        // Counts raw byte lengths toward the 20 MB total; for gzip input that is the compressed
        // length. Rejects a document with no Invoice element.
        void Add(byte[] xml)
        {
            size += xml.Length;
            if (size > Limit || files.Count >= 100) throw new ArgumentException("UBL paketi en fazla 100 XML ve toplam 20 MB içerebilir.");
            XName name = XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2");
            var invoices = Load(xml).Descendants(name).ToArray();
            if (invoices.Length == 0) throw new ArgumentException("Paket içinde UBL Invoice yok.");
            // A lone invoice keeps its whole decoded document. Several invoices are each split
            // out, and the 100-file cap counts them across the whole package.
            if (invoices.Length == 1) files.Add(Decode(xml));
            else foreach (var invoice in invoices)
            {
                if (files.Count >= 100) throw new ArgumentException("Bir pakette en fazla 100 fatura olabilir.");
                files.Add(StandaloneInvoice(invoice));
            }
        }
    }
    /// <summary>
    /// Returns an empty string when the node or child is missing; the value is trimmed.
    /// </summary>
    static string Text(XElement? node, XName name) => node?.Element(name)?.Value.Trim() ?? "";
    /// <summary>
    /// Only a sign and a decimal point are allowed, so "1,000.5" or "1e3" throws a FormatException
    /// rather than being misread.
    /// </summary>
    static decimal Number(XElement? node, XName name, decimal fallback = 0) => Text(node, name) is string value && value != "" ? decimal.Parse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) : fallback;
    /// <summary>
    /// Returns exactly six line discount percentages. Each allowance is read in order of
    /// preference: multiplier × 100, then percentages written in the reason text, then Amount ÷
    /// BaseAmount × 100. Charges add a blocker instead of a value.
    /// </summary>
    static decimal[] Discounts(XElement line, List<string> blockers)
    {
        List<decimal> values = [];
        foreach (var charge in line.Elements(Cac + "AllowanceCharge"))
        {
            if (Text(charge, Cbc + "ChargeIndicator") == "true") { blockers.Add("Kaleme eklenen masraf özel aktarım gerektiriyor."); continue; }
            // The fallback of -1 keeps a missing factor from counting as positive; a factor of
            // 0.15 yields 15.
            decimal multiplier = Number(charge, Cbc + "MultiplierFactorNumeric", -1);
            if (multiplier > 0) { values.Add(multiplier * 100); continue; }
            // A reason of "%10 - 5" becomes "10-5", giving 10 and 5, and "12,5" gives 12.5. One
            // unparsable or out-of-range part discards the whole reason.
            var reasoned = Text(charge, Cbc + "AllowanceChargeReason").Replace("%", "").Replace(" ", "").Replace(',', '.').Split('-');
            List<decimal> allowances = [];
            foreach (var part in reasoned)
            {
                if (!decimal.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) || value <= 0 || value > 100) { allowances.Clear(); break; }
                allowances.Add(value);
            }
            if (allowances.Count > 0) { values.AddRange(allowances); continue; }
            decimal amount = Number(charge, Cbc + "Amount");
            decimal baseAmount = Number(charge, Cbc + "BaseAmount");
            // For example, Amount 25 on BaseAmount 200 gives 12.5. A zero amount records a 0%
            // discount.
            if (amount != 0)
            {
                if (baseAmount <= 0) blockers.Add("İskonto oranı veya matrahı olmayan kalem var.");
                else values.Add(amount / baseAmount * 100);
            }
            else values.Add(0);
        }
        // The blocker is added, but the first six values are still returned.
        if (values.Count > 6 || values.Any(v => v < 0 || v > 100)) blockers.Add("Kalem en fazla altı adet 0–100 arası iskonto içerebilir.");
        // Pads with zeros and trims to six, so [10, 5] becomes [10, 5, 0, 0, 0, 0].
        return [.. values.Take(6).Concat(Enumerable.Repeat(0m, 6)).Take(6)];
    }
    public static IncomingInvoiceDocument Parse(byte[] xml)
    {
        // Take(2) is enough to tell one Invoice element from several anywhere in the document.
        var roots = Load(xml).Descendants(XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")).Take(2).ToArray();
        if (roots.Length != 1) throw new ArgumentException("UBL içinde tek fatura belgesi bekleniyor.");
        var root = roots[0]; List<string> blockers = [];
        // IssueDate must be exactly yyyy-MM-dd; any other form throws.
        if (!DateTime.TryParseExact(Text(root, Cbc + "IssueDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("UBL fatura tarihi geçersiz.");
        XElement? Party(string name) => root.Element(Cac + name)?.Element(Cac + "Party");
        // Uses the first party ID whose schemeID is VKN or TCKN, otherwise an empty string.
        string TaxId(XElement? party) => party?.Elements(Cac + "PartyIdentification").Select(p => p.Element(Cbc + "ID")).FirstOrDefault(p => p?.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value.Trim() ?? "";
        // Name falls back from PartyName to the legal RegistrationName, then to the person's first
        // and family name.
        string Name(XElement? party) { var a = Text(party?.Element(Cac + "PartyName"), Cbc + "Name"); if (a.Length == 0) a = Text(party?.Element(Cac + "PartyLegalEntity"), Cbc + "RegistrationName"); var person = party?.Element(Cac + "Person"); return a.Length > 0 ? a : $"{Text(person, Cbc + "FirstName")} {Text(person, Cbc + "FamilyName")}".Trim(); }
        XElement[] Subtotals(XElement node, string total) => node.Elements(Cac + total).SelectMany(t => t.Elements(Cac + "TaxSubtotal")).ToArray();
        // "TL" is normalised to "TRY", so the exchange-rate check below treats both alike.
        var currency = Text(root, Cbc + "DocumentCurrencyCode"); if (currency == "TL") currency = "TRY";
        var rawLines = root.Elements(Cac + "InvoiceLine").ToArray();
        if (rawLines.Length == 0) throw new ArgumentException("UBL faturasında kalem bulunamadı.");
        var lines = rawLines.Select(l =>
        {
            // The subtotal coded "0015" supplies the line's percent and tax amount. Only the first
            // withholding subtotal is used.
            var item = l.Element(Cac + "Item"); var parts = Subtotals(l, "TaxTotal"); var vat = parts.FirstOrDefault(p => IncomingInvoiceTaxes.Code(p) == "0015"); var withholding = Subtotals(l, "WithholdingTaxTotal").FirstOrDefault();
            // Missing elements become "" or 0 through Text and Number.
            return new IncomingInvoiceLine(Text(l, Cbc + "ID"), Text(item?.Element(Cac + "SellersItemIdentification"), Cbc + "ID"), Text(item, Cbc + "Name"), l.Element(Cbc + "InvoicedQuantity")?.Attribute("unitCode")?.Value ?? "", Number(l, Cbc + "InvoicedQuantity"), Number(l.Element(Cac + "Price"), Cbc + "PriceAmount"),
                Number(vat, Cbc + "Percent"), Number(l, Cbc + "LineExtensionAmount"), Number(vat, Cbc + "TaxAmount"), Discounts(l, blockers), Text(item, Cbc + "Description"), Text(vat?.Element(Cac + "TaxCategory"), Cbc + "TaxExemptionReasonCode"),
                withholding?.Element(Cac + "TaxCategory")?.Element(Cac + "TaxScheme")?.Element(Cbc + "TaxTypeCode")?.Value.Trim() ?? "", Number(withholding, Cbc + "Percent"), Number(withholding, Cbc + "TaxAmount"),
                Text(item?.Element(Cac + "ManufacturersItemIdentification"), Cbc + "ID"), Text(item?.Element(Cac + "BuyersItemIdentification"), Cbc + "ID"), IncomingInvoiceTaxes.LineTax(parts, blockers));
        }).ToArray();
        var header = Subtotals(root, "TaxTotal");
        lines = IncomingInvoiceTaxes.Resolve(lines, rawLines, header, currency, blockers);
        var totals = root.Element(Cac + "LegalMonetaryTotal");
        // TRY or an empty currency always uses rate 1; otherwise CalculationRate is used,
        // defaulting to 1 when absent.
        var rate = currency is "TRY" or "" ? 1 : Number(root.Element(Cac + "PricingExchangeRate"), Cbc + "CalculationRate", 1);
        // Header subtotals coded "0015" sum into the tax total, and all other header subtotals sum
        // into other taxes.
        return new IncomingInvoiceDocument(Text(root, Cbc + "ID"), Text(root, Cbc + "UUID"), date, currency, Text(root, Cbc + "InvoiceTypeCode"), Text(root, Cbc + "ProfileID"), TaxId(Party("AccountingSupplierParty")), Name(Party("AccountingSupplierParty")),
            Number(totals, Cbc + "TaxExclusiveAmount"), header.Where(p => IncomingInvoiceTaxes.Code(p) == "0015").Sum(p => Number(p, Cbc + "TaxAmount")), Number(totals, Cbc + "PayableAmount"), lines, [.. blockers],
            TaxId(Party("AccountingCustomerParty")), Name(Party("AccountingCustomerParty")), rate, header.Where(p => IncomingInvoiceTaxes.Code(p) != "0015").Sum(p => Number(p, Cbc + "TaxAmount")), root.Elements(Cac + "WithholdingTaxTotal").Sum(t => Number(t, Cbc + "TaxAmount")));
    }
    /// <summary>
    /// Throws CardRuleException with status 409 on the first mismatch between the edited input, its
    /// computed amounts and the parsed source.
    /// </summary>
    public static void ValidateTransfer(IncomingInvoiceDocument source, InvoiceEditInput input, InvoiceAmounts amounts)
    {
        // Per-line amounts may differ by up to 0.02 to absorb rounding.
        bool Equal(decimal left, decimal right) => Math.Abs(left - right) <= .02m;
        if (source.OtherTaxes != 0 && input.Incoming?.Target != "stock") throw new CardRuleException("ÖİV aktarımı yalnız stok/hizmet alım faturasında destekleniyor.", 409);
        if (source.Blockers.Length > 0) throw new CardRuleException(string.Join(" ", source.Blockers), 409);
        // Only new (Id 0) purchases of type 1, 3 or 4 qualify, and IADE or TEVKIFATIADE sources
        // must be type 3.
        bool matches = input.Id == 0 && input.Kind == "purchases" && (input.Type is 1 or 3 or 4) && !(source.Type is "IADE" or "TEVKIFATIADE" && input.Type != 3);
        if (!matches || input.Number != source.Number || input.Date.Date != source.Date || input.NumberingMode != "manual" || input.GeneralDiscount != 0 || input.Lines.Length != source.Lines.Length)
            throw new CardRuleException("Gelen fatura kimliği, tarihi, türü veya kalem sayısı değiştirilemez.", 409);
        // Lines are matched by position, so input line order must follow the UBL order.
        for (int i = 0; i < source.Lines.Length; i++)
        {
            var src = source.Lines[i]; var line = input.Lines[i]; var calculated = amounts.Lines[i];
            // Source amounts are converted by the exchange rate; with Net 100 and rate 30, the
            // computed net must lie within 2999.98 to 3000.02. Tax is compared net of withholding.
            if (line.ExtraTax == src.ExtraTax && Equal(calculated.ExtraTax, src.ExtraTax?.Amount ?? 0) && line.Quantity == src.Quantity && line.Vat == src.Vat && Equal(calculated.Net, src.Net * source.ExchangeRate) && Equal(calculated.Tax, (src.Tax - src.WithholdingTax) * source.ExchangeRate) && Equal(calculated.Withholding, src.WithholdingTax * source.ExchangeRate) && (line.Extra?.WithholdingCode ?? "") == src.WithholdingCode) continue;
            throw new CardRuleException($"{i + 1}. kalemin miktar/KDV/tevkifat veya tutarı UBL ile uyuşmuyor. Birim, fiyat ve iskonto eşleştirmesini kontrol edin.", 409);
        }
        // Extra tax totals must match exactly.
        if (amounts.ExtraTax != source.OtherTaxes) throw new CardRuleException("Ek vergi toplamı UBL ile uyuşmuyor; kayıt yapılmadı.", 409);
        // Totals must match exactly after rounding half away from zero, so a converted net of
        // 100.005 must equal 100.01.
        if (amounts.Net != Math.Round(source.Net * source.ExchangeRate, 2, MidpointRounding.AwayFromZero) || amounts.Tax != Math.Round((source.Tax - source.Withholding) * source.ExchangeRate, 2, MidpointRounding.AwayFromZero) || amounts.Withholding != Math.Round(source.Withholding * source.ExchangeRate, 2, MidpointRounding.AwayFromZero) || amounts.Total != Math.Round(source.Total * source.ExchangeRate, 2, MidpointRounding.AwayFromZero)) throw new CardRuleException("Fatura toplamları UBL ile uyuşmuyor; kayıt yapılmadı.", 409);
    }
}
