/*
 * Immutable records for a navigation tree: modules holding ordered items directly and inside
 * named, ordered folders.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record NavigationItem(int Id, string Name, string Code, int Order, int Type);
internal sealed record NavigationFolder(string Name, int Order, IReadOnlyList<NavigationItem> Items);
internal sealed record NavigationModule(string Id, string Name, int Order, int ItemCount,
    IReadOnlyList<NavigationItem> Items, IReadOnlyList<NavigationFolder> Folders);
