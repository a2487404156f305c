/*
 * Records that carry the order workflow request: version, confirmation flags, date, description,
 * per-line quantities, and optional work-order settings whose defaults apply when omitted.
 */
using System;

namespace BrivoVel.Application;

public sealed record OrderWorkflowLine(int Id, decimal Quantity);

public sealed record OrderWorkflowInput(
    string Version,
    bool Confirmed,
    DateTime Date,
    string Description,
    OrderWorkflowLine[] Lines,
    bool RepeatConfirmed = false,
    OrderWorkOrderOptions? WorkOrder = null);

public sealed record OrderWorkOrderOptions(
    bool Urgent = false,
    int Timing = -1,
    bool Quality = false,
    int QualitySetId = 0,
    bool SerialLot = false);
