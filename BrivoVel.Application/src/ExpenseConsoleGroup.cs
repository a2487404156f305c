namespace BrivoVel.Application;

/// <summary>
/// Für die Konsolenausgabe aufbereitetes Gruppenergebnis.
/// </summary>
/// <param name="Name">Angezeigter Gruppennamen.</param>
/// <param name="Code">Gruppencode für weitere Filter.</param>
/// <param name="Net">Nettobetrag.</param>
/// <param name="Tax">Steueranteil.</param>
/// <param name="Gross">Bruttobetrag.</param>
/// <param name="Count">Trefferzahl.</param>
/// <param name="Share">Anteil am Gesamtbetrag.</param>
public sealed record ExpenseConsoleGroup(string Name, string Code, decimal Net, decimal Tax, decimal Gross, int Count, decimal? Share);
