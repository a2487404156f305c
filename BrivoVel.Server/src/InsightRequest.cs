namespace BrivoVel.Server;

/// <summary>
/// One piece of supporting data a form asks for: its kind (AccountingAccount, IntegrationLog), the view and the key.
/// </summary>
internal sealed record InsightRequest(string Kind, string Mode, object Key);
