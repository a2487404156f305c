using System.Data.Common;

namespace BrivoVel.Server;

internal enum MaterialSelectionMode
{
    All,
    ActiveStock,
    ActiveService,
}
