namespace BrivoVel.Application.MaterialDocuments;

public sealed class BelgeDetaylari
{
}
