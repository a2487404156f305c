namespace BrivoVel.Server;

internal static class SqlParameters
{
    /// <summary>
    /// One named value for SqlRowReader.Read; null is sent as DBNull there.
    /// </summary>
    internal static (string Name, object? Value) P(string name, object? value) => (name, value);
}
