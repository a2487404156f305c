using System;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// Çek/senet işlem fişi alt türleri ve bunlara bağlı bekçi, durum ve hesap
/// kuralları. 3-4 Çek / 13-14 Senet; 4 ve 14 borç kartlarıdır.
/// </summary>
public sealed record ChequeOperationMode(int Type, int Operation)
{
    /// Senet alt türleri 10'dan büyüktür.
    public bool Note => Type > 10;

    /// Borç çek/senetleri.
    public bool Debt => Type is 4 or 14;

    /// <summary>
    /// Kart listesinin adı.
    /// </summary>
    public string Cards => Note ? "Senetler" : "Cekler";

    /// <summary>Kart tipi: borç kartlarında 2, diğerlerinde 1.</summary>
    public int CardType => Debt ? 2 : 1;

    /// <summary>
    /// Cari hareketi yalnız 2 ve 7 numaralı işlemlerde açılır.
    /// </summary>
    public bool CustomerPostingEnabled => Operation is 2 or 7;

    /// <summary>Cari seçimi açık mı.</summary>
    public bool CustomerSelected
    {
        get
        {
            // Only 13/8 opens customer selection without customer posting, since
            // CustomerPostingEnabled is false for operation 8.
            bool legacyBorrowerApproval = Type == 13 && Operation == 8;
            return CustomerPostingEnabled || legacyBorrowerApproval;
        }
    }

    /// <summary>
    /// Borç kartı olmayan ve cari hareketi açık işlemlerde cari zorunludur.
    /// </summary>
    public bool CustomerRequired => !Debt && CustomerPostingEnabled;

    /// <summary>
    /// Banka seçimi açık mı.
    /// </summary>
    public bool BankSelected => Debt ? Operation == 1 : Operation is 3 or 4 or 6;

    /// <summary>
    /// Banka seçimi zorunlu mu.
    /// </summary>
    public bool BankRequired => Debt ? Operation == 1 : Operation == 3;

    /// <summary>
    /// Banka hareketi yazılır mı.
    /// </summary>
    public bool BankPosting => Debt ? Operation == 1 : Operation == 4;

    /// <summary>Yazılacak banka hareketinin tipi.</summary>
    public int BankMovementType => !Note
        ? (Debt ? 62 : 61)
        : (Debt ? 64 : 63);

    /// <summary>
    /// A customer-side bank is never chosen here; the result is the selected, collection or line
    /// bank.
    /// </summary>
    public int HistoryBank(int selectedBank, int collectionBank, int lineBank,
        bool collateral)
    {
        if (Note)
            // Senetlerde yalnız 13/3 işleminde seçilen banka, diğerlerinde satırın bankası.
            return Type == 13 && Operation == 3 ? selectedBank : lineBank;

        // NextStatus throws for a cheque with operation 8, but Get only allows 8 for sub-type 13.
        var next = NextStatus(collateral);
        // Next status 2 or 3 means the cheque goes out to a bank, so the bank comes from the slip
        // rather than the line.
        return next is 2 or 3
            ? (Operation == 3 ? selectedBank : collectionBank)
            : lineBank;
    }

    /// <summary>Satırda seçilebilecek kartların durumları.</summary>
    public int[] InlineStatuses => Debt ? [1]
        : Operation is >= 1 and <= 3
            ? [0]
            : Operation == 7 ? [1] : Note ? [3] : [2, 3];

    /// <summary>Rehberde seçilebilecek kartların durumları.</summary>
    public int[] GuideStatuses => InlineStatuses;

    /// <summary>Rehberin kart tipi: 14'te Çek; diğerlerinde kendi kart tipi.</summary>
    public int GuideCardType => Type == 14 ? 1 : CardType;

    /// <summary>Satır ve rehber durumlarının birleşimi.</summary>
    public int[] AllowedStatuses => InlineStatuses.Concat(GuideStatuses).Distinct().ToArray();

    /// <summary>
    /// Sub-type 14 lists both card types because its guide searches cheques (1) while its own cards
    /// are type 2.
    /// </summary>
    public int[] AllowedCardTypes => Type == 14 ? [1, 2] : [CardType];

    public int NextStatus(bool collateral)
    {
        // Notes always take status 3 on operation 3, whatever the collateral flag. Any unlisted
        // operation throws.
        return Operation switch
        {
            1 or 4 => 8, 2 => 9, 3 => Note || !collateral ? 3 : 2,
            5 => 4, 6 or 7 => 0, 8 when Note => 7,
            _ => throw new ArgumentException("İşlem türü geçersiz.")
        };
    }

    /// <summary>
    /// İşlem bordrosu yalnız 3, 4, 13 ve 14 alt türlerinde desteklenir.
    /// </summary>
    public static bool Supported(int type) => type is (>= 3 and <= 4) or (>= 13 and <= 14);

    /// <summary>
    /// Operation ranges are 1-2 for 4/14, 1-8 for 13 and 1-7 for 3.
    /// </summary>
    public static ChequeOperationMode Get(int type, int operation) =>
        !Supported(type) || operation < 1 || operation > (type is 4 or 14 ? 2 : type == 13 ? 8 : 7)
            ? throw new ArgumentException("Çek/senet işlem bordrosu alt türü geçersiz.") : new(type, operation);

    /// <summary>
    /// Başlık, hesap ve kalem bilgilerini doğrulayan, aynı kartı iki kez kabul
    /// etmeyen ve mod bazlı banka/müşteri şartlarını reddeden merkezi kapı.
    /// </summary>
    public void Demand(ChequeReceiptInput input)
    {
        // A customer or bank id of 0 means none and is only rejected when the mode requires it; &&
        // binds tighter than ||.
        var invalidHeader = input.Type != Type || input.Operation != Operation ||
            input.Id < 0 || string.IsNullOrWhiteSpace(input.Number) ||
            input.Number.Length > 50 || string.IsNullOrWhiteSpace(input.Department) ||
            input.CustomerId < 0 || input.BankId < 0 || CustomerRequired && input.CustomerId == 0 ||
            BankRequired && input.BankId == 0;
        // 1753-01-01 is the floor; any date in year 9999 is refused.
        var invalidDate = input.Date < new DateTime(1753, 1, 1) || input.Date.Year >= 9999;
        if (invalidHeader || input.Status is < 0 or > 1 || invalidDate ||
            input.NumberMode is not ("manual" or "standard" or "dynamic") ||
            input.Lines is not { Length: > 0 and <= 1000 })
            throw new ArgumentException("İşlem bordrosunun başlık, hesap veya kalem bilgileri eksik.");
        // The null check runs first so the grouping never sees a null line; duplicates are matched
        // by CardId.
        if (input.Lines.Any(l => l == null || l.CardId <= 0) ||
            input.Lines.GroupBy(l => l.CardId).Any(g => g.Count() > 1))
            throw new ArgumentException("İşlem bordrosuna kayıtlı kartlar birer kez seçilmelidir.");
        foreach (var line in input.Lines)
            ChequeReceiptRules.DemandLine(line);
    }

    /// <summary>
    /// Cari hareketinin tipi, yazılıp yazılmayacağı ve işareti.
    /// </summary>
    public (int Type, bool Write, int Sign) CustomerPosting(bool detailed)
    {
        // For cheques, only non-debt operation 2 writes, with sign -1. Debt always gets type 64
        // and no write.
        if (!Note)
            return (
                Debt ? 64 : Operation == 7 && detailed ? 69 : 63,
                !Debt && Operation == 2,
                !Debt && Operation == 2 ? -1 : 1);
        // For notes, every non-debt operation except 7 writes, with sign +1.
        return (
            Operation == 7 ? 60 : Debt ? 68 : 67,
            !Debt && Operation != 7,
            !Debt && Operation != 7 ? 1 : -1);
    }
}
