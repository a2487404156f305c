namespace BrivoVel.Application;

/// <summary>RequestMode.Type codes: 5 is the customer job request (Müşteri İş Talepleri).</summary>
public static class RequestType
{
    public const int Job = 5;
}
