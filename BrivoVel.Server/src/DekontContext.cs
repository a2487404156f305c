/*
 * Two records: one holds a user's company context and settings and checks department and code
 * access; the other is a voucher line whose numeric fields JSON may also read from strings.
 */
using System;
using System.Linq;

namespace BrivoVel.Server
{
    internal sealed record DekontContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access, bool Admin,
        bool ChangeApproved, bool CanHidden, bool HiddenDefault, bool TriState, bool ProjectRequired, bool AccountingPrompt)
    {
        /// <summary>
        /// Joins the ids with colons, e.g. user 5, company "A", id 2 gives "5:A:2".
        /// </summary>
        internal string Scope => $"{UserId}:{Company}:{CompanyId}";
        internal bool Department(object value) => Access.Unrestricted || Access.Departments.Contains(Convert.ToString(value));
        /// <summary>
        /// Unlike Department, an empty or null code passes even under restricted access.
        /// </summary>
        internal bool Code(object value) => Access.Unrestricted || string.IsNullOrEmpty(Convert.ToString(value)) || Access.Codes.Contains(Convert.ToString(value));
    }

    [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
    internal sealed record DekontLine(int Id, int Kind, string Code, int CurrencyId, decimal Rate, decimal Debit, decimal Credit,
        DateTime? DueDate, string Description, int ProjectId, int CostCenterId, decimal VatRate, bool ExchangeDifference);
}
