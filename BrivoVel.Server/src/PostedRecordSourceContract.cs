using System.Data.Common;

namespace BrivoVel.Server;

internal static class PostedRecordSourceContract
{
    internal const string Hash = "2e842d518951b82aecd5d8a90a15bb85eb6ed61349a1df2f63a33895e3f3ca11";
}
