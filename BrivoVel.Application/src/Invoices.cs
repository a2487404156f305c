/*
 * Holds invoice-editing rules that take a draft and return a changed copy or a computed amount.
 * Line commands copy the draft's lines, edit them with record `with` expressions, and pass the
 * result through InvoiceCalculations before returning it. Exemption resolution fills each line's
 * VAT exemption code from several sources in priority order and may switch the header electronic
 * info to exempt. Extra-tax rules compute per-line surcharge amounts, with a strict check for
 * incoming invoices. A field whitelist filters row dictionaries.
 */
using System.Globalization;
using System.Text.Json;

namespace BrivoVel.Application;

public static class InvoiceInspectionRules
{
    /// <summary>
    /// Case-insensitive, so Redact keeps a key like "kodu" as well as "Kodu".
    /// </summary>
    static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        // root
        "TasiyiciFirmaId","TasiciPersonelId","TasiyiciPlaka","YabanciPlaka",
        "Barkod","KunyeNumarasi","BelgeId","ID","Turu","No","Tarih","Vade",
        "BelgeNo","Ozelkod","YetkiKodu","CariId","CariSubeId","BolumKodu",
        "AmbarId","PlasiyerId","Aciklama","GizliAciklama","Durumu",
        "Efatura","Earsivfatura","GizliBelge","GibeGonderildi",
        // STK row
        "Kodu","Adi","MalzemeAdi","MalzemeId","Brm","BrmSira","BrmCarpani",
        "Miktar","AnaMiktari","LotId","LotNo","SktTarihi",
        "TedarikciLotNo","SiraNo",
        // Per-row project/budget knobs
        "ProjeId","MasrafMerkeziId","IsTanimId","ButceId",
        // STOKDETAY row
        "Aciklama2","Aciklama3","Aciklama4","Aciklama5","DetayAciklama",
        "OzelMusteriKodu","GtipKodu","KapCinsi",
        // Olcu sub-record (manufacturing stock)
        "OlcuL","OlcuW","OlcuTh","OlcuOuthDim","OlcuIInnDim",
        "OlcuRoll","OlcuPiech","OlcuCuttToler","OlcuScrapRate",
    };

    public static IReadOnlyList<string> Fields { get; } = Allowed.Concat(["Kodu","MalzemeAdi"]).ToArray().AsReadOnly();
    /// <summary>
    /// Output keys keep the row's original casing, and null values on allowed keys are kept.
    /// </summary>
    public static Dictionary<string, object?> Redact(IReadOnlyDictionary<string, object?> row)
        => row.Where(p => Allowed.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
}
public sealed record InvoiceLineCommandInput(InvoiceEditInput Draft, string Action, int LineIndex = 0,
    decimal[]? Values = null, decimal TargetPrice = 0, int DiscountSlot = 0,
    bool TargetVatIncluded = false, bool Confirmed = false, int UnitSequence = 0);
public static class InvoiceLineCommandRules
{
    /// <summary>
    /// Reads the price column named "Fiyat" + prefix + slot, e.g. type 7 and slot 2 read "FiyatS2",
    /// then scales it by the unit factor; a missing or DBNull column yields 0.
    /// </summary>
    public static decimal CardPrice(int type, int slot,
        IReadOnlyDictionary<string, object?> material, decimal factor, int scale)
    {
        if (slot is < 1 or > 5 || factor <= 0 || scale is < 0 or > 8) throw new ArgumentException("Fiyat listesi, birim veya hassasiyet geçersiz.");
        string prefix = type switch { 3 => "SI", 6 => "AI", 7 or 8 or 9 => "S", 1 or 4 => "A", _ => throw new ArgumentException("Fatura türü geçersiz.") };
        object? value = material.GetValueOrDefault("Fiyat" + prefix + slot);
        return (value is null or DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture)) * factor;
    }
    public static InvoiceEditInput Apply(InvoiceLineCommandInput input)
    {
        // Amounts come from the unedited draft; the target-discount command needs its line nets.
        InvoiceEditInput draft = input.Draft ?? throw new ArgumentException("Fatura taslağı gereklidir.");
        InvoiceAmounts amounts = InvoiceCalculations.Calculate(draft);
        InvoiceLineInput[] lines = draft.Lines.ToArray();
        if (input.LineIndex < 0 || input.LineIndex >= lines.Length) throw new ArgumentException("Bir fatura kalemi seçin.");
        InvoiceLineInput line = lines[input.LineIndex];
        switch (input.Action)
        {
            case "discounts":
                // Each line receives its own copy of the six rates, so no two lines share one
                // array.
                if (!input.Confirmed || input.Values is not { Length: 6 } || input.Values.Any(v => v is < 0 or > 100))
                    throw new ArgumentException("Toplu iskonto için onay ve 0–100 arasında altı oran gereklidir.");
                lines = lines.Select(l => l with { Discounts = input.Values.ToArray() }).ToArray();
                break;
            case "target-discount":
            {
                if (input.DiscountSlot is < 0 or > 5 || input.TargetPrice < 0)
                    throw new ArgumentException("Hedef fiyat veya iskonto sırası geçersiz.");
                if (line.Discounts[input.DiscountSlot] != 0)
                    throw new ArgumentException($"İsk {input.DiscountSlot + 1} alanında zaten indirim oranı girili.");
                // Net unit price of the line; a zero quantity throws DivideByZeroException here,
                // before the positive-price check.
                decimal gross = amounts.Lines[input.LineIndex].Net / line.Quantity;
                if (line.Price <= 0 || gross <= 0)
                    throw new ArgumentException("İndirim için fiyat ve net birim fiyat sıfırdan büyük olmalıdır.");
                // A VAT-inclusive target is reduced to net first: 118 with 18% VAT gives 100. With
                // a net unit of 200 and a target of 150, the rate is 50 / 2 = 25, rounded to six
                // decimals; a target at or above the net unit gives 0.
                decimal target = input.TargetVatIncluded ? input.TargetPrice / (1 + line.Vat / 100m) : input.TargetPrice;
                decimal rate = target < gross ? decimal.Round((gross - target) / (gross / 100m), 6, MidpointRounding.AwayFromZero) : 0;
                decimal[] discounts = line.Discounts.ToArray();
                discounts[input.DiscountSlot] = rate;
                lines[input.LineIndex] = line with { Discounts = discounts };
                break;
            }
            // Removes VAT from the price: 120 at 20% becomes 100.
            case "vat-price": lines[input.LineIndex] = line with { Price = line.Price / (1 + line.Vat / 100m) }; break;
            case "currency":
            {
                if (!input.Confirmed) throw new ArgumentException("Döviz güncellemesi için onay gereklidir.");
                var currency = draft.Currency ?? new InvoiceCurrency(1, 1);
                InvoiceCurrencyRules.Validate(currency);
                // Rebases each price from its old rate to the header rate: 10 at rate 1 becomes
                // 300 at rate 30. Lines with no currency of their own fall back to the header
                // rate, so their price stays the same.
                lines = lines.Select(l => l with { Currency = currency, Price = l.Price / (l.Currency ?? draft.Currency ?? new(1,1)).Rate * currency.Rate }).ToArray();
                break;
            }
            default: throw new ArgumentException("Fatura kalem komutu geçersiz.");
        }
        var result = draft with { Lines = lines };
        // The returned amounts are discarded; the call only runs the edited draft through the same
        // calculation before it is handed back.
        InvoiceCalculations.Calculate(result);
        return result;
    }
}
public sealed record InvoiceExemptionResolution(InvoiceEditInput Draft, InvoiceElectronicInfo? Electronic, string? AutomaticHeaderCode);
public static class InvoiceLineExemptions
{
    /// <summary>
    /// For imported source lines, assigns "250" only when an automatic mode is on and the first
    /// discount is at least 100. Otherwise it keeps the existing code or uses empty. The electronic
    /// info passes through unchanged and no header code is reported.
    /// </summary>
    public static InvoiceExemptionResolution ResolveSourceImport(InvoiceEditInput input, InvoiceElectronicInfo? info,
        bool automaticPartial, bool automaticFull) => new(
            input with { Lines = input.Lines.Select(line => {
                var extra = (line.Extra ?? new()) with
                {
                    VatExemptionCode = (automaticPartial || automaticFull) && line.Discounts[0] >= 100 ? "250"
                        : line.Extra?.VatExemptionCode ?? ""
                };
                return line with { Extra = extra };
            }).ToArray() }, info, null);
    public static InvoiceExemptionResolution Resolve(InvoiceEditInput input, InvoiceAmounts amounts, InvoiceElectronicInfo? info,
        IReadOnlyDictionary<int, string> oldCodes, bool automaticPartial, bool automaticFull,
        bool headerAlreadyExempt = false, IReadOnlyList<string>? sourceCodes = null)
    {
        // Source codes are matched to lines by index, so the counts must be equal.
        if (sourceCodes is not null && sourceCodes.Count != input.Lines.Length) throw new ArgumentException("Kaynak kalem muafiyet listesi uyuşmuyor.");
        // "350" is chosen only in full-automatic mode when the whole document carries no tax.
        string code = automaticFull && amounts.Tax <= 0 ? "350" : "250";
        bool applied = false;
        InvoiceLineInput[] lines = input.Lines.Select((line, index) =>
        {
            InvoiceLineExtra extra = line.Extra ?? new();
            // Priority: the line's own code, even an empty one; then a non-empty old code by line
            // Id; then a non-empty source code; then the header exemption code when the header is
            // exempt and the line VAT is 0; otherwise empty.
            string value = extra.VatExemptionCode ?? (oldCodes.TryGetValue(line.Id, out string? old) && old.Length > 0 ? old
                : sourceCodes is not null && sourceCodes[index].Length > 0 ? sourceCodes[index]
                : info is { VatExempt: true } && line.Vat == 0 ? info.ExemptionCode : "");
            // Only this branch sets applied; the 100% discount branch below fills "250" without
            // touching the header.
            if ((automaticPartial || automaticFull) && string.IsNullOrEmpty(value) && amounts.Lines[index].Tax <= 0)
            { value = code; applied = true; }
            if ((automaticPartial || automaticFull) && string.IsNullOrEmpty(value) && line.Discounts[0] >= 100) value = "250";
            return line with { Extra = extra with { VatExemptionCode = value } };
        }).ToArray();
        // The header becomes exempt only if it was explicitly non-exempt; a null info stays null.
        // Type 0 becomes 4.
        if (applied && info is { VatExempt: false }) info = info with { VatExempt = true, ExemptionCode = code, Type = info.Type == 0 ? 4 : info.Type };
        // A header code is reported only when a code was auto-applied and the caller says the
        // header was not already exempt.
        return new(input with { Lines = lines }, info, applied && !headerAlreadyExempt ? code : null);
    }
}
public static class InvoiceExtraTaxRules
{
    /// <summary>
    /// Without an incoming source, the amount is net × rate / 100, e.g. 1000 at 7.5 gives 75.
    /// </summary>
    public static decimal Amount(InvoiceEditInput input, InvoiceLineInput line, decimal net)
    {
        InvoiceExtraTax? extra = line.ExtraTax;
        if (extra is null) return 0;
        if (extra.Code is null || extra.Code.Length > 50 || extra.Rate < 0 || extra.VatRate is < 0 or > 100 || extra.Amount < 0)
            throw new ArgumentException("Ek vergi kodunu, oranını ve tutarını kontrol edin.");
        if (input.Incoming is not null)
        {
            // For incoming invoices, only a stock purchase with code "4081", a rate in (0, 100], a
            // positive amount, VAT rate 0, no stopaj, and type-1 or absent currencies passes. The
            // stored amount must also lie within 0.01 of net × rate / 100, and it is returned as
            // is, not recomputed.
            bool validIrsaliyeSurcharge = input.Incoming is { Target: "stock" } && input.Kind == "purchases" &&
                extra.Code == "4081" && extra.Rate is > 0 and <= 100;
            if (!validIrsaliyeSurcharge || extra is not { Amount: > 0, VatRate: 0, Stopaj: false } ||
                input.Currency is { Type: not 1 } ||
                (line.Currency is { Type: not 1 }) ||
                Math.Abs(net * extra.Rate / 100m - extra.Amount) > 0.01m)
                throw new ArgumentException("Gelen faturanın doğrulanmış TRY ÖİV kalemi değiştirilmemelidir.");
            return extra.Amount;
        }
        return net * extra.Rate / 100m;
    }
    /// <summary>
    /// Stopaj amounts are negated so they reduce the payable total.
    /// </summary>
    public static decimal SignedAmount(InvoiceLineInput line, decimal amount) => line.ExtraTax?.Stopaj == true ? -amount : amount;
    /// <summary>
    /// The inverse of the plain Amount formula: net 200 and amount 10 give 5.
    /// </summary>
    public static decimal RateFromAmount(decimal net, decimal amount) =>
        net > 0 && amount >= 0 ? amount / net * 100m : throw new ArgumentException("Ek vergi tutarı için pozitif net matrah ve negatif olmayan tutar gerekir.");
}
