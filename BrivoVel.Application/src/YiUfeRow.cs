/*
 * Immutable record holding an Id, optional Yil and Ay, a decimal YiUfe and a Version.
 */
namespace BrivoVel.Application;
public sealed record YiUfeRow(int Id, int? Yil, int? Ay, decimal YiUfe, string Version="");
