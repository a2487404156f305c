/*
 * Turns a configured console address into an absolute HTTP or HTTPS URI string, and throws
 * ArgumentException with a user-facing message when the address is blank or invalid.
 */
namespace BrivoVel.Application;

public static class ErpFlowAddress
{
    public static string Resolve(string address)
    {
        var value = (address ?? string.Empty).Trim();
        if (value.Length == 0) throw new ArgumentException("Erp Flow konsol adresi tanımlı değil. Şirket kartında Parametreler > Genel sekmesinden girin.");
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            value = "https://" + value;
        // Addresses that carry credentials in their user-info part are rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("Erp Flow konsol adresi geçersiz. Şirket kartındaki HTTP/HTTPS adresini kontrol edin.");
        return uri.AbsoluteUri;
    }
}
