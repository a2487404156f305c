namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
}
