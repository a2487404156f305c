namespace BrivoVel.Application;

/// <summary>Report field metadata.</summary>
public sealed record ProductionField(string Field, string Title, string Type = "text");

/// <summary>Dynamic production definition.</summary>
public sealed record ProductionDefinition(
    string Kind,
    string Program,
    string Form,
    string Title,
    string Table,
    string Code,
    ProductionField[] Fields);
