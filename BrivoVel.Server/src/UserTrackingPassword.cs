using System.Data.Common;

namespace BrivoVel.Server;

internal static class UserTrackingPassword
{
    internal const string Sha256 = "91594176D14C592B642687B22C0C25E65E4B7385EADCCED002771631C987A304";
}
