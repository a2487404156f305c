/*
 * Static, stateless rules for requests: they map command actions to permission names, decide
 * approval eligibility, derive quantities and price changes, and validate input before other code
 * acts on it. Every failed check throws an ArgumentException that carries a user-facing message.
 */
namespace BrivoVel.Application;

using System;
using System.Data;
using System.Linq;
using System.Transactions;
using Contracts;

public sealed record RequestDocumentSave(string Scope, string Version, int Id, string Description, string Name, byte[] Bytes = null, bool Delete = false);

public static class RequestRules
{
    /// <summary>
    /// Delete maps to "Cikar". Approve or reject map to "Oku" for type 1 and to "Cikar" otherwise.
    /// Accept and accept-lowest map to "Oku", and any other action falls through to "Duzenle".
    /// </summary>
    public static string CommandPermission(string action, int type) =>
        action == "delete" ? "Cikar" :
        action is "approve" or "reject" ? type == 1 ? "Oku" : "Cikar" :
        action is "accept" or "accept-lowest" ? "Oku" : "Duzenle";

    /// <summary>
    /// Type 1 accepts either flag, but every other type needs both admin and delete.
    /// </summary>
    public static bool CanApprove(int type, bool admin, bool purchasing, bool delete) =>
        type == 1 ? admin || purchasing : admin && delete;

    /// <summary>
    /// A zero or null approved amount falls back to the requested amount, then to 0; for example,
    /// approved 0 and requested 5 gives 5.
    /// </summary>
    public static decimal ApprovedQuantity(decimal? approved, decimal? requested) =>
        approved is not null and not 0 ? approved.Value : requested ?? 0;

    /// <summary>
    /// Percent change from the previous price, for example previous 10 and price 12 gives 20. The
    /// result is null when previous is null or not positive, or when price is null.
    /// </summary>
    public static decimal? Increase(decimal? previous, decimal? price) =>
        previous is > 0 && price is { } value ? (value - previous.Value) / previous.Value * 100 : null;

    /// <summary>
    /// A zero price throws instead of quietly producing a zero offer.
    /// </summary>
    public static decimal OfferPrice(decimal price, decimal rate) =>
        price == 0 ? throw new ArgumentException("Fiyat girilmemiş.") : price * rate;

    public static void Validate(RequestSave input, RequestMode mode)
    {
        // Dates are accepted only from year 1753 through 9998. Id and CopyFromId cannot both be
        // set.
        if (mode.Definition ||
            input.Id < 0 ||
            input.CopyFromId < 0 ||
            input.Id > 0 && input.CopyFromId > 0 ||
            string.IsNullOrWhiteSpace(input.Number) ||
            input.Number.Length > 50 ||
            input.Date.Year is < 1753 or >= 9999 ||
            input.Lines is null ||
            input.Lines.Length > 1000)
            throw new ArgumentException("Talep numarası, tarihi veya kalemleri geçersiz.");
        // Job requests need a customer and must carry no lines, so they return before any line
        // checks.
        if (mode.Type == RequestType.Job)
        {
            if (input.CustomerId <= 0 || input.Lines.Length > 0)
                throw new ArgumentException("Müşteri iş talebi için cari hesap seçin.");
            return;
        }
        // Only new lines (Id 0) need a UnitSequence from 1 to 4. Positive line ids must not
        // repeat.
        if (input.Lines.Length == 0 ||
            input.Lines.Any(l => l is null || l.MaterialId <= 0 || l.Id < 0 ||
                l.UnitSequence is < 1 or > 4 && l.Id == 0) ||
            input.Lines.Where(l => l.Id > 0).Select(l => l.Id).Distinct().Count() != input.Lines.Count(l => l.Id > 0))
            throw new ArgumentException("Geçerli malzeme ve birim içeren talep kalemleri gerekli.");
    }

    public static void Validate(RequestCommand input, int type)
    {
        // Needs 1 to 1000 rows, each with a positive id and a non-empty version, and no duplicate
        // ids.
        if (input.Rows is not { Length: > 0 and <= 1000 } ||
            input.Rows.Any(r => r is null || r.Id <= 0 || string.IsNullOrEmpty(r.Version)) ||
            input.Rows.Select(r => r.Id).Distinct().Count() != input.Rows.Length)
            throw new ArgumentException("Geçerli ve benzersiz talep satırları seçin.");
        if (input.Action is not ("approve" or "reject" or "reopen" or "delete" or "accept" or "close" or "accept-lowest" or "auto-close"))
            throw new ArgumentException("Talep komutu geçersiz.");
        // Accept, accept-lowest and auto-close exist only for type 1, while type 2 also forbids
        // close and reopen.
        if (type != 1 && input.Action is "accept-lowest" or "accept" or "auto-close" ||
            type == 2 && input.Action is "close" or "reopen")
            throw new ArgumentException("Bu komut talep modunda bulunmuyor.");
    }
}
