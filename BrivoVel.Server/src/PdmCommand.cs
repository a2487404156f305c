/*
 * Immutable record bundling an XML payload, a scope, material and warehouse ids, and optional
 * import switches.
 */
using System;

namespace BrivoVel.Server;

internal sealed record PdmCommand(
    string Scope,
    string Xml,
    int MaterialId,
    int WarehouseId,
    bool CreateMaterials = false,
    bool ImportOperations = false,
    bool ImportImages = false,
    PdmImage[] Images = null!,
    string Version = "");
