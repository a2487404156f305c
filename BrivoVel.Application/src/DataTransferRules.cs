/*
 * Validates and reshapes data-transfer input: it checks a batch of company edits and deletions for
 * conflicts, selects and reorders listed row cells by a column mapping, and parses
 * Turkish-formatted numbers. Every rejection is an ArgumentException carrying a Turkish message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application;

public sealed record TransferCompanyEdit(int Id,string Code,string Name,bool OpenCustomers,bool OpenMaterials,string? ConnectionString = null)
{
    /// <summary>
    /// Replaces the record's generated text form so the connection string never appears in it.
    /// </summary>
    public override string ToString() => "Transfer company edit (connection hidden)";
}
public sealed record TransferCompanyCommand(string Scope,string Version,IReadOnlyList<TransferCompanyEdit> Items,IReadOnlyList<int>? DeletedIds = null);

public static class DataTransferRules
{
    public static void ValidateCompanies(TransferCompanyCommand command)
    {
        System.ArgumentNullException.ThrowIfNull(command.Items);
        if (command.Items.Count > 10000) throw new ArgumentException("Şirket tanımı sayısı işlem sınırını aşıyor.");
        if (command.Items.Any(r => r is null || r.Id < 0 || r.Code is null || r.Name is null)) throw new ArgumentException("Şirket tanımı geçersiz.");
        // Id 0 marks a new record and is exempt from the duplicate check; positive ids must be
        // unique.
        var ids = command.Items.Where(r => r.Id > 0).Select(r => r.Id).ToArray();
        var drops = command.DeletedIds ?? System.Array.Empty<int>();
        // Deleted ids must be positive and unique, and no id may be both edited and deleted.
        if (ids.Distinct().Count() != ids.Length || drops.Any(i => i <= 0) || drops.Distinct().Count() != drops.Count || ids.Intersect(drops).Any()) throw new ArgumentException("Aynı şirket kaydı birden fazla işlem içeriyor.");
    }
    public static string[][] MapColumns(IReadOnlyList<string[]> rows, IReadOnlyList<int> mapping)
    {
        System.ArgumentNullException.ThrowIfNull(mapping);
        if (rows is null || rows.Count == 0) throw new ArgumentException("Önce aktarılacak kayıtları listeleyin.");
        // Mapping indices must lie in 0..16383, and at most 10000 rows are accepted.
        if (rows.Count > 10000 || rows.Any(r => r is null) || mapping.Count == 0 || mapping.Any(i => i < 0 || i > 16383)) throw new ArgumentException("Sütun eşlemesi veya satır sayısı geçersiz.");
        // Each output row follows the mapping order and turns null cells into ""; for example,
        // mapping [2,0] on ["a","b","c"] gives ["c","a"]. A missing column throws with a 1-based
        // row number.
        return rows.Select((row,index)=> mapping.Select(i=>i<row.Length ? row[i] ?? "" : throw new ArgumentException($"{index+1}. satırda {i}. sütun bulunamadı.")).ToArray()).ToArray();
    }
    /// <summary>
    /// Uses NumberStyles.Number with tr-TR, so the comma is the decimal separator and "1.234,5"
    /// parses as 1234.5; row is shown unchanged in the error.
    /// </summary>
    public static decimal Decimal(string value,string field,int row)
    { if(!decimal.TryParse(value,NumberStyles.Number,CultureInfo.GetCultureInfo("tr-TR"),out var d)) throw new ArgumentException($"{row}. satır: {field} sayısal olmalıdır."); return d; }
}
