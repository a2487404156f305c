/*
 * Records for collateral requests: a context that carries bank access and rounding settings and
 * checks what the user may see, plus the payloads for save, command and posting-save requests.
 */
using System.Text.Json.Serialization;
namespace BrivoVel.Server {
  internal sealed record CollateralContext(BankContext Bank, string Department, bool AccountingRound, int RoundMethod, string RoundDebit, bool TriState = false) {
    /// <summary>
    /// Joins user, company, company id and department with colons into one key.
    /// </summary>
    internal string Scope => $"{ Bank.UserId }:{ Bank.Company }:{ Bank.CompanyId }:{ Department }";
    /// <summary>
    /// Passes when access is unrestricted, when the code's string form is null or empty, or when
    /// that string is among the allowed codes.
    /// </summary>
    internal bool Code(object code) => Bank.Access.Unrestricted || string.IsNullOrEmpty(Convert.ToString(code)) || Bank.Access.Codes.Contains(Convert.ToString(code) ?? "");
    /// <summary>
    /// Unlike Code, an empty department passes only when access is unrestricted or the empty string
    /// is among the allowed departments.
    /// </summary>
    internal bool DepartmentVisible(object code) => Bank.Access.Unrestricted || Bank.Access.Departments.Contains(Convert.ToString(code) ?? "");
  }
  internal sealed record CollateralSave(int Id, string Scope, string Version, Dictionary<string, string> Values, List<Application.CollateralPlan> Plans, string NumberMode = "manual", int NumberTemplateId = 0);
  /// <summary>
  /// Numeric fields such as Id, BankId and Rate can be read from JSON strings as well as from
  /// numbers.
  /// </summary>
  [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
  internal sealed record CollateralCommand(int Id, string Scope, string Version, bool Confirmed = false, int BankId = 0, int ImportId = 0, DateTime? Date = null, decimal Rate = 0, string Number = "", string Description = "", bool CustomerOpening = true, bool BankOpening = true, int Stage = 0, int PlanId = 0, bool RemoveAccounting = false);
  internal sealed record CollateralPostingSave(string Scope, string Version);
}
