/*
 * Records that carry Excel library data: listed items with folder, version, size and archive
 * state, commands and save requests keyed by a scope string, and imports of a legacy folder path.
 */
namespace BrivoVel.Server;

internal sealed record ExcelLibraryItem(int Id,int?ParentId,string Name,bool Folder,string Version,long?Size,DateTime ModifiedAt,int TableCount,bool Archived);
internal sealed record ExcelLibraryCommand(string Scope,string Action,int Id=0,int?FolderId=null,string?Name=null,string?Version=null);
internal sealed record ExcelLibrarySave(string Scope
,Guid Draft
,string Name
,int?FolderId=null
,bool AsCopy=false);
internal sealed record ExcelLegacyFolderImport(string Scope,string Path,int?FolderId=null);
