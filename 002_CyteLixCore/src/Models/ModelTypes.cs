namespace CyteLix.Core.Models;

public sealed record Callsign
{
    public required string Id { get; init; }
    /// <summary>
    /// The underscore avoids a clash with the type name Callsign.
    /// </summary>
    public required string Callsign_ { get; init; }
    /// <summary>garvetia 側の外部 UID。</summary>
    public required string ExternalUid { get; init; }
    /// <summary>
    /// Defaults to "N" when the service sends no value.
    /// </summary>
    public string QslSentStatus { get; init; } = "N";
    public string QslReceivedStatus { get; init; } = "N";
    /// <summary>
    /// Null means this callsign has no mappings set.
    /// </summary>
    public QslCharMappings? QslCharMappings { get; init; }
}

public sealed record ImportJobStatus
{
    /// <summary>
    /// The state is kept as raw text from the service, not as WorkerJobState.
    /// </summary>
    public required string State { get; init; }
    public int Inserted { get; init; }
    public int Updated { get; init; }
    public int Deleted { get; init; }
    public int Unchanged { get; init; }
    public int Ignored { get; init; }
    public int CallsignChanged { get; init; }
    public int ConflictPending { get; init; }
    public int ProjectionFailures { get; init; }
    public int MulticastUpdated { get; init; }
    public int ParkOverwriteAccepted { get; init; }
    /// <summary>
    /// Duration is given in the units the service reports.
    /// </summary>
    public double Duration { get; init; }
    public string? Error { get; init; }
}

public sealed record ExportJobStatus(string State, double? Duration, string? Error);
