namespace BrivoVel.Application;

/// <summary>
/// One HKS constant list kept in the company database: its table and the HKS fields copied into its columns (HksId first).
/// </summary>
public sealed record HksCatalog(string Table, IReadOnlyList<(string Column, string Field)> Columns);
