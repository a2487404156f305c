namespace BrivoVel.Application; public sealed record QuoteEditorAttachment(int Id, string Name, string Description, string? Data = null);
