/*
 * Validates and normalises contact-person cards attached to a customer. Defaults and Validate both
 * walk Fields, so adding an entry there makes it a required key for Validate. ParentChanges works
 * out which customer fields a saved person should fill. Photo decodes an uploaded image and
 * accepts it only when Mime recognises its header bytes.
 */
namespace BrivoVel.Application;

using System.Globalization;

public static class CustomerContactRules
{
 /// <summary>
 /// Array order is form order. Only the boolean, date and gender kinds get extra checks in
 /// Validate; other kinds accept any string up to 4000 characters.
 /// </summary>
 public static readonly ContactField[] Fields = [
  new("Kodu","Kodu","text","Genel"),new("Adi","Adı","text","Genel"),new("Aktif","Aktif","boolean","Genel"),new("Ilgili","İlgili","text","Genel"),
  new("SahisMeslek","Görev / Meslek","occupation","Genel"),new("SahisCinsiyet","Şahıs Cinsiyeti","gender","Genel"),
  new("SahisDogumTarihi","Doğum Tarihi","date","Genel"),new("TckNo","TCK No","text","Genel"),
  new("Adres","Adres","memo","Genel"),new("Il","İl","text","Genel"),new("Ilce","İlçe","text","Genel"),new("Tel1","Tel 1","text","Genel"),
  new("Tel2","Tel 2","text","Genel"),new("Tel3","Tel 3","text","Genel"),new("CepTel","Cep Tel","text","Genel"),new("Fax","Fax","text","Genel"),
  new("Email","E-posta","text","Genel"),new("GrupKodu","Grup","group","Genel"),new("AltGrupKodu","Alt Grup","subgroup","Genel"),
  new("VarsayilanIletisim","Varsayılan iletişim kişisi","boolean","Genel"),
  new("OnlineMutabakatGonder","Online mutabakatta bu kişiye gönder","boolean","Genel"),
  new("OnlineAnketGonder","Online ankette bu kişiye gönder","boolean","Genel"),
  new("WebSite","Web Adresi","text","Diğer"),new("Facebook","Facebook","text","Diğer"),new("Twitter","Twitter","text","Diğer"),
  new("Not1","Not","memo","Diğer"),new("Ozelkod1","Kod 1","text","Diğer"),new("Ozelkod2","Kod 2","text","Diğer"),
  new("Ozelkod3","Kod 3","text","Diğer"),new("Ozelkod4","Kod 4","text","Diğer"),new("Ozelkod5","Kod 5","text","Diğer")];

 /// <summary>
 /// Booleans start as "false" except the two online-sending flags, which start as "true". Gender
 /// starts as "Belirtilmemiş", and every other field is empty.
 /// </summary>
 public static Dictionary<string,string> Defaults() => Fields.ToDictionary(f=>f.Key,f=>f.Kind is "boolean"
  ?(f.Key is "OnlineMutabakatGonder" or "OnlineAnketGonder"?"true":"false"):f.Kind=="gender"? "Belirtilmemiş":"");

 public static Dictionary<string,string> Validate(ContactSave input,bool directory=false)
 {
  // CustomerId 0 passes only in directory mode. The count limit and unknown-key check, combined
  // with the per-field presence check below, make the key set match Fields exactly.
  if(input.Id<0||input.CustomerId<0||(!directory&&input.CustomerId==0)||input.LinkedCustomerId<0||
    input.Values==null||input.Values.Count>Fields.Length||input.Values.Keys.Except(Fields.Select(f=>f.Key),StringComparer.Ordinal).Any())
   throw new CardRuleException("Kişi alanları veya cari bağlantısı geçersiz.");
  // Normalised values go into this copy, so the caller's map is left unchanged.
  var values=new Dictionary<string,string>(input.Values);
  foreach(var f in Fields){
   if(!values.TryGetValue(f.Key,out var v))throw new CardRuleException(f.Label+" alanı eksik.");
   // Null becomes empty before the checks, so a null boolean fails as invalid.
   v??="";if(v.Length>4000)throw new CardRuleException(f.Label+" çok uzun.");
   if(f.Kind=="boolean"&&v is not ("true" or "false"))throw new CardRuleException(f.Label+" geçersiz.");
   // An empty date is allowed. For example, "1990-05-01" passes, while "01.05.1990" or any year
   // before 1753 fails.
   if(f.Kind=="date"&&v!=""&&(!DateTime.TryParseExact(v,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)||d.Year<1753))throw new CardRuleException("Doğum tarihi geçersiz.");
   if(f.Kind=="gender"&&v is not ("" or "Belirtilmemiş" or "Kadın" or "Erkek"))throw new CardRuleException("Cinsiyet seçimi geçersiz.");
   values[f.Key]=v;
  }
  if(string.IsNullOrWhiteSpace(values["Kodu"]))throw new CardRuleException("İletişim hesap kodu boş olamaz.");
  return values;
 }

 /// <summary>
 /// Returns only the parent fields to overwrite. Ilgili always follows a non-blank person name; the
 /// other fields only fill parent blanks.
 /// </summary>
 public static Dictionary<string,string> ParentChanges(IReadOnlyDictionary<string,string> parent,IReadOnlyDictionary<string,string> person)
 {
  static string Get(IReadOnlyDictionary<string,string> d,string k)=>d.GetValueOrDefault(k)??"";
  static bool Blank(string v)=>string.IsNullOrWhiteSpace(v);
  var c=new Dictionary<string,string>();
  if(!Blank(Get(person,"Adi")))c["Ilgili"]=Get(person,"Adi").Trim();
  if(Blank(Get(parent,"Email"))&&!Blank(Get(person,"Email")))c["Email"]=Get(person,"Email").Trim();
  // At most one phone is copied. If CepTel gets filled, Tel1 is skipped even when it is blank.
  if(Blank(Get(parent,"CepTel"))&&!Blank(Get(person,"CepTel")))c["CepTel"]=Get(person,"CepTel").Trim();
  else if(Blank(Get(parent,"Tel1"))&&!Blank(Get(person,"Tel1")))c["Tel1"]=Get(person,"Tel1").Trim();
  return c;
 }

 public static byte[]? Photo(string? base64)
 {
  if(string.IsNullOrEmpty(base64))return null;
  // This cheap check runs before decoding, since 2,097,152 bytes encode to 2,796,204 base64
  // characters.
  if(base64.Length>2_800_000)throw new CardRuleException("Kişi resmi en fazla 2 MB olabilir.");
  byte[] b;
  try{b=Convert.FromBase64String(base64);}catch(FormatException){throw new CardRuleException("Kişi resmi geçersiz.");}
  // The exact 2 MB limit is enforced here, and the image also needs a recognised header.
  if(b.Length>2_097_152||Mime(b)==null)throw new CardRuleException("En fazla 2 MB PNG, JPEG, BMP, GIF, ICO veya WebP resmi seçin.");
  return b;
 }

 /// <summary>
 /// Identifies the image type from its leading bytes only and returns null on no match, which Photo
 /// rejects.
 /// </summary>
 public static string? Mime(byte[] bytes)
 {
  if(bytes.Length>=26&&bytes[0]==0x42&&bytes[1]==0x4D)return "image/bmp";
  if(bytes.Length>=22&&bytes[0]==0&&bytes[1]==0&&bytes[2]==1&&bytes[3]==0)return "image/x-icon";
  if(bytes.Length>9&&System.Text.Encoding.ASCII.GetString(bytes,0,4)=="GIF8")return "image/gif";
  if(bytes.Length>7&&bytes.AsSpan(0,8).SequenceEqual((byte[])[0x89,0x50,0x4E,0x47,13,10,26,10]))return "image/png";
  if(bytes.Length>2&&bytes[0]==0xFF&&bytes[1]==0xD8&&bytes[2]==0xFF)return "image/jpeg";
  if(bytes.Length>11&&System.Text.Encoding.ASCII.GetString(bytes,0,4)=="RIFF"&&System.Text.Encoding.ASCII.GetString(bytes,8,4)=="WEBP")return "image/webp";
  return null;
 }
}
