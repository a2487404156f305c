/*
 * Holds one dashboard import file's path and its XML text.
 */
namespace BrivoVel.Application;

public sealed record DashboardImportFile(string Path, string Xml);
