/*
 * Declarative records for screens: a screen names an endpoint and its columns, while card fields
 * place form inputs on tabs with optional fixed choices.
 */
namespace BrivoVel.Contracts;

// ---------------------------------------------------------------------------
// Deklaratif ekran tanımı — endpoint + kolonlar
// ---------------------------------------------------------------------------
public sealed record ScreenColumn(
    string Field,
    string Title,
    int Width = 120,
    string SourceField = "",
    string Format = "text",
    bool Filterable = false,
    bool Sortable = false,
    bool DefaultVisible = true);

/// <summary>
/// Columns is a params collection, so columns can be passed as trailing arguments after Endpoint.
/// </summary>
public sealed record ScreenDefinition(
    string Id,
    string Title,
    string Endpoint,
    params IReadOnlyList<ScreenColumn> Columns);

// ---------------------------------------------------------------------------
// Statik kart tasarımı — panel/form alanları + sekmeler
// ---------------------------------------------------------------------------
public sealed record CardOption(string Value, string Label);

/// <summary>
/// Fields default to the "Genel" tab and "text" kind, and Options stays null unless choices are
/// given.
/// </summary>
public sealed record CardField(
    string Key,
    string Label,
    string Tab = "Genel",
    string Kind = "text",
    IReadOnlyList<CardOption>? Options = null,
    bool ReadOnly = false);
