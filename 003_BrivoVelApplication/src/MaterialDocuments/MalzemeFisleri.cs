namespace BrivoVel.Application.MaterialDocuments;

public sealed class MalzemeFisleri
{
}
