namespace BrivoVel.Server;

/// <summary>
/// One HKS SOAP call: the method, its namespace, the request fields and the element name of each result row.
/// </summary>
internal sealed record HksOperation(string Method, string Namespace, IReadOnlyDictionary<string, string> Fields, string RowElement);
