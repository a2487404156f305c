/*
 * Response shape holding a nullable Token with its TokenExp time, an IsAdmin flag, UserId and
 * Username.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class LoginResponse
{
    public string? Token { get; set; }

    public DateTime TokenExp { get; set; }

    public bool IsAdmin { get; set; }

    public int UserId { get; set; }

    public string? Username { get; set; }
}
