namespace Quantum.OutgoingUblPort
{
    /// <summary>The snapshot MatbuPort.Build reads; callers set it and build under one lock.</summary>
    public static class SnapshotContext
    {
        public static SnapshotData Current { get; set; }
    }
}
