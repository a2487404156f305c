
/*
 * Describes, per source record kind, where its posted data lives (header table and key, optional
 * detail table and link column), plus its module, program code and optional posting module,
 * alongside the caller context and command records sent with an operation. Get picks the
 * definition and PermissionProgram may swap its program.
 */
namespace BrivoVel.Server;

internal sealed record PostedRecordDefinition(string Kind, string Table, string Key, string? Detail, string? Link, int Module, string Program, int? PostingModule = null)
{
    /// <summary>
    /// Only an Invoice of type 2 deleted under permission "Cikar" is checked against "3-2-1". Get
    /// gives that type "3-2-5", so every other case keeps Program.
    /// </summary>
    internal string PermissionProgram(int type, string operation, string permission) => Kind == "Invoice" && type == 2 && operation == "delete" && permission == "Cikar" ? "3-2-1" : Program;
    /// <summary>
    /// Matches by kind, then type: FixedAsset with type 3 matches no arm and throws, Invoice type 7
    /// yields "2-2-1", and Customer gets posting module 2 only for type 85.
    /// </summary>
    internal static PostedRecordDefinition Get(string kind, int type = 0) => kind switch
    {
        "FixedAsset" when type is 0 or 1 or 5 => new(kind, "DemirbasBelgeleri", "BelgeId", "DemirbasBelgeDetaylari", "BelgeId", 10, type == 5 ? "12-2-2" : "12-2-1", 12),
        "FixedAssetDepreciation" => new(kind, "DemirbasAmortisman", "Id", null, null, 10, "12-2-5"),
        "Invoice" => new(kind, "Belgeler", "BelgeId", "BelgeDetaylari", "BelgeId", 3, type switch { 2 => "3-2-5", 5 => "3-2-6", >= 6 and <= 9 => "2-2-1", 10 => "2-2-6", _ => "3-2-1" }),
        "Cash" => new(kind, "KasaFisleri", "ID", null, null, 4, "4-2-2"),
        "Bank" => new(kind, "BankaFisleri", "ID", "BankaHareketleri", "BankaFisId", 7, "4-2-3", 7),
        "Customer" => new(kind, "CariHareketFisleri", "ID", "CariHareketleri", "HareketBelgeId", 2, "4-2-1", type == 85 ? 2 : null),
        "Cheque" => new(kind, "CekSenetBordrolari", "ID", "CekSenetHareketleri", "BordroId", 6, "4-2-4", 6),
        "CompanyCard" => new(kind, "KrediKartHarcama", "HarcamaId", "KrediKartHarcamaDetay", "HarcamaId", 2, "4-2-11"),
        "Dekont" => new(kind, "DekontFisleri", "Id", "DekontHareketleri", "DekontId", 38, "13-2-5"),
        _ => throw new ArgumentException("Bu kaynak kayıt türünün muhasebe akışı tanımlanmamış.")
    };
}
internal sealed record PostedRecordContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access, bool CanHidden, bool Admin = false, bool ChangeApproved = false)
{
    /// <summary>
    /// Example: UserId 5, Company "A", CompanyId 3 gives "5:A:3".
    /// </summary>
    internal string Scope => $"{UserId}:{Company}:{CompanyId}";
}
internal sealed record PostedRecordCommand(int Id, string Scope, string Version, string Operation, bool Confirmed = false);
internal sealed record PostedRecordOwner(string Table, string Key, Dictionary<string, object> Header);
