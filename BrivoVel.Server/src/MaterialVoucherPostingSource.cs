using System.Data.Common;

namespace BrivoVel.Server;

internal static class MaterialVoucherPostingSource
{
    internal const string File = "ModulMuhasebe/FormMuhasebelestirme.cs";
    internal const string Hash = "9aebc4632e3c17400eb4d335b634c6e51843ddad0c2785963721040c87b64208";
}
