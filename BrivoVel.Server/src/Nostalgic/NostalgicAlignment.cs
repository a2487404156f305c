using System.Data.Common;

namespace BrivoVel.Server.Nostalgic;

internal enum NostalgicAlignment
{
    MiddleLeft,
    MiddleRight,
    MiddleCenter,
}
