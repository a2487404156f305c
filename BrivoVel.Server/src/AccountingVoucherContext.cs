// Startup.Runtime.cs


namespace BrivoVel.Server;

/// <summary>
/// Holds a user's company and access settings and decides which voucher rows they may see, by
/// department and by the hidden-document flag.
/// </summary>
internal sealed record AccountingVoucherContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access, bool CanHidden, bool TriState, bool HiddenDefault, bool ELedger, System.DateTime? ELedgerStart, bool Admin = false)
{
    /// <summary>
    /// For UserId 5, Company "A" and CompanyId 2 this yields "5:A:2".
    /// </summary>
    internal string Scope => $"{UserId}:{Company}:{CompanyId}";
    /// <summary>
    /// The date account balances are shown at: today.
    /// </summary>
    internal DateTime AccountingDate => DateTime.Today;
    internal bool Department(object value) => Access.Unrestricted || Access.Departments.Contains(System.Convert.ToString(value));
    /// <summary>
    /// A row passes when its department is allowed and GizliBelge is missing, not a bool, false, or
    /// CanHidden is set.
    /// </summary>
    internal bool Visible(Dictionary<string, object> row) => Department(row.GetValueOrDefault("BolumKodu")) && (row.GetValueOrDefault("GizliBelge") is not bool hidden || !hidden || CanHidden);
}

/// <summary>
/// Lets numeric fields such as Debit read JSON strings like "12.50".
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
internal sealed record AccountingVoucherLine(int Id, string Code, string OppositeCode, decimal Debit, decimal Credit, string Description, int ProjectId, int CostCenterId, int CurrencyId, decimal Rate, decimal ForeignAmount, string Warehouse);
