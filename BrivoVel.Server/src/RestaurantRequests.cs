/*
 * Declares immutable records carrying restaurant production request parameters, the resulting plan
 * with its items, and print request details.
 */
using System;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Optional parameters default to false, empty string and false, so callers can supply only scope
/// and date range.
/// </summary>
internal sealed record RestaurantProductionRequest(string Scope, DateTime From, DateTime To, bool Recalculate = false, string Version = "", bool Confirmed = false);
internal sealed record RestaurantProductionPlan(string Scope, string Version, RestaurantProductionItem[] Items, Int32 RecalculateCount);
internal sealed record RestaurantPrintRequest(String Scope, Guid RequestId, Int32 Id, String Version, String Machine, ReportPrintFilter Layout);
