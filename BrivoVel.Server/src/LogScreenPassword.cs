using System.Data.Common;

namespace BrivoVel.Server;

internal static class LogScreenPassword
{
    internal const string Digest = "91594176d14c592b642687b22c0c25e65e4b7385eadcced002771631c987a304";
}
