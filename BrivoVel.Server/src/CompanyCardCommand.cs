/*
 * Immutable record holding a scoped, versioned id and a confirmation flag that defaults to false.
 */
namespace BrivoVel.Server
{
	internal sealed record CompanyCardCommand(int Id, string Scope, string Version, bool Confirmed = false)
	{
	}
}
