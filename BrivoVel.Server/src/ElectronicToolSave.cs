/*
 * Bundles several ElectronicToolChange entries into a single record as one array.
 */
namespace BrivoVel.Server;

sealed record ElectronicToolSave(ElectronicToolChange[] Items);
