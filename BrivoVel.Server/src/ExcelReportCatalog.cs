/*
 * Lists and reads Excel workbooks under a fixed root directory. List walks the tree depth-first
 * with folders before files, skipping reparse points and bad names, and caps depth at 32 and total
 * entries at 10,000. Open checks a slash-separated relative path one segment at a time, rejects
 * reparse points on the root, its ancestors and each segment, then reads at most 25,000,000 bytes.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class ExcelReportCatalog{private readonly string root;internal const int MaxFileBytes=25_000_000;public ExcelReportCatalog(string root)=>this.root=root;
 /// <summary>
 /// A missing root gives an empty list rather than an error, and the root and every ancestor are
 /// checked before enumeration.
 /// </summary>
 internal ExcelReportNode[]List(){if(!Directory.Exists(root))return Array.Empty<ExcelReportNode>();Guard();int count=0;return Read(root,"",0,ref count);}
 static ExcelReportNode[]Read(string directory,string relative,int depth,ref int count)
 {if(depth>32)throw new CardRuleException("Rapor klasör ağacı 32 düzey sınırını aşıyor.",409);var items=new List<ExcelReportNode>();
  // Sorting on "is not DirectoryInfo" puts false first, so folders come before files, each group
  // ordered by name ignoring case.
  foreach(var item in new DirectoryInfo(directory).EnumerateFileSystemInfos().OrderBy(i=>i is not DirectoryInfo).ThenBy(i=>i.Name,StringComparer.CurrentCultureIgnoreCase))
  {if((item.Attributes&FileAttributes.ReparsePoint)!=0||!ValidSegment(item.Name))continue;var childRelative=relative.Length==0?item.Name:$"{relative}/{item.Name}";if(++count>10_000)throw new CardRuleException("Rapor klasöründe 10.000 öğe sınırı aşılıyor.",409);
   // Folders are kept even when they hold no workbooks.
   if(item is DirectoryInfo)items.Add(new(item.Name,childRelative,true,Read(item.FullName,childRelative,depth+1,ref count)));else if(Workbook(item.Name))items.Add(new(item.Name,childRelative,false,[]));}return items.ToArray();}
 internal async Task<byte[]>Open(string path,CancellationToken ct)
 {var file=Resolve(path);await using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,8192,true);if(stream.Length>MaxFileBytes)throw new CardRuleException("Excel dosyası 25 MB sınırını aşıyor.",409);var bytes=new byte[stream.Length];await stream.ReadExactlyAsync(bytes,ct);return bytes;}
 string Resolve(string path)
 {if(string.IsNullOrEmpty(path)||path.Length>2048)throw new ArgumentException("Rapor yolu geçersiz.");var parts=path.Split('/');if(parts.Length>33||parts.Any(p=>!ValidSegment(p))||!Workbook(parts[^1]))throw new ArgumentException("Rapor yolu geçersiz.");Guard();var candidate=root;foreach(var part in parts){candidate=Path.Combine(candidate,part);Guard(candidate);}if(!File.Exists(candidate))throw new CardRuleException("Excel raporu bulunamadı.",404);return candidate;}
 void Guard(){for(var info=new DirectoryInfo(root);info!=null;info=info.Parent)Guard(info.FullName);}
 static void Guard(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new ErpAccessDeniedException();}
 /// <summary>
 /// Excel lock files starting with "~$" are excluded, and the extension is compared
 /// case-insensitively, so "Q1.XLSX" passes.
 /// </summary>
 internal static bool Workbook(string name)=>!name.StartsWith("~$",StringComparison.Ordinal)&&Path.GetExtension(name).ToLowerInvariant() is ".xlsx" or ".xls" or ".xlsm" or ".xlsb";
 internal static bool ValidSegment(string value)=>!string.IsNullOrWhiteSpace(value)&&value is not("."or"..")&&!value.EndsWith('.')&&!value.EndsWith(' ')&&value.IndexOfAny(Path.GetInvalidFileNameChars())<0&&value.IndexOfAny(['/','\\',':'])<0&&!value.Any(char.IsControl);
}
