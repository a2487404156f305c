/*
 * Builds SQL WHERE fragments that limit rows to a caller's access scope and binds the allowed
 * values as parameters on the supplied command. Customer adds a hidden-type exclusion on top of
 * Material, and Material joins the authority-code and department checks. Unrestricted access
 * collapses each fragment to "1=1". SqlBatchValues packs id lists into a single XML parameter and
 * returns SQL that shreds that parameter back into rows. Parameter names are fixed by prefix and
 * index, so several builders on one command produce the same names, and Bind accepts a repeated
 * name only when its value matches.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class SqlAccessScope
{
    private static void Bind(SqlCommand command, string name, object? value)
    {
        if (command.Parameters.Contains(name))
        {
            if (!Equals(command.Parameters[name].Value, value))
                throw new ArgumentException("Yetki kapsamı parametreleri çakışıyor.");
            return;
        }
        command.Parameters.AddWithValue(name, value);
    }

    internal static string Customer(
        SqlCommand command,
        CustomerAccess access,
        string alias)
    {
        var material = Material(command, access, alias);
        if (!access.Unrestricted && access.HiddenTypes.Count > 0)
        {
            // Select is lazy, so these parameters are bound only when string.Join enumerates the
            // sequence below.
            var names = access.HiddenTypes.Select((value, index) =>
            {
                var name = $"@hidden{index}";
                Bind(command, name, value);
                return name;
            });
            // COALESCE treats a null Turu as 0, so hiding type 0 also hides rows that have no
            // type.
            material += $" AND COALESCE({alias}.Turu,0) NOT IN(" +
                string.Join(',', names) + ")";
        }
        return material;
    }

    internal static string Material(
        SqlCommand command,
        CustomerAccess access,
        string alias)
    {
        if (access.Unrestricted) return "1=1";
        return AuthorityCode(command, access, alias) + " AND " +
            Department(command, access, alias);
    }

    internal static string AuthorityCode(
        SqlCommand command,
        CustomerAccess access,
        string alias)
    {
        return access.Unrestricted
            ? "1=1"
            : Part(command, alias, "YetkiKodu", access.Codes, "code");
    }

    internal static string Department(
        SqlCommand command,
        CustomerAccess access,
        string alias)
    {
        return access.Unrestricted
            ? "1=1"
            : Part(command, alias, "BolumKodu", access.Departments, "dept");
    }

    private static string Part(
        SqlCommand command,
        string alias,
        string key,
        IReadOnlyList<string> values,
        string prefix)
    {
        // ToArray runs the Bind calls before the names are joined into the fragment.
        var names = values.Select((value, index) =>
        {
            var name = $"@{prefix}{index}";
            Bind(command, name, value);
            return name;
        }).ToArray();
        // A row passes when the column is null, empty, or one of the allowed values, so an empty
        // list admits only null or empty rows. Example: alias c, key YetkiKodu, values [A,B] gives
        // "(c.[YetkiKodu] IS NULL OR c.[YetkiKodu]=N'' OR c.[YetkiKodu] IN(@code0,@code1))".
        return $"({alias}.[{key}] IS NULL OR {alias}.[{key}]=N''" +
            (names.Length == 0
                ? ""
                : $" OR {alias}.[{key}] IN({string.Join(',', names)})") +
            ")";
    }
}

internal static class SqlBatchValues
{
    /// <summary>
    /// Duplicate ids are removed first. For example, ids [5,5,7] become two i elements, and the
    /// returned SELECT yields one Id row for each element.
    /// </summary>
    internal static string MaterialIds(SqlCommand command, IEnumerable<int> ids)
    {
        var xml = new XElement("items", ids.Distinct().Select(id => new XElement("i",
            new XAttribute("id", id))));
        command.Parameters.Add("@batchMaterials", SqlDbType.Xml).Value = xml.ToString(SaveOptions.DisableFormatting);
        return "SELECT t.n.value('@id','int') Id FROM @batchMaterials.nodes('/items/i') t(n)";
    }

    internal static string StockKeys(SqlCommand command, IEnumerable<DocumentLineStockKey> keys)
    {
        var xml = new XElement("items", keys.Distinct().Select(k => new XElement("i",
            new XAttribute("id", k.MaterialId), new XAttribute("warehouse", k.Warehouse))));
        command.Parameters.Add("@batchStock", SqlDbType.Xml).Value = xml.ToString(SaveOptions.DisableFormatting);
        // The text is parenthesised so the caller can use it as a derived table. Warehouse is read
        // back as nvarchar(100).
        return "(SELECT t.n.value('@id','int') MaterialId,t.n.value('@warehouse','nvarchar(100)') Warehouse " +
               "FROM @batchStock.nodes('/items/i') t(n))";
    }
}
