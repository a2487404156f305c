/*
 * Holds a pallet report's key, program, form and title together.
 */
namespace BrivoVel.Application;

public sealed record PalletReportMode(string Key,string Program,string Form,string Title);
