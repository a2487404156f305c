/*
 * Request shape with two nullable strings, TcvkNo and SmsKodu, and no validation.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class LoginRequest
{
    public string? TcvkNo { get; set; }
    public string? SmsKodu { get; set; }
}
