/*
 * Builds two option sets, plain defaults and web defaults, that both read and write decimals
 * through one converter. That converter accepts JSON numbers or numeric strings and always writes
 * a string.
 */
using System.Text.Json;using System.Text.Json.Serialization;namespace BrivoVel.Server;
static class ErpDecimalJson
{
 static JsonSerializerOptions Options(bool web){var options=web?new JsonSerializerOptions(JsonSerializerDefaults.Web):new JsonSerializerOptions();options.Converters.Add(new DecimalConverter());return options;}
 internal static readonly JsonSerializerOptions Report=Options(false),Api=Options(true);
 sealed class DecimalConverter:JsonConverter<decimal>
 {
  /// <summary>
  /// String tokens parse with the invariant culture and NumberStyles.Float, so "1.5e3" gives 1500.
  /// All other tokens go to GetDecimal.
  /// </summary>
  public override decimal Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options)=>reader.TokenType==JsonTokenType.String?decimal.Parse(reader.GetString()!,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture):reader.GetDecimal();
  /// <summary>
  /// Up to 28 decimal places are kept with trailing zeros dropped, so 12.500 is written as "12.5".
  /// </summary>
  public override void Write(Utf8JsonWriter writer,decimal value,JsonSerializerOptions options)=>writer.WriteStringValue(value.ToString("0.############################",System.Globalization.CultureInfo.InvariantCulture));
 }
}
