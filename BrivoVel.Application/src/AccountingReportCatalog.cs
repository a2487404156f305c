/*
 * Two immutable records carry accounting report input. The filter needs only a mode and a date
 * range and defaults every other option. The account row defaults to selected with Active 0.
 */
namespace BrivoVel.Application;

public sealed record AccountingReportFilter(
    string Mode,
    DateTime From,
    DateTime To,
    string CodeFrom = "",
    string CodeTo = "",
    string Excluded = "",
    int ProjectId = 0,
    int Level = 0,
    int View = 0,
    bool ExcludeClosing = true,
    bool Foreign = false,
    bool HideInactive = true,
    bool HideMissingStandard = true,
    bool GeneralBalance = false,
    bool English = false,
    int LetterCase = 0,
    string Visibility = "all",
    string Display = "excel");

public sealed record AccountingReportAccount(int Id, string Code, string Name, string English, string Main, string Special, bool Selected = true, int Active = 0);
