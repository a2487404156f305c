/*
 * Turns a PDM XML export into a transaction date plus a flat, depth-first list of PdmNode records.
 * Parse checks the input's size and shape, reads the single transaction, then passes its document
 * element to the recursive Add. Add appends one node per document element and recurses into its
 * configuration references. The count of the shared node list supplies each node's id and enforces
 * the size cap. Decimal and the Turkish culture field serve both parsing and the two formatting
 * helpers.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Application;

// PDM XML dosyasındaki ağaç yapısını küçük bir immutable modele çevirir.
public sealed record PdmNode(int Id, int Parent, int Depth, string Name, string Part, string Material, decimal Quantity, decimal Weight, decimal Length, decimal Thickness, string Size, PdmOperation[] Operations, bool Assembly);
public sealed record PdmDocument(DateTime Date, PdmNode[] Nodes);
public static class PdmImport
{
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Uses Turkish casing rules, so a lowercase dotted i becomes İ rather than I.
    /// </summary>
    public static string MaterialName(string name) => name.ToUpper(Turkish);
    /// <summary>
    /// Numbers use N2 with Turkish separators, so a thickness of 1234.5 prints as 1.234,50.
    /// </summary>
    public static string Dimensions(PdmNode n) => $"Kalınlık:{n.Thickness.ToString("N2",Turkish)} , Ağırlık:{n.Weight.ToString("N2",Turkish)}, Uzunluk:{n.Length.ToString("N2",Turkish)} ,Ebat:{n.Size}";

    public static PdmDocument Parse(string xml, DateTime now)
    {
        // The length cap matches MaxCharactersInDocument below, so oversized input fails before
        // any XML is read.
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > 16_000_000)
            throw new ArgumentException("PDM XML dosyası boş veya boyut sınırını aşıyor.");

        try
        {
            // DTDs are prohibited and no resolver is set, so the document cannot pull in entities
            // or external resources.
            using var reader=XmlReader.Create(new StringReader(xml), new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=16_000_000});
            var root=XDocument.Load(reader).Root;
            if(root?.Name!="xml")
                throw new ArgumentException("PDM XML kök öğesi xml olmalıdır.");

            var transactions=root.Element("transactions")?.Elements("transaction").ToArray();
            if(transactions?.Length!=1)
                throw new ArgumentException("PDM XML tek transaction içermelidir.");

            var transaction=transactions[0];
            var date=now;
            // A missing or non-numeric date attribute keeps the caller's now. A number outside the
            // Unix range also falls back to now through the empty catch.
            if(long.TryParse((string?)transaction.Attribute("date"), out var unixDate))
            {
                try{date=TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(unixDate), TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")).DateTime;}
                catch(ArgumentOutOfRangeException){}
            }

            var nodes=new List<PdmNode>();
            // The root document gets parent 0 and depth 0. Ids start at 1, so a parent of 0 means
            // no parent.
            Add(transaction.Element("document") ?? throw new ArgumentException("PDM document öğesi bulunamadı."),0,0,nodes);
            return new(date, nodes.ToArray());
        }
        catch(XmlException){throw new ArgumentException("PDM XML dosyası okunamadı.");}
    }
    internal static decimal Decimal(string? value, bool dot=false)
    {
        // With dot set, '.' becomes ',' before parsing with the Turkish culture, where ',' is the
        // decimal mark, so "12.5" parses as 12.5. Null or unparseable input yields 0.
        if(dot)value=value?.Replace('.',',');
        return decimal.TryParse(value,NumberStyles.Number,Turkish,out var parsed)?parsed:0;
    }
    static void Add(XElement document,int parent,int depth,List<PdmNode> nodes)
    {
        // Both limits are checked before adding, which caps the tree at 10000 nodes and depth 128.
        if(depth>128 || nodes.Count>=10000)
            throw new ArgumentException("PDM ağaç boyutu sınırı aşıldı.");
        var config=document.Element("configuration") ?? throw new ArgumentException("PDM configuration öğesi bulunamadı.");
        var references=config.Element("references")?.Elements("document").ToArray() ?? [];
        // Ids follow pre-order: a node takes the next number before any of its children are added.
        var id=nodes.Count+1;
        // Returns the value of the first attribute element with this name, or "" when there is
        // none, so a missing numeric field parses as 0.
        string value(string name)=>(string?)config.Elements("attribute").FirstOrDefault(a=>(string?)a.Attribute("name")==name)?.Attribute("value")??"";
        PdmOperation operation(int i)=>new(i,value("Operasyon"+i),Decimal(value("Op"+i+"süre")));
        // Quantity comes from the configuration's own attribute with the invariant culture.
        // Weight, length and thickness go through Decimal with dot conversion. Only operations 1
        // to 10 that have a non-empty name are kept, and a node is an assembly when it has child
        // references.
        nodes.Add(new(
            id,parent,depth,
            value("Ad").Replace(".SLDASM","").Replace(".SLDPRT",""),
            value("ParçaTanımı"),
            value("Malzeme"),
            decimal.TryParse((string?)config.Attribute("quantity"),NumberStyles.Number,CultureInfo.InvariantCulture,out var parsedQuantity) ? parsedQuantity : 0,
            Decimal(value("Ağırlık(kg)"), true),
            Decimal(value("Uzunluk"), true),
            Decimal(value("Kalınlık"), true),
            value("Ebat"),
            Enumerable.Range(1,10).Select(operation).Where(o=>o.Name!="").ToArray(),
            references.Length>0));

        // Children are visited in reference order, so each subtree follows its parent directly in
        // the list.
        foreach(var child in references)
            Add(child,id,depth+1,nodes);
    }
}
