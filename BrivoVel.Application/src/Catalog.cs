/*
 * Turns flat folder and dashboard lists into a nested tree whose root holds entries with a null or
 * 0 parent; each level lists folders before dashboards, each sorted by Turkish-culture name, then
 * Id.
 */
namespace BrivoVel.Application;

public sealed record DashboardCatalogFolder(int Id, int? ParentId, string Name, string Version = "");
public sealed record DashboardCatalogItem(int Id, int? FolderId, string Name, string Description, DateTime? ModifiedAt, bool HasContent, string Version = "");
public sealed record DashboardCatalogNode(string Key,string Name,bool IsDashboard,int Id,IReadOnlyList<DashboardCatalogNode> Children);
/// <summary>
/// The path set skips any folder already on the current branch and stops at 50 levels, so cyclic
/// parent links end. For non-admins, childless folders are dropped bottom-up: a folder holding only
/// an empty folder vanishes too.
/// </summary>
public static class DashboardCatalogRules{public static IReadOnlyList<DashboardCatalogNode> Tree(IReadOnlyList<DashboardCatalogFolder> folders,IReadOnlyList<DashboardCatalogItem> items,bool admin){var comparer=StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),false);var byParent=folders.ToLookup(f=>f.ParentId??0);var byFolder=items.ToLookup(i=>i.FolderId??0);IReadOnlyList<DashboardCatalogNode> Build(int parent,HashSet<int> path)
{var nodes=new List<DashboardCatalogNode>();foreach(var folder in byParent[parent].OrderBy(f=>f.Name,comparer).ThenBy(f=>f.Id)){if(path.Count>=50||!path.Add(folder.Id))continue;var children=Build(folder.Id,path);path.Remove(folder.Id);if(admin||children.Count>0)nodes.Add(new("folder-"+folder.Id,folder.Name,false,folder.Id,children));}foreach(var item in byFolder[parent].OrderBy(i=>i.Name,comparer).ThenBy(i=>i.Id))nodes.Add(new("dashboard-"+item.Id,item.Name,true,item.Id,Array.Empty<DashboardCatalogNode>()));return nodes;}return Build(0,new());}}
