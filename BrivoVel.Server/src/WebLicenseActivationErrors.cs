/*
 * Translates activation exceptions into short codes, and codes into Turkish user messages, so a
 * caller can log the code and show its text.
 */
namespace BrivoVel.Server;

internal static class WebLicenseActivationErrors
{
    /// <summary>
    /// Cases are tested top to bottom: a SqlException in stage S with Number 1234 gives
    /// 'SQL_S_1234', and TaskCanceledException, being an OperationCanceledException, also gives
    /// CENTER_TIMEOUT. InvalidDataException is split only on exact message text, so other wording
    /// falls to CENTER_RESPONSE_INVALID, and unlisted types give 'ACTIVATION_S_' plus the type
    /// name.
    /// </summary>
    internal static string Code(string stage, System.Exception error) => error switch
    {
        Microsoft.Data.SqlClient.SqlException sql => $"SQL_{stage}_{sql.Number}",
        System.Net.Http.HttpRequestException => "CENTER_CONNECTION",
        System.OperationCanceledException => "CENTER_TIMEOUT",
        System.Security.Cryptography.CryptographicException => "LOCAL_PROTECTION",
        System.IO.InvalidDataException when error.Message == "Merkez paket seçimini doğrulamadı."
            => "CENTER_PACKAGE_MISMATCH",
        System.IO.InvalidDataException when
            error.Message == "Lisans servisinin süre veya kullanıcı kapasitesi bilgisi geçersiz."
            => "CENTER_TIME_CAPACITY",
        System.IO.InvalidDataException => "CENTER_RESPONSE_INVALID",
        _ => $"ACTIVATION_{stage}_{error.GetType().Name}"
    };
    /// <summary>
    /// Every 'SQL_' code shares one message, and ACTIVATION_ or unknown codes get the generic text.
    /// </summary>
    internal static string Message(string code) => code switch
    {
        "CENTER_CONNECTION" => "Lisans merkezine bağlantı kurulamadı.",
        "CENTER_TIMEOUT" => "Lisans merkezi zamanında yanıt vermedi.",
        "LOCAL_PROTECTION" => "Bu sunucudaki lisans koruma anahtarlarına erişilemedi.",
        "CENTER_PACKAGE_MISMATCH" =>
            "Merkez yanıtındaki paket ve modüller seçiminizle uyuşmuyor. Servis sürümünü kontrol edin.",
        "CENTER_TIME_CAPACITY" =>
            "Merkez yanıtının UTC zamanı veya kullanıcı kapasitesi doğrulanamadı. Sunucu saatlerini ve servis yanıtını kontrol edin.",
        "CENTER_RESPONSE_INVALID" =>
            "Merkezin aktivasyon yanıtı beklenen sözleşmeyle eşleşmiyor.",
        _ when code.StartsWith("SQL_", System.StringComparison.Ordinal) =>
            "Lisansın yerel SQL kaydı tamamlanamadı. SQL kurulumunu ve erişim yetkilerini kontrol edin.",
        _ => "Sunucu lisans aktivasyonu tamamlanamadı. Hata koduyla kontrol edilmelidir."
    };
}
