using JsonSerializer = System.Text.Json.JsonSerializer;

using System.Text.Json;
using System.Text.Json.Serialization;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// AccountingBalanceSheetsModels.cs - Modello di request riguardante un arrotondamento dei saldi contabili
/// </summary>
/// <param name="Filter">Dati del filtro da applicare</param>
/// <param name="Method">Metodo di trasferimento</param>
/// <param name="Tolerance">Tolleranza max</param>
/// <param name="DebitAccount">Conto mittente</param>
/// <param name="CreditAccount">Conto destinatario</param>
/// <param name="Scope">Filtro per l'operatività in corso</param>
/// <param name="Version">Versione dell'applicazione</param>
/// <param name="Confirmed">Indica se l'utente ha confermato i dati</param>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record AccountingRoundingRequest
{
    /// <summary>
    /// AccountingBalanceSheetsModels.cs - Modello di request riguardante un arrotondamento dei saldi contabili
    /// </summary>
    /// <param name="Filter">Dati del filtro da applicare</param>
    /// <param name="Method">Metodo di trasferimento</param>
    /// <param name="Tolerance">Tolleranza max</param>
    /// <param name="DebitAccount">Conto mittente</param>
    /// <param name="CreditAccount">Conto destinatario</param>
    /// <param name="Scope">Filtro per l'operatività in corso</param>
    /// <param name="Version">Versione dell'applicazione</param>
    /// <param name="Confirmed">Indica se l'utente ha confermato i dati</param>
    public AccountingRoundingRequest(AccountingTransferFilter Filter, int Method = 0, decimal Tolerance = 0.1m, string DebitAccount = "", string CreditAccount = "", string Scope = "", string Version = "", bool Confirmed = false)
    {
        // Filter has no default and is not checked, so a request without a filter stores null
        // here.
        this.Filter = Filter;
        this.Method = Method;
        // Tolerance defaults to 0.1 when absent, and decimal holds that value exactly. The
        // type-level AllowReadingFromString lets Tolerance and Method arrive as JSON strings such
        // as "0.05". No range check is made, so zero or negative values are stored as sent.
        this.Tolerance = Tolerance;
        // The empty-string defaults apply only when the property is missing from the JSON. An
        // explicit JSON null is still stored as null.
        this.DebitAccount = DebitAccount;
        this.CreditAccount = CreditAccount;
        this.Scope = Scope;
        this.Version = Version;
        this.Confirmed = Confirmed;
    }

    /// <summary>
    /// Dati del filtro da applicare
    /// </summary>
    public AccountingTransferFilter Filter { get; init; }

    /// <summary>
    /// Metodo di trasferimento
    /// </summary>
    public int Method { get; init; }

    /// <summary>
    /// Tolleranza max
    /// </summary>
    public decimal Tolerance { get; init; }

    /// <summary>
    /// Conto mittente
    /// </summary>
    public string DebitAccount { get; init; }

    /// <summary>
    /// Conto destinatario
    /// </summary>
    public string CreditAccount { get; init; }

    /// <summary>
    /// Filtro per l'operatività in corso
    /// </summary>
    public string Scope { get; init; }

    /// <summary>
    /// Versione dell'applicazione
    /// </summary>
    public string Version { get; init; }

    /// <summary>
    /// Indica se l'utente ha confermato i dati
    /// </summary>
    public bool Confirmed { get; init; }
}
