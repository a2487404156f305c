namespace BrivoVel.Application; public sealed record QuoteTemplateInput(QuoteEditorInput Draft, string Name);
