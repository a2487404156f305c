/*
 * Reads a dbo table's column metadata from sys.columns as row dictionaries and uses it to check
 * values before they are written. Validate takes the metadata from Read. For each value, the
 * column must exist and text must fit its character length. A non-nullable column must not get
 * null, and a decimal must fit its precision and scale after rounding. On insert, every column
 * that needs a value must also be present. ComputedDecimal rounds a single value to its column's
 * scale, and rule breaks raise CardRuleException, some with status 400.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SqlRecordSchema
{
    // Rounds the value to the scale of the target decimal column.
    internal static decimal ComputedDecimal(IReadOnlyList<Dictionary<string, object?>> schema, string field,
        decimal value)
    {
        // Matches on the "name" key that Read produces; a field with no such column throws
        // CardRuleException instead of returning a value.
        var column = schema.SingleOrDefault(c => Convert.ToString(c["name"]) == field)
                     ?? throw new CardRuleException("ERP hesaplama alanı bulunamadı: " + field);
        string type = Convert.ToString(column["type"])!;
        // Columns that are not decimal or numeric get the value back unchanged.
        if (type is not ("decimal" or "numeric")) return value;
        // decimal.Round accepts at most 28 places, so the scale is capped there; with scale 2,
        // 1.005 becomes 1.01 because midpoints round away from zero.
        return decimal.Round(value, Math.Min(28, Convert.ToInt32(column["scale"])), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The aliases here ("type", "length", "nullable", "identityColumn", "generated", "defaultId")
    /// are the keys Validate and ComputedDecimal read. An unknown table yields no rows, so every
    /// later lookup fails.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction t, string table,
        int timeout, CancellationToken ct) => SqlRowReader.Read(c, t,
        "SELECT [name],TYPE_NAME(system_type_id) [type],max_length [length],[precision],[scale],is_nullable [nullable],is_identity [identityColumn],is_computed [generated],default_object_id [defaultId] FROM sys.columns WHERE object_id=OBJECT_ID(@table)",
        timeout, ct, ("@table", "dbo." + table));

    internal static void Validate(IReadOnlyList<Dictionary<string, object?>> schema, IReadOnlyDictionary<string, object?> values, bool insert)
    {
        foreach (var pair in values)
        {
            var column = schema.SingleOrDefault(c => Convert.ToString(c["name"]) == pair.Key)
                         ?? throw new CardRuleException("ERP alanı bulunamadı: " + pair.Key);
            var type = Convert.ToString(column["type"])!;
            var length = Convert.ToInt32(column["length"]);
            // sys.columns gives nvarchar and nchar lengths in bytes, two per character, so 200
            // becomes 100. The value -1 marks a max column and is left as it is.
            if (type is "nvarchar" or "nchar" && length > 0) length /= 2;
            // The length >= 0 test skips max columns, so only bounded text types are
            // length-checked.
            if (pair.Value is string text && type is "nvarchar" or "varchar" or "nchar" or "char" && length >= 0 && text.Length > length)
                throw new CardRuleException(pair.Key + " alanı en fazla " + length + " karakter olabilir.", 400);
            // The null check runs only when the metadata holds a real bool for nullable.
            if (pair.Value is null && column["nullable"] is bool nullable && !nullable)
                throw new CardRuleException(pair.Key + " boş bırakılamaz.", 400);
            if (pair.Value is decimal value && type is "decimal" or "numeric")
            {
                int scale = Convert.ToInt32(column["scale"]), precision = Convert.ToInt32(column["precision"]);
                var rounded = decimal.Round(value, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
                // Counts the integer digits after rounding. For decimal(5,2), 1234.5 gives "1234",
                // which is 4 digits and more than the 3 allowed, so it throws. A value below 1
                // trims to "" and counts 0.
                int integerDigits = decimal.Truncate(Math.Abs(rounded)).ToString("0", System.Globalization.CultureInfo.InvariantCulture).TrimStart('0').Length;
                if (integerDigits > precision - scale)
                    throw new CardRuleException(pair.Key + " ERP kolonunun sayısal aralığını aşıyor.", 400);
            }
        }
        if (insert)
        {
            foreach (var column in schema)
            {
                // A column counts as required when it is non-nullable, not an identity, not
                // computed, has no default object, and is absent from values.
                if (column["nullable"] is bool nullable && !nullable &&
                    column["identityColumn"] is bool identity && !identity &&
                    column["generated"] is bool generated && !generated &&
                    Convert.ToInt32(column["defaultId"]) == 0 &&
                    !values.ContainsKey(Convert.ToString(column["name"])!))
                    throw new CardRuleException("ERP zorunlu alanı desteklenmiyor: " + column["name"]);
            }
        }
    }
}
