/*
 * Carries a file id and action; every other text field defaults to empty.
 */
namespace BrivoVel.Server;
internal sealed record LantekNewFile(int FileId,string Action,string Name="",string Description="",string Group="",string Bytes="",string Mime="");
