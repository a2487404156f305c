/*
 * Immutable positional record that bundles one document's header fields, its total beside an ERP
 * total and difference, a registered flag, a version string and its line records.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Value equality compares the lines array by reference, so two previews with equal but separate
/// arrays are not equal.
/// </summary>
internal sealed record TorlanorSyratoPreview(
    int      id,
    string   number,
    string   documentNumber,
    DateTime date,
    DateTime due,
    string   customer,
    string   customerName,
    string   salesperson,
    string   warehouse,
    string   description,
    decimal  total,
    decimal  erpTotal,
    decimal  difference,
    bool     registered,
    string   version,
    TorlanorSyratoLine[] lines);
