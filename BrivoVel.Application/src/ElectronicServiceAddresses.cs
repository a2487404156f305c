/*
 * Gives the web service address for each of three company setting keys. Resolve falls back to a
 * built-in default when the setting is blank, and otherwise checks the stored address.
 * ValidateChanges applies the same address check to settings edits before they are stored.
 */
namespace BrivoVel.Application;

public static class ElectronicServiceAddresses
{
    public const string Invoice = "SmartInvoiceServiceUrl";
    public const string Query = "SmartQueryServiceUrl";
    public const string Archive = "SmartArchiveServiceUrl";
    public const string DefaultInvoice = "http://servis.smartdonusum.com/InvoiceService/InvoiceWS";
    public const string DefaultQuery = "http://servis.smartdonusum.com/QueryInvoiceService/QueryDocumentWS";
    public const string DefaultArchive = "http://servis.smartdonusum.com/EArchiveInvoiceService/EArchiveInvoiceWS";
    public const string DefaultDispatch = "http://servis.smartdonusum.com/DespatchService/DespatchWS";
    public const string DefaultDispatchQuery = "http://servis.smartdonusum.com/QueryDespatchService/QueryDespatchWS";
    public const string DefaultProducer = "http://servis.smartdonusum.com/EArchiveVoucherService/EArchiveVoucherWS";
    /// <summary>
    /// Only these three keys are accepted by Resolve and checked by ValidateChanges; the dispatch
    /// and producer defaults are not reachable through them.
    /// </summary>
    public static readonly string[] Fields = { Invoice, Query, Archive };

    public static string Resolve(
        IReadOnlyDictionary<string, object?> company, string field)
    {
        // An unknown key is a caller error and raises ArgumentException, unlike a bad address,
        // which raises CardRuleException.
        if (!Fields.Contains(field, StringComparer.Ordinal))
            throw new ArgumentException("Smart servis alanı geçersiz.");
        // A missing key, a null value and whitespace all become "", which selects the default for
        // that key.
        var raw = Convert.ToString(company.GetValueOrDefault(field))?.Trim() ?? "";
        if (raw.Length == 0)
            return field == Invoice ? DefaultInvoice : field == Query ? DefaultQuery
                : field == Archive ? DefaultArchive : throw new ArgumentException("Smart servis alanı geçersiz.");
        Validate(raw);
        return raw;
    }

    private static void Validate(string value)
    {
        // The address must be absolute http or https, at most 2048 characters, and carry neither
        // user info nor a fragment; credentials are kept in separate fields.
        if (value.Length > 2048 || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment))
            throw new CardRuleException(
                "Şirket Tanımları > E-Entegratör Bilgileri > Allevik Smart Servis Adresleri bölümünde geçerli bir HTTP/HTTPS adresi girin. Kullanıcı/parola ayrı alanlarda tutulur; boş adres ERP varsayılanını kullanır.");
    }

    public static void ValidateChanges(
        IReadOnlyDictionary<string, object?> changes)
    {
        // Only keys present with non-blank values are checked. A blank value is allowed because
        // Resolve then uses the default.
        foreach (var f in Fields)
            if (changes.TryGetValue(f, out var v)
                && !string.IsNullOrWhiteSpace(Convert.ToString(v)))
                Validate(Convert.ToString(v)!.Trim());
    }
}
