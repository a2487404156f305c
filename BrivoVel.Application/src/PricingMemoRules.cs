/*
 * Handles postal code edits: Values maps a row to column values with nulls turned into empty
 * strings, and Validate rejects an empty batch, null rows, negative Ids, or a positive Id that
 * appears twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public sealed record PostalCodeChange(
    int Id,
    string IlPlakaKodu,
    string IlceKodu,
    string PostaKodu,
    string Mahalle);

public sealed record PostalCodeSave(
    string Version,
    PostalCodeChange[] Rows);

public sealed record PostalCodeCommand(
    string Version,
    int? Id = null);

public static class PostalCodeRules
{
    public static Dictionary<string, object?> Values(PostalCodeChange row)
        => new()
        {
            ["IlPlakaKodu"] = row.IlPlakaKodu ?? "",
            ["IlceKodu"] = row.IlceKodu ?? "",
            ["PostaKodu"] = row.PostaKodu ?? "",
            ["Mahalle"] = row.Mahalle ?? ""
        };

    public static void Validate(PostalCodeChange[] rows)
    {
        // Several rows may share Id 0, since only positive Ids are checked for duplicates.
        if (rows == null || rows.Length == 0 || rows.Any(r => r == null || r.Id < 0) ||
            rows.Where(r => r.Id > 0).GroupBy(r => r.Id).Any(g => g.Count() > 1))
            throw new ArgumentException("Kaydedilecek posta kodu satırları geçersiz.");
    }
}
