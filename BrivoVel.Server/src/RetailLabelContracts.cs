/*
 * Immutable records describing a label print request, its material selections, and a printer
 * lookup by scope and machine.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record RetailLabelPrint(
    string Scope,
    Guid RequestId,
    string Machine,
    string[] Printers,
    RetailLabelSelection[] Items,
    ReportPrintFilter Layout,
    bool Automatic = false);

/// <summary>
/// QueueId and Version are optional, so a selection can be built from MaterialId alone.
/// </summary>
internal sealed record RetailLabelSelection(
    Int32 MaterialId,
    Int32 QueueId = 0,
    String Version = "");

internal sealed record RetailLabelPrinters(
    string Scope,
    string Machine);
