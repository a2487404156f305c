/*
 * Renumbers the records of one standard template's table within a date range, inside one
 * serializable transaction, so either every row gets its new number and audit entry or none does.
 * Run validates the range, loads the template row and version-checks it, then derives the table
 * from its module and operation. It checks department access, then walks the locked rows in date
 * order and consumes the next template number for each.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class NumberTemplateRenumbering
{
    internal static async Task<int> Run(SqlConnection c, NumberTemplateStore store, NumberTemplateCommand input, string company, int user, string name, CustomerAccess access, int timeout, CancellationToken ct)
    {
        // Only standard mode is accepted, with both dates set and To not before From. For example,
        // equal From and To cover that single day, and a To on the maximum DateTime date is
        // rejected.
        if (input.Mode != "standard" || input.From is null || input.To is null || input.To.Value.Date < input.From.Value.Date || input.To.Value.Date == DateTime.MaxValue.Date) throw new ArgumentException("Geçerli bir tarih aralığı seçin.");
        var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try {
            var current = await store.Row(input.Mode, input.Id, tx, ct);
            NumberTemplateStore.Version(current, input.Version);
            var module = Convert.ToInt32(current["ModulNo"]);
            var operation = Convert.ToInt32(current["Islemtipi"]);
            var table = NumberTemplateRules.RenumberTable(module, operation);
            var department = input.Department ?? "";
            // Without unrestricted access, the requested department must be among the user's
            // departments, and an absent department counts as the empty string.
            if (!access.Unrestricted && !access.Departments.Contains(department)) throw new ErpAccessDeniedException();
            var scope = new ErpNumberScope(company, user, department, module, operation);
            var options = await ErpNumbering.Read(c, tx, scope, ct, true);
            var template = options.FirstOrDefault(r => r.Mode == "standard") ?? throw new ArgumentException("Bu kullanıcı/bölüm için standart şablon bulunamadı.");
            // UPDLOCK and HOLDLOCK, together with the serializable level, hold the selected rows
            // until commit. ORDER BY Tarih,Id fixes the numbering order, so two rows on the same
            // date are numbered in Id order.
            var rows = await SqlRowReader.Read(c, tx, "SELECT Id,No,BolumKodu FROM dbo." + table + " WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND Tarih>=@from AND Tarih<=@to ORDER BY Tarih,Id", timeout, ct, ("@company", company), ("@type", operation), ("@from", input.From.Value.Date), ("@to", input.To.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99)));
            // A single row from a department outside the user's list fails the whole run before
            // any row is written.
            if (!access.Unrestricted && rows.Any(r => !access.Departments.Contains(Convert.ToString(r["BolumKodu"]) ?? "")))
                throw new ErpAccessDeniedException();
            foreach (var row in rows) {
                // Options are read again for each row so that the preview reflects what the
                // previous row's Consume changed, and the template is matched by the Id found in
                // the first read.
                options = await ErpNumbering.Read(c, tx, scope, ct, true);
                var next = options.First(r => r.Mode == "standard" && r.Id == template.Id);
                await ErpNumbering.Consume(c, tx, scope, next.Mode, next.Id, next.Preview, ct, false);
                var id = Convert.ToInt32(row["Id"]);
                // The old number is copied into EskiNo in the same write that replaces No.
                await SqlRecordWriter.Write(c, tx, table, "Id", id, new Dictionary<string, object?> { ["EskiNo"] = row["No"], ["No"] = next.Preview }, timeout, ct);
                await store.Audit(tx, id, user, name, "Fiş yeniden numaralandır: " + table, false, ct, false);
            }
            // If any step throws before this commit, disposing the transaction rolls back every
            // change. The return is the number of rows renumbered, which is zero for an empty
            // range.
            await tx.CommitAsync(ct);
            return rows.Count;
        } finally { if (tx is not null) tx.Dispose(); }
    }
}
