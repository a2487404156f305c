/*
 * Turns dashboard XML into customer console versions. Presentation reads a draft and a template
 * through Shared.DashboardXmlPolicy, lets CustomerPresentation work on both, and returns the draft
 * as UTF-8 without formatting. Layout runs Validate first, so a bad mode or date range fails
 * before any XML is read. It then rewrites every connection, limits the single custom SQL query to
 * one customer and company by extending a required anchor clause, and fills and hides the
 * parameters.
 */
using System.Globalization; using System.Xml.Linq; namespace BrivoVel.Application; public sealed record CustomerConsoleRequest(string Mode,DateOnly From,DateOnly To,bool Editable=false); public static class CustomerConsoleRules{ public static byte[] Presentation(byte[] draft,byte[] template){var model=Shared.DashboardXmlPolicy.Read(draft);var safe=Shared.DashboardXmlPolicy.Read(template);Shared.DashboardXmlPolicy.CustomerPresentation(model,safe);return System.Text.Encoding.UTF8.GetBytes(model.ToString(SaveOptions.DisableFormatting));}
/// <summary>
/// From may equal To, giving a one-day range; both ends must lie between year 1753 and the day
/// before 9999-12-31.
/// </summary>
public static void Validate(CustomerConsoleRequest input){if(input.Mode is not("sales"or"purchases"))throw new ArgumentException("Cari konsol türü geçersiz.");if(input.From>input.To||input.From.Year<1753||input.To>=new DateOnly(9999,12,31))throw new ArgumentException("Konsol tarih aralığını kontrol edin.");}
public static string Title(string mode)=>mode switch{"sales"=>"Cari Hesap Satışlar Konsolu","purchases"=>"Cari Hesap Alışlar Konsolu",_=>throw new ArgumentException("Cari konsol türü geçersiz.")};
public static byte[] Layout(byte[] source,CustomerConsoleRequest input,int customerId,string company,string code){
 Validate(input);if(customerId<=0||string.IsNullOrEmpty(company))throw new ArgumentException("Cari veya şirket seçilmedi.");
 var model=Shared.DashboardXmlPolicy.Read(source);
 // Connection details in the source are dropped; each connection named QuantumCompany is read from
 // application config.
 foreach(var c in model.Descendants("Connection").ToArray())c.ReplaceWith(new XElement("Connection",new XAttribute("Name","QuantumCompany"),new XAttribute("FromAppConfig",true)));
 // Zero queries, more than one query, or any type other than CustomSqlQuery is rejected.
 var queries=model.Descendants("Query").ToArray();if(queries.Length!=1||queries[0].Attribute("Type")?.Value!="CustomSqlQuery")throw new ArgumentException("Cari dashboard kaynak sorgusu doğrulanamadı.");
 var sql=queries[0].Element("Sql")??throw new ArgumentException("Cari dashboard sorgusu yok.");
 var anchor="And Cariler.Kodu=@CariKod";
 if(!sql.Value.Contains(anchor,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Cari dashboard sorgu kapsamı doğrulanamadı.");
 // Single quotes are doubled inside a Unicode literal, so A'B becomes N'A''B'.
 var literal="N'"+company.Replace("'","''")+"'";
 // Matching ignores case. The anchor must exist, but the two category where clauses gain a company
 // filter only if their text is present.
 sql.Value=sql.Value.Replace(anchor,$"{anchor} AND Cariler.CariId={customerId.ToString(System.Globalization.CultureInfo.InvariantCulture)} AND Cariler.SirketKodu={literal} AND Belgeler.SirketKodu=Cariler.SirketKodu AND BelgeDetaylari.SirketKodu=Cariler.SirketKodu AND Malzemeler.SirketKodu=Cariler.SirketKodu",StringComparison.OrdinalIgnoreCase)
  .Replace("where MalzemeKategorileri.Kategorikodu=",$"where MalzemeKategorileri.SirketKodu={literal} AND MalzemeKategorileri.Kategorikodu=",StringComparison.OrdinalIgnoreCase)
  .Replace("where MalzemeAltKategoriler.AltKategorikodu=",$"where MalzemeAltKategoriler.SirketKodu={literal} AND MalzemeAltKategoriler.AltKategorikodu=",StringComparison.OrdinalIgnoreCase);
 foreach(var parameter in model.Root.Element("Parameters")!.Elements()){
  parameter.SetAttributeValue("Visible",false);
  // Any parameter other than these three names throws. Tarih2 ends at 23:59:59.099 so the whole To
  // day is covered.
  var value=parameter.Attribute("Name")?.Value switch{
   "Tarih1"=>input.From.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+"T00:00:00",
   "Tarih2"=>input.To.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+"T23:59:59.099",
   "CariKod"=>code,_=>throw new ArgumentException("Cari dashboard parametresi doğrulanamadı.")};
  parameter.SetAttributeValue("Value",value);
 }
 return System.Text.Encoding.UTF8.GetBytes(model.ToString(SaveOptions.DisableFormatting));}}
