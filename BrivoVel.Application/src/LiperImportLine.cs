/*
 * Holds one parsed import line with its raw text and an optional error.
 */
namespace BrivoVel.Application;

public sealed record LiperImportLine(int Number,string Raw,string PersonnelCode,DateTime? Date,string Time,bool Exit,string? Error);
