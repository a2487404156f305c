/*
 * Scoped, versioned id with confirmation and repeat-confirmation flags, both defaulting to false.
 */
namespace BrivoVel.Server
{
	internal sealed record CompanyCardEntrust(int Id, string Scope, string Version, bool Confirmed = false, bool RepeatConfirmed = false)
	{
	}
}
