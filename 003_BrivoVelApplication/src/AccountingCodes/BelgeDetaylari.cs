namespace BrivoVel.Application.AccountingCodes;

public sealed class BelgeDetaylari
{
}
