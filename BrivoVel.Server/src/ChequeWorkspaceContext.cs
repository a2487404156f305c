/*
 * Pairs a cheque receipt context with lock and admin flags, forwarding the receipt's bank and
 * scope.
 */
namespace BrivoVel.Server
{
    internal sealed record ChequeWorkspaceContext(ChequeReceiptContext Receipt, bool LockStatus, bool Admin)
    {
        internal BankContext Bank => Receipt.Bank;

        internal string Scope => Receipt.Scope;
    }
}
