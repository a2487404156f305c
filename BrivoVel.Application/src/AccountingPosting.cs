/*
 * Holds the option set for posting to accounting and records for rounding lines, with Validate
 * checking an edited option set against the one it replaces.
 */
namespace BrivoVel.Application;

public sealed record AccountingPostingOptions(bool OneToOne,bool TransferLineDescriptions,bool TransferGeneralDescription,bool SkipZeroLines,bool MergeLines,bool OpenMissingCodes,bool GroupVat,int[] DescriptionOrder)
{
    public static AccountingPostingOptions Default() => new(true, true, true, true, true, true, true, [1, 2, 8, 5, 0]);

    public void Validate(AccountingPostingOptions original)
    {
        // Exactly five description slots are required, each from -1 to 8; Default fills them with
        // 1, 2, 8, 5, 0.
        if (DescriptionOrder is null || DescriptionOrder.Length != 5 || DescriptionOrder.Any(i => i is < -1 or > 8)) throw new ArgumentException("Beş açıklama sırası için geçerli bir seçenek belirleyin.");
        if (OneToOne != original.OneToOne || SkipZeroLines != original.SkipZeroLines) throw new ArgumentException("Birebir ve sıfır tutarlı satır parametreleri bu ekranda değiştirilemez.");
    }
}

public sealed record PostingRoundingLine(int Id, int AccountId, string Code, decimal Debit, decimal Credit);

public sealed record PostingRoundingResult(PostingRoundingLine[] Lines, decimal DifferenceToAccount);
