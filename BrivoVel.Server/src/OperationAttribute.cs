namespace BrivoVel.Server;

/// <summary>
/// Marks a service method that an endpoint calls as one user operation.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class OperationAttribute : Attribute;
