/*
 * Reads a navigation XML file into an ordered list of modules, each holding top-level items and
 * folders of items sorted by their order attribute. All loading happens in the constructor. The
 * file is parsed with DTDs prohibited and no resolver, and its root name and version are checked.
 * Each module is then built, passed through the nostalgic-report expansion and then
 * BusinessHoursNavigation.Expand. After expansion, module ids and item ids across all modules must
 * be unique, or the constructor throws.
 */
namespace BrivoVel.Server;
using System.IO;
using System.Xml;
using System.Xml.Linq;

sealed class NavigationCatalog
{
    internal IReadOnlyList<NavigationModule> Modules { get; }
    internal int SourceNodeCount { get; }
    internal static NavigationCatalog Load(string contentRoot) => new(Path.Combine(contentRoot, "Configuration", "navigation.xml"));
    internal NavigationCatalog(string path)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4000000 };
        using var reader = XmlReader.Create(path, settings);
        var root = XDocument.Load(reader).Root ?? throw new InvalidOperationException("Menü kataloğu boş.");
        if (root.Name != "navigation" || (string?)root.Attribute("version") != "1") throw new InvalidOperationException("Menü kataloğu sürümü geçersiz.");
        // Counts node elements under sourceNodes, or 0 if that element is absent; modules are not
        // built from these nodes.
        SourceNodeCount = root.Element("sourceNodes")?.Elements("node").Count() ?? 0;
        Modules = [.. (root.Element("modules")?.Elements("module") ?? Enumerable.Empty<XElement>()).Select(m => new NavigationModule(
            Required(m,"id"), Required(m,"name"), (int)m.Attribute("order")!,
            m.Elements("item").Count() + m.Elements("folder").Sum(f => f.Elements("item").Count()),
            [.. m.Elements("item").Select(ParseItem).OrderBy(i => i.Order)],
            [.. m.Elements("folder").Select(f => new NavigationFolder(Required(f, "name"), (int)f.Attribute("order")!, [.. f.Elements("item").Select(ParseItem).OrderBy(i => i.Order)])).OrderBy(f => f.Order)]))
            .Select(ExpandNostalgic)
            .Select(BusinessHoursNavigation.Expand)];
        // Runs after both expansions so that generated ids are checked too.
        var ids = Modules.SelectMany(m => m.Items.Concat(m.Folders.SelectMany(f => f.Items))).Select(i => i.Id).ToArray();
        if (ids.Distinct().Count() != ids.Length || Modules.Select(m => m.Id).Distinct().Count() != Modules.Count) throw new InvalidOperationException("Menü kataloğunda tekrarlı kimlik var.");
    }
    private static NavigationModule ExpandNostalgic(NavigationModule module)
    {
        // SingleOrDefault throws if more than one item has this code.
        var parent = module.Items.Concat(module.Folders.SelectMany(f => f.Items)).SingleOrDefault(i => i.Code == "24-3-2");
        if (parent is null) return module;
        // Ids count down from -2403200 for the first active report, -2403201 for the second, while
        // order counts up from 1.
        var items = BrivoVel.Server.Nostalgic.NostalgicReportCatalog.All.Where(r => r.Active).Select((r, i) => new NavigationItem(-2403200 - i, r.Title + " (Nostaljik Compackt)", "24-3-2-" + r.Code, i + 1, 3)).ToArray();
        // The parent leaves its folder, and folders left empty are dropped; it then heads a new
        // folder with the generated items, which keeps the parent's name and order.
        var folders = module.Folders.Select(f => f with { Items = f.Items.Where(i => i.Id != parent.Id).ToArray() }).Where(f => f.Items.Count > 0)
            .Append(new NavigationFolder(parent.Name, parent.Order, new[] { parent }.Concat(items).ToArray()))
            .OrderBy(f => f.Order).ToArray();
        // Only the generated items add to ItemCount, since the parent was already counted.
        return module with { Items = module.Items.Where(i => i.Id != parent.Id).ToArray(), Folders = folders, ItemCount = module.ItemCount + items.Length };
    }
    /// <summary>
    /// An absent or empty attribute counts as missing.
    /// </summary>
    private static string Required(XElement element, string attribute) => (string?)element.Attribute(attribute) is { Length: > 0 } value ? value : throw new InvalidOperationException("Menü kataloğunda zorunlu alan eksik.");
    internal static NavigationItem ParseItem(XElement x) => new((int)x.Attribute("id")!, Required(x, "name"), Required(x, "code"), (int)x.Attribute("order")!, (int)x.Attribute("type")!);
}
