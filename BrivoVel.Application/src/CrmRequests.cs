/*
 * Immutable request records, each carrying an id, a Version and a Scope string. CrmOpportunitySave
 * is the input that CrmOpportunity.Parse validates.
 */
namespace BrivoVel.Application;
/// <summary>
/// Attachment is base64 text, and it must stay null when RemoveAttachment is true.
/// </summary>
public sealed record CrmOpportunitySave(int Id, string Version, string Scope, string Origin, int Parent, string Link, int CustomerId, int MeetingId, string Topic, string Detail, string TargetRevenue, string Latitude, string Longitude, string? Attachment = null, bool RemoveAttachment = false);
public sealed record CrmSave(int Id, string Version, string Scope, Dictionary<string, string> Values);
public sealed record CrmCommand(int Id, string Version, string Scope);
public sealed record CrmMessage(int Id, string Version, string Scope, string Text);
