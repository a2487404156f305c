/*
 * Flattens a balance plan and its accounts into one report table, where each row pairs a plan
 * entry with a three-character root account and totals the movements of that root and every
 * descendant code. WithHeading can then add company and period columns to every table of a
 * snapshot.
 */
namespace BrivoVel.Application;

public static class AccountingPeriodBalance
{
    public static readonly ReportDataColumn[] Columns =
    [
        new("BilancoKodu","string"),new("BilancoAdi","string"),new("BilancoAdiEng","string"),new("BilancoGrupKodu","string"),new("BilancoGrupAdi","string"),new("AktifPasif","string"),new("HesapKodu","string"),new("HesapAdi","string"),new("HesapAdiEgls","string"),new("Borc","decimal"),new("Alacak","decimal"),new("Tutar","decimal")
    ];

    public static ReportDataSnapshot Create(IReadOnlyList<PeriodBalancePlan> plans, IReadOnlyList<PeriodBalanceAccount> accounts, IReadOnlyList<PeriodBalanceMovement> movements)
    {
        List<Dictionary<string, object?>> rows = [];
        foreach (var plan in plans)
        {
            // Only three-character codes that begin with the plan code and are not excluded become
            // rows; longer codes are reached through Descendant instead.
            foreach (var root in accounts.Where(a => a.Code.Length == 3 && a.Code.StartsWith(plan.Code, StringComparison.Ordinal) && !a.Exclude))
            {
                var ids = accounts.Where(a => Descendant(a.Code, root.Code)).Select(a => a.Id).ToHashSet();
                var members = movements.Where(m => ids.Contains(m.AccountId)).ToArray();
                // Tutar is the absolute net, e.g. debit 150 and credit 40 give 110, so the row
                // does not show which side dominates.
                decimal d = members.Sum(m => m.Debit), c = members.Sum(m => m.Credit);
                rows.Add(new()
                {
                    ["BilancoKodu"]=plan.Code,["BilancoAdi"]=plan.Name,["BilancoAdiEng"]=plan.English,["BilancoGrupKodu"]=plan.Group,["BilancoGrupAdi"]=plan.Group,
                    ["AktifPasif"]=plan.Active?"Aktif":"Pasif",["HesapKodu"]=root.Code,["HesapAdi"]=root.Name,["HesapAdiEgls"]=root.English,["Borc"]=d,["Alacak"]=c,["Tutar"]=Math.Abs(c-d)
                });
            }
        }
        return new("NewDataSet","Bilanco","XtraReportPeriodBalanceWeb",[new("Bilanco", Columns, rows)]);
    }

    /// <summary>
    /// Rows are copied, not changed in place; a row that already holds a Sirket or Donem key makes
    /// the dictionary Add throw.
    /// </summary>
    public static ReportDataSnapshot WithHeading(ReportDataSnapshot snapshot, string company, DateOnly from, DateOnly to) => snapshot with { Tables = [.. snapshot.Tables.Select(t=>t with { Columns=[.. t.Columns, new("Sirket","string"),new("Donem","string")], Rows=[.. t.Rows.Select(r=>new Dictionary<string,object?>(r){{"Sirket",company},{"Donem",from.ToString("dd.MM.yyyy")+" / "+to.ToString("dd.MM.yyyy")}})] })] };

    /// <summary>
    /// A code counts when it equals the parent or continues it right after one of the listed
    /// separators, so 100.01 rolls into 100 but 1001 does not.
    /// </summary>
    public static bool Descendant(string code, string parent) => code==parent || (code.Length>parent.Length && code.StartsWith(parent, StringComparison.Ordinal) && ".,- ()*_".Contains(code[parent.Length]));
}
