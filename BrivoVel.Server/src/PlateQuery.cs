namespace BrivoVel.Server
{
    /// <summary>
    /// Only From and To are required; the other filters default to empty or false.
    /// </summary>
    internal sealed record PlateQuery(System.DateTime From, System.DateTime To, string Plate = "", string CameraIp = "", bool Registered = false, bool Invalid = false, string Scope = "");
}
