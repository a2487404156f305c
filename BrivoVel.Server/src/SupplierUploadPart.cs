/*
 * Pairs an upload part's name with its content stream.
 */
namespace BrivoVel.Server;

internal sealed record SupplierUploadPart(string Name, Stream Content);
