using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Sabit Kıymetler belge numarası tavsiyesi. Seçili cari için satış işleminde (5) e-Fatura /
/// e-Arşiv aralığı (modül 16), aksi hâlde temel kapsamın standart şablonu kullanılır.
/// </summary>
internal static class FixedAssetNumbering
{
    internal static async Task<ErpNumberOption?> Advance(
        SqlConnection c, SqlTransaction tx, ErpNumberScope basis,
        bool customerSelected, bool invoiceCustomer, bool archiveUser, bool hidden, CancellationToken ct)
    {
        var invoicing = customerSelected && basis.Operation == 5 && (invoiceCustomer || archiveUser);
        // Gizli istek faturalı aralıkta numara önermez.
        if (invoicing && hidden) return null;
        // An e-invoice customer takes operation 1 even when also an archive user; operation 2
        // applies only to archive users.
        var scope = invoicing
            ? basis with { Module = 16, Operation = invoiceCustomer ? 1 : 2 }
            : basis;
        var list = await ErpNumbering.Read(c, tx, scope, ct, lockTemplates: true);
        // Faturalı aralıkta kullanıcıya ait dinamik numara varsa o döner.
        if (invoicing)
        {
            var committed = list.FirstOrDefault(n => n.Mode == "dynamic" && n.UserId == scope.UserId);
            if (committed != null) return committed;
        }
        // Also reached in the invoicing range when the user has no dynamic number there, so that
        // range still needs a standard template.
        var current = list.FirstOrDefault(n => n.Mode == "standard")
            ?? throw new CardRuleException("Standart belge numara şablonu tanımlı değil.");
        await ErpNumbering.Consume(c, tx, scope, current.Mode, current.Id, current.Preview, ct);
        // Seçili cari dışı birimde sıradaki numara yeniden okunur.
        var carry = !customerSelected || invoiceCustomer || archiveUser
            ? current.Preview
            : (await ErpNumbering.Read(c, tx, scope, ct)).First(n => n.Mode == current.Mode && n.Id == current.Id).Preview;
        // The result is always manual with Id 0, so it never points at a template row.
        return current with { Mode = "manual", Id = 0, Preview = carry };
    }

    /// <summary>
    /// Seçilebilir numara şablonları: temel kapsamın standart şablonu, modül 12'nin dinamik
    /// şablonu ve satış işleminde e-Fatura / e-Arşiv aralıkları.
    /// </summary>
    internal static async Task<List<(ErpNumberScope Scope, ErpNumberOption Option)>> Read(
        SqlConnection c, SqlTransaction tx, ErpNumberScope basis, CancellationToken ct, bool locked = false)
    {
        var result = new List<(ErpNumberScope, ErpNumberOption)>();
        var scopes = new[] { basis, basis with { Module = 12 } }
            .Concat(basis.Operation == 5
                ? [basis with { Module = 16, Operation = 1 }, basis with { Module = 16, Operation = 2 }]
                : (IEnumerable<ErpNumberScope>)[]);
        foreach (var scope in scopes)
        {
            foreach (var n in await ErpNumbering.Read(c, tx, scope, ct, locked))
            {
                // Module 10 keeps only standard and module 12 only dynamic entries; module 16
                // keeps every mode.
                if (scope.Module == 10 ? n.Mode != "standard"
                    : scope.Module == 12 ? n.Mode != "dynamic" : false) continue;
                // For example, "A" in module 16, operation 2 becomes "e-Arşiv · A".
                result.Add((scope, n with { Name = (scope.Module == 16
                    ? scope.Operation == 1 ? "e-Fatura · " : "e-Arşiv · " : "") + n.Name }));
            }
        }
        return result;
    }
}
