/*
 * Immutable records carry request data: a material price lookup, rows chosen by id and version,
 * commands on those rows, definition saves or deletes, and customer offer saves built from priced
 * lines.
 */
using System;

namespace BrivoVel.Application;

public sealed record RequestMaterialPrice( int MaterialId, DateTime Date, int UnitSequence = 1 );

public sealed record RequestSelection( int Id, string Version );

/// <summary>
/// OfferId defaults to zero when the caller gives none.
/// </summary>
public sealed record RequestCommand( string Scope, string Action, RequestSelection[] Rows, int OfferId = 0 );

public sealed record RequestDefinitionSave( string Scope, int Id, string Version, string Description, bool Delete = false );

public sealed record RequestOfferLine( int Id, string Version, decimal Price, decimal Rate, int Currency, DateTime DueDate, decimal Quantity = 0m, string Description = "" );

public sealed record RequestOffersSave( string Scope, int CustomerId, RequestOfferLine[] Lines, bool Bulk = false );
