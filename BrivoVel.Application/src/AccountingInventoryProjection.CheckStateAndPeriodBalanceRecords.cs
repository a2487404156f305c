/*
 * Declares a two-state check flag private to the projection, plus three immutable records carrying
 * period-balance plan entries, accounts and debit/credit movements.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;


namespace BrivoVel.Application
{
    public sealed partial class AccountingInventoryProjection
    {

        /// <summary>
        /// Being private and nested, this enum is usable only inside AccountingInventoryProjection.
        /// </summary>
        private enum CheckState
        {
            Unchecked = 0,
            Checked = 1
        }


    }
    public sealed record PeriodBalancePlan(string Code, string Name, string English, string Group, bool Active);
    public sealed record PeriodBalanceAccount(int Id, string Code, string Name, string English, bool Exclude);
    public sealed record PeriodBalanceMovement(int AccountId, decimal Debit, decimal Credit);
}
