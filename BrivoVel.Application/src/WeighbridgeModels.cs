/*
 * Immutable record types that carry weighbridge commands, saves, dispatch requests and work-order
 * amounts, with optional members defaulting to zero or false.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Application;

/// <summary>
/// Record equality compares the Items array by reference, so two commands with equal selections in
/// different arrays are not equal.
/// </summary>
public sealed record WeighbridgeCommand(
	string Scope,
	WeighbridgeSelection[] Items,
	string Action,
	decimal Weight = 0m,
	int InvoiceId = 0,
	bool ConfirmReuse = false);

/// <summary>
/// Values keeps each entry as an undecoded JsonElement keyed by string.
/// </summary>
public sealed record WeighbridgeSave(
	int Id,
	string Version,
	string Scope,
	Dictionary<string, JsonElement> Values);

/// <summary>
/// Both the dispatch request and the dispatch save reuse this reference.
/// </summary>
public sealed record WeighbridgeDispatchReference(int Id, string Version, string Scope);
public sealed record WeighbridgeDispatchRequest(string Kind, WeighbridgeDispatchReference Source);
public sealed record WeighbridgeDispatchSave(
	InvoiceEditInput Document,
	DateTime DispatchDate,
	WeighbridgeDispatchReference Weighbridge,
	bool ShippingOnly = false,
	DispatchSupplementInput? Supplement = null);
/// <summary>
/// The weight and volume members default to zero when a caller omits them.
/// </summary>
public sealed record WorkOrderAmount(
	decimal Quantity,
	decimal Factor,
	decimal Ratio,
	decimal WastePercent,
	decimal Cost,
	decimal GrossWeight = 0m,
	decimal NetWeight = 0m,
	decimal Volume = 0m);
