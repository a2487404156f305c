/*
 * Immutable positional records holding map sales data: dated sales lines with coordinates, points
 * with net and gross totals and marker styling, and province totals with a point count.
 */
using System;

namespace BrivoVel.Application;

/// <summary>
/// SeparatePoint is true unless the caller passes a value.
/// </summary>
public sealed record MapSalesPoint(
  string Id
, int CustomerId
, int BranchId
, string Code
, string Name
, string City
, string District
, string Category
, string Sector
, decimal Latitude
, decimal Longitude
, bool Located
, decimal Net
, decimal Gross
, string MarkerColor
, string MarkerLabel
, bool SeparatePoint = true
);

public sealed record MapSalesLine(
  int CustomerId
, int BranchId
, string Code
, string Name
, string City
, string District
, decimal Latitude
, decimal Longitude
, int Sector
, string SectorName
, string CategoryCode
, string CategoryName
, DateTime Date
, int Type
, int Direction
, decimal Net
, decimal Gross
);

public sealed record MapSalesProvince(
  string Key
, string Name
, decimal Net
, decimal Gross
, int Points
);
