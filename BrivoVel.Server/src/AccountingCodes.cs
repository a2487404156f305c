/*
 * Describes each accounting document kind by its table, key column, optional detail table with
 * foreign key, a module number and a program code, and defines the records and exceptions used
 * around that description. Get builds a description from the kind; Title derives a display heading
 * from the same kind.
 */
using BrivoVel.Application.AccountingCodes;
namespace BrivoVel.Server;
sealed record DocumentAccountingDefinition(DocumentAccountingKind Kind, string Table, string Key, string Detail, string ForeignKey, int Module, string Program)
{
    /// <summary>
    /// Any kind not matched earlier, CompanyCard included, takes the final heading.
    /// </summary>
    internal string Title => Kind switch
    {
        DocumentAccountingKind.Invoice => "Belge Muhasebe Kodları",
        DocumentAccountingKind.Cash => "Kasa Fişi Muhasebe Kodları",
        DocumentAccountingKind.Bank => "Banka Fişi Muhasebe Kodları",
        DocumentAccountingKind.Customer => "Cari Hesap Fişi Muhasebe Kodları",
        DocumentAccountingKind.Cheque => "Çek Senet Bordrosu Muhasebe Kodları",
        _ => "Firma Kredi Kartı Fişi Muhasebe Kodları"
    };
    /// <summary>
    /// Only Invoice uses type: 6 to 9 give "2-2-1", 10 gives "2-2-6", 2 gives "3-2-5", 5 gives
    /// "3-2-6", and any other value, including the default 0, gives "3-2-1". Cash has no detail
    /// table, so its Detail and ForeignKey are null. Unlisted kinds throw ArgumentException.
    /// </summary>
    internal static DocumentAccountingDefinition Get(DocumentAccountingKind kind, int type = 0) => kind switch
    {
        DocumentAccountingKind.Invoice => new(kind, "Belgeler", "BelgeId", "BelgeDetaylari", "BelgeId", 3,
            type is >= 6 and <= 9 ? "2-2-1" : type is 10 ? "2-2-6" : type is 2 ? "3-2-5" : type is 5 ? "3-2-6" : "3-2-1"),
        DocumentAccountingKind.Cash => new(kind, "KasaFisleri", "ID", null, null, 4, "4-2-2"),
        DocumentAccountingKind.Bank => new(kind, "BankaFisleri", "ID", "BankaHareketleri", "BankaFisId", 7, "4-2-3"),
        DocumentAccountingKind.Customer => new(kind, "CariHareketFisleri", "ID", "CariHareketleri", "HareketBelgeId", 2, "4-2-1"),
        DocumentAccountingKind.Cheque => new(kind, "CekSenetBordrolari", "ID", "CekSenetHareketleri", "BordroId", 6, "4-2-4"),
        DocumentAccountingKind.CompanyCard => new(kind, "KrediKartHarcama", "HarcamaId", "CariHareketleri", "HareketBelgeId", 8, "4-2-11"),
        _ => throw new ArgumentException("Muhasebe kodu belge türü geçersiz.")
    };
}
sealed record DocumentAccountingChange(int Row, int AccountId);
sealed record DocumentAccountingSave(string Scope, string Version, List<DocumentAccountingChange> Changes);
sealed record DocumentAccountingState(AccountingCodeSnapshot Snapshot, Sirketler Company, object Header, IReadOnlyList<DocumentAccountingRow> Rows, string Version);
sealed class DocumentAccountingRedirectException(int id) : Exception { internal int Id { get; } = id; }
/// <summary>
/// Carries a fixed message plus the document id.
/// </summary>
sealed class DocumentAccountingPostedException(int id) : Exception("Belge muhasebeleşmiş; muhasebe kodları değiştirilemez.") { internal int Id { get; } = id; }
