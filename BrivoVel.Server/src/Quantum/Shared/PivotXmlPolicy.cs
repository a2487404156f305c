/*
 * Accepts pivot layout XML only if it parses without DTDs, has an XtraSerializer root and no
 * element carries data-source, query, script or assembly content or a foreign type; it returns the
 * input bytes unchanged and reports every rejection as ArgumentException.
 */
using System.Xml.Linq;
namespace Quantum.Shared;
public static class PivotXmlPolicy
{
    public static byte[] Validate(byte[] bytes)
    {
        if (bytes is null || bytes.Length==0 || bytes.Length>2000000) throw new ArgumentException("Pivot XML boyutu geçersiz.");
        try
        {
            // Both limits cap size at two million: bytes before parsing, characters while parsing.
            XDocument d; using(var ms=new MemoryStream(bytes)) using (var r=System.Xml.XmlReader.Create(ms,new System.Xml.XmlReaderSettings { DtdProcessing=System.Xml.DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=2000000 })) d=XDocument.Load(r);
            if(d.Root is null || d.Root.Name.LocalName!="XtraSerializer") throw new ArgumentException("ERP pivot XML kökü geçersiz.");
            foreach(var e in d.Descendants())
            {
                // An element's name attribute, when present, is checked instead of its tag.
                string name=(string?)e.Attribute("name")??e.Name.LocalName;
                if(name.StartsWith("Scripts",StringComparison.OrdinalIgnoreCase)||new[]{"ConnectionString","SelectCommand","SqlQuery","DataSource","DataSourceID","Assembly"}.Contains(name))
                    if(!string.IsNullOrWhiteSpace(e.Value))throw new ArgumentException("Pivot XML harici veri kaynağı veya çalıştırılabilir içerik taşıyamaz.");
                // Type attributes must start with System. or DevExpress., compared
                // case-sensitively.
                var type=(string?)e.Attribute("type"); if(!string.IsNullOrWhiteSpace(type)&&!type.StartsWith("System.",StringComparison.Ordinal)&&!type.StartsWith("DevExpress.",StringComparison.Ordinal))throw new ArgumentException("Pivot XML türü desteklenmiyor.");
            }
            return bytes;
        }catch(System.Xml.XmlException){throw new ArgumentException("Pivot XML geçersiz.");}
    }
}
