/*
 * Immutable records for a generated file, the settings of a run, and a document holding one of
 * several payloads whose number, customer code and reference come from the first payload set.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
namespace BrivoVel.Application;
public sealed record PelbetraFile(string Name, string Content);
public sealed record PelbetraOptions(string Department, string Prefix, string Project, string Depot, string Pos, string Salesperson, string Cash,
    bool CreateCustomers = true, bool SalesPos = true, bool SalesCash = true, GeneratedSalesConfirmations? Confirmations = null);
public sealed record PelbetraDocument(int Id, int Mode, PelbetraFatura? Invoice = null, PelbetraCariSatir? Customer = null, PelbetraTahsilat? Collection = null,
    PelbetraUrun? Product = null)
{
    /// <summary>
    /// Payloads are checked in the order invoice, customer, collection, product; if none is set the
    /// result is empty.
    /// </summary>
    public string Number => Invoice?.Numara ?? Customer?.LogoKodu ?? Collection?.Numara ?? Product?.Kodu ?? "";
    /// <summary>
    /// A product-only document has no customer code and gives an empty string.
    /// </summary>
    public string CustomerCode => Invoice?.CariKodu ?? Customer?.LogoKodu ?? Collection?.CariKodu ?? "";
    /// <summary>
    /// Modes 0, 1, 3, 4 and 5 each add a prefix; any other mode, such as 2, makes the reference
    /// just Number.
    /// </summary>
    public string Reference => (Mode is 0 ? "PelbetraF" : Mode is 1 ? "PelbetraI" : Mode is 3 ? "PelbetraKK" : Mode is 4 ? "PelbetraNK" : Mode is 5 ? "PelbetraCS" : "") + Number;
}
