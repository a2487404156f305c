/*
 * Turns a column's byte max_length into a character limit, with -1 meaning no limit (nvarchar 100
 * gives 50).
 */
namespace BrivoVel.Server;

internal static class SqlTextStorage
{
    internal static int CharacterLimit(string sqlType, int maxLength)
    {
        if (maxLength < 0 || sqlType is "text" or "ntext") return -1;
        return sqlType is "nvarchar" or "nchar" ? maxLength / 2 : maxLength;
    }
}
