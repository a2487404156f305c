/*
 * Holds one imported document with its lines. Its derived members read Mode to mark collections,
 * pick a numeric type code, and build a reference key.
 */
namespace BrivoVel.Application;

/// <summary>Normalized Torlanor E-SGO document.</summary>
public sealed record TorlanorSyratoDocument(int Id, int Mode, string Number, string DocumentNumber, DateTime Date, DateTime Due, string Customer, string CustomerName, string Salesperson, string Warehouse, string Payment, string Description, decimal SourceTotal, TorlanorSyratoLine[] Lines)
{
	public bool Collection => Mode is 2 or 3;
	public int Type => Mode switch { 0 => 8, 1 => 1, 4 => 6, 5 => 3, _ => 0 };
	/// <summary>
	/// Mode 3 gets its own prefix, so the same customer and number under modes 2 and 3 give
	/// different references.
	/// </summary>
	public string Reference => (Mode == 3 ? "Torlanor-N-" : "Torlanor-") + Customer + "_" + Number;
}
