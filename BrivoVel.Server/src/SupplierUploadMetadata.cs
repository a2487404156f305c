/*
 * Metadata fields carried with an uploaded supplier file.
 */
namespace BrivoVel.Server;

internal sealed record SupplierUploadMetadata(int Parent, string Version, string Scope, string Type, string? Description);
