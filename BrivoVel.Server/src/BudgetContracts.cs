/*
 * Declares the column schemas for printed budget reports as name and type pairs: a detail set for
 * movement rows and a header set. It also defines a record holding the company, user, access and
 * hidden-visibility values for a budget request.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class BudgetPrintColumns
{
    /// <summary>
    /// Detail columns, one per movement field, in array order, with type names given as plain
    /// strings.
    /// </summary>
    internal static readonly ReportDataColumn[] Movements =
    [
        new("ButceKodu", "string"),
        new("ButceAdi", "string"),
        new("HareketTuru", "string"),
        new("Id", "int"),
        new("Tarih", "dateTime"),
        new("No", "string"),
        new("Aciklama", "string"),
        new("Borc", "decimal"),
        new("Alacak", "decimal"),
        new("Bakiye", "decimal"),
        new("KdvliBorc", "decimal"),
        new("KdvliAlacak", "decimal"),
        new("KdvliBakiye", "decimal"),
        new("CariKodu", "string"),
        new("CariAdi", "string"),
        new("Turu", "int"),
        new("ButceHesapGoruldu", "boolean"),
        new("ButceHesapGorulmeTarihi", "dateTime")
    ];

    /// <summary>
    /// Header columns, including a record count, two totals and a print timestamp.
    /// </summary>
    internal static readonly ReportDataColumn[] Header =
    [
        new("ButceKodu", "string"),
        new("ButceAdi", "string"),
        new("HareketTuru", "string"),
        new("KayitSayisi", "int"),
        new("ToplamBorc", "decimal"),
        new("ToplamAlacak", "decimal"),
        new("YazdirmaTarihi", "dateTime")
    ];
}

internal sealed record BudgetContext(
    string Company,
    int CompanyId,
    int UserId,
    string UserName,
    CustomerAccess Access,
    bool CanHidden)
{
    /// <summary>
    /// Joins user id, company id and company name, then a fixed suffix; for example, user 7,
    /// company 3, company "A" gives "7:3:A:budget".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}:{Company}:budget";
}
