/*
 * Pairs a name with its raw byte content.
 */
namespace BrivoVel.Server;

internal sealed record PdmImage(string Name, byte[] Bytes);
