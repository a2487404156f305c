/*
 * Classifies chart-of-accounts codes by prefix hierarchy, rolls child balances up into group rows
 * and validates account input. Type 0 means a code of at most three characters, 1 a code with
 * children, and 2 a leaf.
 */
using System;
using System.Linq;

namespace BrivoVel.Application;

public sealed record AccountPlanBalance(int Id, string Code, int Type, decimal Balance, decimal Hidden, decimal Normal);

public static class AccountPlanRules
{
    /// <summary>
    /// Both codes are trimmed first, and the character right after the prefix must be a separator,
    /// so "100.01" is a child of "100" but "1001" is not.
    /// </summary>
    public static bool IsChild(string parent, string child)
    { parent = parent.Trim(); child = child.Trim(); return parent.Length > 0 && child.Length > parent.Length && child.StartsWith(parent, StringComparison.Ordinal) && ".,- ()*_".Contains(child[parent.Length]); }
    public static int Type(string code, System.Collections.Generic.IEnumerable<string> codes)
    { return code.Length > 3 ? (codes.Any(c => IsChild(code, c)) ? 1 : 2) : 0; }
    public static int? CorrectedType(string code, System.Collections.Generic.IEnumerable<string> codes)
    { return string.IsNullOrEmpty(code) ? (int?)null : code.Length <= 3 ? 0 : codes.Any(c => c.Length >= code.Length && c.StartsWith(code, StringComparison.Ordinal) && IsChild(code, c)) ? 1 : 2; }
    /// <summary>
    /// With total set, each type 0 or 1 row gets its own values plus those of every descendant at
    /// any depth, read from the unmodified input rows.
    /// </summary>
    public static AccountPlanBalance[] Totals(System.Collections.Generic.IEnumerable<AccountPlanBalance> source, bool total)
    { var rows = source.ToArray(); return rows.Select(r => total && r.Type < 2 ? r with { Balance = rows.Where(c => c.Id == r.Id || IsChild(r.Code, c.Code)).Sum(c => c.Balance), Hidden = rows.Where(c => c.Id == r.Id || IsChild(r.Code, c.Code)).Sum(c => c.Hidden), Normal = rows.Where(c => c.Id == r.Id || IsChild(r.Code, c.Code)).Sum(c => c.Normal) } : r).ToArray(); }
    /// <summary>
    /// Unlike IsChild, this uses plain prefix matching with no separator check, so "1001" counts
    /// under "100".
    /// </summary>
    public static decimal Standard(AccountPlanBalance row, System.Collections.Generic.IEnumerable<AccountPlanBalance> rows)
    { return row.Type < 2 ? rows.Where(c => c.Type < 2 && c.Code.StartsWith(row.Code, StringComparison.Ordinal)).Sum(c => c.Balance) : row.Balance; }
    public static void Demand(string code, int type, int operation)
    { if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Muhasebe Hesap Kodu Boş Olamaz."); if (type is < 0 or > 2 || operation is < 0 or > 2) throw new ArgumentException("Hesap türü veya işleyişi geçersiz."); }
    /// <summary>
    /// A null active flag blocks deletion just as true does.
    /// </summary>
    public static void DemandDelete(bool? active, int movements)
    { if (active != false) throw new ArgumentException("Muhasebe hesabı aktif silinemez. Önce aktif değil yapınız."); if (movements > 0) throw new ArgumentException("Muhasebe hesabı hareket görmüş; silinemez."); }
}
