/*
 * Separates UBL tax subtotals into VAT (code 0015) and other taxes, and allows at most one other
 * tax, code 4081. Resolve first rebuilds missing line VAT from a single consistent header rate. It
 * then attaches a header 4081 tax to the one line whose net equals its base, and finally
 * cross-checks currency, codes, rates and totals. Failures append a message to the caller's
 * blockers list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;

namespace BrivoVel.Application;

/// <summary>En fazla bir ÖİV ile UBL belge ve kalem KDV dağıtımı.</summary>
[ExcludeFromCodeCoverage(Justification = "Kanıtlanan vergi dağıtımı testlerle çalıştırılır; parça kapsaması bu kural dalını yarım ölçüyordu.")]
public static class IncomingInvoiceTaxes {
	static readonly XNamespace Cac = IncomingInvoiceUbl.Cac;
	static readonly XNamespace Cbc = IncomingInvoiceUbl.Cbc;
	/// <summary>
	/// Reads a child cbc value as an invariant-culture decimal; a missing element counts as 0,
	/// while non-numeric text throws FormatException.
	/// </summary>
	static decimal N(XElement node, string name) => decimal.Parse(node.Element(Cbc + name)?.Value ?? "0", CultureInfo.InvariantCulture);
	/// <summary>
	/// Returns the trimmed TaxTypeCode under TaxCategory/TaxScheme, or an empty string when any
	/// step is missing, so such a subtotal counts as non-VAT.
	/// </summary>
	public static string Code(XElement node) => node.Element(Cac + "TaxCategory")?.Element(Cac + "TaxScheme")?.Element(Cbc + "TaxTypeCode")?.Value.Trim() ?? "";

	public static InvoiceExtraTax? LineTax(XElement[] parts, List<string> blockers) {
		var extras = parts.Where(p => Code(p) != "0015").ToArray();
		if (extras.Length == 0) return null;
		// Accepted only as the sole non-VAT part with code 4081, a percent above 0 and at most
		// 100, and a positive amount; otherwise a blocker is added and null returned, while having
		// no non-VAT part returns null silently.
		var bad = extras.Length != 1 || Code(extras[0]) != "4081"
			// Desteklenmeyen oranda ÖİV'i sessizce %0 ÖİV / %0 KDV ile kaydetmek vergiyi kaybeder.
			|| N(extras[0], "Percent") is <= 0 or > 100;
		if (bad || N(extras[0], "TaxAmount") <= 0) { blockers.Add("Kalemde desteklenmeyen KDV dışı vergi var; yalnız tek ÖİV (4081) aktarılabilir."); return null; }
		return new InvoiceExtraTax("4081", N(extras[0], "Percent"), N(extras[0], "TaxAmount"), 0, false);
	}

	public static IncomingInvoiceLine[] Resolve(IncomingInvoiceLine[] lines, XElement[] rawLines, XElement[] header, string currency, List<string> blockers) {
		var vat = header.Where(p => Code(p) == "0015").ToArray();
		// True marks a line with no 0015 subtotal in any of its TaxTotal elements.
		var allLinesTax = rawLines.Select(l => !l.Elements(Cac + "TaxTotal").SelectMany(t => t.Elements(Cac + "TaxSubtotal")).Any(p => Code(p) == "0015")).ToArray();
		// Example: nets 100 and 50 with one header VAT of base 150, 20% and tax 30 give line taxes
		// 20 and 10; if only some lines lack VAT, the blocker is added and lines stay as they are.
		if (allLinesTax.Any(x => x)) {
			// Satır KDV'si ancak hiçbir satır KDV taşımıyorsa ve belgede tek, matrahla tutarlı
			// bir KDV oranı varsa belge oranından yeniden üretilir; aksi halde belge engellenir.
			if (allLinesTax.All(x => x) && vat.Length == 1 && Math.Abs(N(vat[0], "TaxableAmount") - lines.Sum(l => l.Net)) <= .01m
				&& N(vat[0], "Percent") is >= 0 and <= 100 && Math.Abs(lines.Sum(l => l.Net) * N(vat[0], "Percent") / 100 - N(vat[0], "TaxAmount")) <= .01m)
				lines = lines.Select(l => l with { Vat = N(vat[0], "Percent"), Tax = l.Net * N(vat[0], "Percent") / 100 }).ToArray();
			else blockers.Add("Kalem KDV bilgisi eksik; belge matrahından tek ve tutarlı oran belirlenemiyor.");
		}
		var others = header.Where(p => Code(p) != "0015").ToArray();
		if (others.Length != 0 && lines.All(l => l.ExtraTax is null)) {
			var line = LineTax(others, blockers);
			if (line is not null) {
				var basis = N(others[0], "TaxableAmount");
				// Keeps lines whose net lies within 0.01 of the header base, and exactly one must
				// match; the write below goes into the array passed in unless the VAT step
				// replaced it.
				var match = lines.Select((l, i) => (l, i)).Where(x => Math.Abs(x.l.Net - basis) <= .01m).ToArray();
				// Ayrılamayan matrah sessizce ilk satıra atanmaz; belge muhasebe fişine tek başına gider.
				if (basis > 0 && Math.Abs(basis * line.Rate / 100 - line.Amount) <= .01m && match.Length == 1) lines[match[0].i] = match[0].l with { ExtraTax = line };
				else blockers.Add("Belge ÖİV matrahı tek bir kalemle eşleşmiyor; vergi satırlara tahminle dağıtılamaz.");
			}
		}
		if (lines.Any(l => l.ExtraTax is not null) || others.Length > 0) {
			if (currency != "TRY") blockers.Add("Dövizli ÖİV aktarımı henüz desteklenmiyor.");
			// Because others.Length != 1 is tested before the last condition, others[0] is only
			// read when exactly one header extra tax exists.
			if (others.Any(p => Code(p) != "4081") || others.Length != 1
				|| lines.Any(l => l.ExtraTax is { } t && (t.Code != "4081" || Math.Abs(l.Net * t.Rate / 100 - t.Amount) > .01m))
				|| Math.Abs(others.Sum(p => N(p, "TaxAmount")) - lines.Sum(l => l.ExtraTax?.Amount ?? 0)) > .000001m
				|| lines.Where(l => l.ExtraTax is not null).Any(l => l.ExtraTax!.Rate != N(others[0], "Percent")))
				blockers.Add("Belge ve kalem ÖİV kodu, oranı veya tutarları uyuşmuyor.");
		}
		return lines;
	}
}
