namespace BrivoVel.Application;

/// <summary>
/// Vollständiges Ergebnis für Konsolen-, JSON- und CSV-Ausgabe.
/// </summary>
/// <param name="Summary">Gesamtkennzahlen.</param>
/// <param name="Months">Monatsübersicht.</param>
/// <param name="Categories">Kategorienübersicht.</param>
/// <param name="Services">Dienstartenübersicht.</param>
/// <param name="Types">Aufwandstypen.</param>
/// <param name="Details">Einzelbuchungen.</param>
/// <param name="Top">Bedeutendste Einzelbuchungen.</param>
public sealed record ExpenseConsoleResult(
    ExpenseConsoleSummary Summary,
    ExpenseConsoleMonth[] Months,
    ExpenseConsoleGroup[] Categories,
    ExpenseConsoleGroup[] Services,
    ExpenseConsoleGroup[] Types,
    ExpenseConsoleLine[] Details,
    ExpenseConsoleLine[] Top);

/// <summary>
/// Für die Konsolenausgabe aufbereitete Gesamtkennzahlen.
/// </summary>
/// <param name="Year">Netto im Jahr.</param>
/// <param name="PreviousYear">Netto im Vorjahr.</param>
/// <param name="YearChange">Prozentuale Veränderung zum Vorjahr.</param>
/// <param name="Month">Netto im aktuellen Monat.</param>
/// <param name="PreviousMonth">Netto im Vormonat.</param>
/// <param name="MonthChange">Prozentuale Veränderung zum Vormonat.</param>
/// <param name="Average">Durchschnitt pro Monat.</param>
/// <param name="AverageChange">Prozentuale Veränderung des Durchschnitts.</param>
/// <param name="AverageMonths">Anzahl ausgewerteter Kalendermonate.</param>
public sealed record ExpenseConsoleSummary(
    decimal Year,
    decimal PreviousYear,
    decimal? YearChange,
    decimal Month,
    decimal PreviousMonth,
    decimal? MonthChange,
    decimal? Average,
    decimal? AverageChange,
    int AverageMonths);
