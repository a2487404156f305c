namespace BrivoVel.Application.AccountingAudit;

public sealed partial class MuhasebeDenetimMotoru
{
}
