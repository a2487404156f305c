/*
 * Request records for previewing and importing Excel functions, each tied to a scope.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed record ExcelFunctionPreview(string Scope, int Id, int Query, ExcelFunctionDraft Draft);
internal sealed record ExcelFunctionImport(string Scope, string Xml);
