using System.Data.Common;

namespace BrivoVel.Server;

internal enum InvoiceSourceLinkKind
{
    Quote,
    Order,
}
