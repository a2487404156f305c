namespace BrivoVel.Server;

/// <summary>
/// The answer body of a cooperative collection's posting screen: the record, its versions and scopes, the numbering
/// options and the vouchers already posted.
/// </summary>
internal sealed record CooperativePostingScreen<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13>(T1 id, T2 scope, T3 version, T4 amount, T5 date, T6 number, T7 department, T8 description, T9 hidden, T10 projectId, T11 accountingScope, T12 numbers, T13 postings);
