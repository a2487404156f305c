/*
 * Immutable records that describe form fields and the program, form and table behind each page
 * mode.
 */
namespace BrivoVel.Application;

public sealed record PlateField(string Field, string Title, string Type = "text", object? Default = null, string[]? Options = null);

public sealed record PlateMode(string Mode, string Program, string Form, string Title, string Table);
