using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// Banka ekstresi döviz hesabı hareketi.
/// </summary>
public sealed record BankStatementMovement(
    int Id,
    DateTime Date,
    decimal Debit,
    decimal Credit,
    decimal Foreign,
    int Currency,
    string CurrencyName,
    IReadOnlyDictionary<string, object> Fields);

/// <summary>
/// Borç–alacak–bakiye devir hesabıyla banka ekstresi satırlarını üretir.
/// </summary>
public static class BankStatementReport
{
    /// <summary>
    /// from..until aralığı için hesap-ekstre satırlarını üretir (account + işlem alanları).
    /// Devir.* açılış satırları, döviz türüne göre sıralı olarak hesap satırlarından ÖNCE gelir.
    /// </summary>
    public static List<Dictionary<string, object>> Build(
        DateTime from,
        DateTime until,
        IEnumerable<BankStatementMovement> movements,
        IReadOnlyDictionary<string, object> account)
    {
        // Equal dates are allowed and give a single-day range; only a reversed range throws.
        if (from > until) throw new ArgumentException("Tarih aralığı geçersiz.");

        // Sorting by Id within a date keeps running balances the same for same-day movements
        // whatever the input order.
        var ordered = movements
            .OrderBy(m => m.Date).ThenBy(m => m.Id).ToArray();
        var opening = ordered.Where(m => m.Date < from).ToArray();
        // Movements after until are dropped and never reach the balances.
        var inRange = ordered.Where(m => m.Date >= from && m.Date <= until).ToArray();

        // Devir: dönem içinde işlem yoksa veya açılış devri sıfır değilse açılış satırları üretilir.
        decimal tl = opening.Sum(m => m.Debit - m.Credit);
        decimal dv = opening.Sum(m => MovementAccountDebit(m) - MovementAccountCredit(m));

        var rows = new List<Dictionary<string, object>>();
        // With in-range movements and a zero local opening total, no opening rows are written,
        // even if foreign totals are nonzero.
        if (inRange.Length == 0 || tl != 0m)
            foreach (var grp in opening.GroupBy(m => m.CurrencyName).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                decimal netDev = grp.Sum(m => m.Debit - m.Credit);
                decimal netDov = grp.Sum(m => MovementAccountDebit(m) - MovementAccountCredit(m));
                // Each row gets its own copy, so changes never reach the account dictionary.
                var row = new Dictionary<string, object>(account); // banka hesap sözlüğü
                if (inRange.Length > 0)
                    foreach (var kv in inRange[0].Fields) row[kv.Key] = kv.Value;
                // Opening rows are dated one day before the first in-range movement, or at from
                // when the range is empty.
                row["Tarih"] = inRange.Length > 0 ? inRange[0].Date.AddDays(-1) : from;
                row["Vade"] = inRange.Length > 0 ? inRange[0].Date : from;
                row["No"] = "";
                row["Turu"] = "Devir " ;
                row["Aciklama"] = "Devir." + grp.Key;
                // The foreign net picks the side: netDev -50 with netDov 0 gives Borc 0, Alacak
                // 50.
                row["Borc"] = netDov > 0m ? netDev : 0m;
                row["Alacak"] = netDov > 0m ? 0m : -netDev;
                row["Bakiye"] = netDev;
                row["DovizliBorc"] = netDov > 0m ? netDov : 0m;
                row["DovizliAlacak"] = netDov > 0m ? 0m : -netDov;
                row["DovizliBakiye"] = netDov;
                row["DovizTuru"] = grp.Key;
                rows.Add(row);
            }

        foreach (var m in inRange)
        {
            // Totals continue from the opening sums: opening 100, then debit 30 and credit 10
            // gives Bakiye 120.
            tl += m.Debit - m.Credit;
            dv += MovementAccountDebit(m) - MovementAccountCredit(m);

            var row = new Dictionary<string, object>(account);
            // Movement fields override account keys; the fixed keys below override both.
            foreach (var kv in m.Fields) row[kv.Key] = kv.Value;
            row["Tarih"] = row["Vade"] = m.Date;
            row["Borc"] = m.Debit;
            row["Alacak"] = m.Credit;
            row["Bakiye"] = tl;
            row["DovizliBorc"] = MovementAccountDebit(m);
            row["DovizliAlacak"] = MovementAccountCredit(m);
            row["DovizliBakiye"] = dv;
            row["DovizTuru"] = m.CurrencyName;
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Currency 0 or 1 counts as local.
    /// </summary>
    internal static decimal MovementAccountDebit(BankStatementMovement m)
    {
        // Yerel para: hesap borcu Borc'un kendisidir.
        if (m.Currency <= 1) return m.Debit;
        // Yabancı para: borçlu işlemde döviz tutarı, aksi halde 0.
        return m.Debit > 0m ? m.Foreign : 0m;
    }

    internal static decimal MovementAccountCredit(BankStatementMovement m)
    {
        // Yerel para: hesap alacağı Alacak'ın kendisidir.
        if (m.Currency <= 1) return m.Credit;
        // Yabancı para: alacaklı işlemde döviz tutarı, aksi halde 0.
        return m.Credit > 0m ? m.Foreign : 0m;
    }
}
