/*
 * Names one item to delete by its Id and its Version.
 */
namespace BrivoVel.Server;

sealed record ElectronicToolDelete(int Id, string Version);
