/*
 * Records carry a request's conversion source and target documents, plus the values a conversion
 * must keep from its source. RequestConversionRules.Validate checks actual values against expected
 * ones and throws ArgumentException on any difference. RequestMode maps a program menu code to a
 * screen title, form, and either a type number or a definition table.
 */
using System.Linq;

namespace BrivoVel.Application;

public sealed record RequestConversionSource(
	string Scope,
	string Target,
	RequestConversionRow[] Rows,
	bool SingleOffer = false
);

public sealed record RequestOrderConversion(RequestConversionSource Source, OrderSaveInput Document);

public sealed record RequestInvoiceConversion(RequestConversionSource Source, InvoiceEditInput Document);

public sealed record RequestConversionValues(
	int MaterialId,
	string Unit,
	int Sequence,
	decimal? Factor,
	decimal Quantity,
	decimal Price,
	decimal Vat,
	InvoiceCurrency Currency,
	int CustomerId
);

public static class RequestConversionRules
{
	/// <summary>
	/// Rejects a conversion whose values differ from the source, or whose discounts are not exactly six zeros.
	/// </summary>
	public static void Validate(RequestConversionValues expected, RequestConversionValues actual, decimal[] discounts)
	{
		// Record equality compares all nine values, so a changed sequence, factor, VAT or currency
		// also fails; a null or wrong-length array fails before Any runs.
		if (actual != expected || discounts == null || discounts.Length != 6 || discounts.Any(d => d != decimal.Zero))
		{
			throw new ArgumentException(
				"Talep dönüşümünün malzeme, miktar, fiyat, birim veya cari kaynağı değiştirilemez. Talebi/teklifi düzenleyip dönüşümü yeniden açın."
			);
		}
	}
}

/// <summary>Request screen selected by program menu code. Unknown codes are rejected.</summary>
public sealed record RequestMode(
	string Program,
	string Title,
	string Form,
	int Type = 0,
	string? Table = null
)
{
	/// <summary>
	/// Only the 2-1-14 and 2-1-15 entries set Table; the other codes leave it null and pass a
	/// nonzero Type instead.
	/// </summary>
	public bool Definition => Table is not null;

	public static RequestMode Get(string program) => program switch
	{
		"2-1-14" => new RequestMode(program, "Talep Tipleri", "FormTalepTipleri", Table: "TalepTipleri"),
		"2-1-15" => new RequestMode(program, "Talep Kanalları", "FormTalepKanallari", Table: "TalepKanali"),
		"3-2-10" => new RequestMode(program, "Satınalma Talepleri", "FormSatinalmaTalepleri", 1),
		"2-2-12" => new RequestMode(program, "Satış İade Talepleri", "FormSatistanIadeTalepleri", 2),
		"2-2-13" => new RequestMode(program, "Müşteri İş Talepleri", "FormMusteriTalepleri", 5),
		_ => throw new ArgumentException("Talep menüsü geçersiz."),
	};
}
