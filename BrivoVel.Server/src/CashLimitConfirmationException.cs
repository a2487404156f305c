/*
 * Carries the warnings that need a user decision on a cash limit.
 */
namespace BrivoVel.Server;

internal sealed class CashLimitConfirmationException(object[] warnings) : Exception("Nakit limiti için karar gerekli.")
{
    internal object[] Warnings => warnings;
}
