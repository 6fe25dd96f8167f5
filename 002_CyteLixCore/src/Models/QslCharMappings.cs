namespace CyteLix.Core.Models;

/// <summary>
/// <c>{"sent": {"1":"1", ...}, "rcvd": {...}}</c>。
/// 送信・受信 × 0-9 の対応を 1 : 1 で保持する。
/// </summary>
public sealed record QslCharMappings
{
    /// <summary>
    /// Each instance starts with all ten digit keys mapped to an empty string, so a lookup by any
    /// digit never misses.
    /// </summary>
    public Dictionary<string, string> Sent { get; init; } = new(DigitKeys.Select(k => new KeyValuePair<string, string>(k, "")));
    public Dictionary<string, string> Rcvd { get; init; } = new(DigitKeys.Select(k => new KeyValuePair<string, string>(k, "")));

    /// <summary>
    /// The static array is ready before any instance is built, so the initializers above can read
    /// it.
    /// </summary>
    public static readonly string[] DigitKeys = ["0", "1", "2", "3", "4", "5", "6", "7", "8", "9"];
}

public enum WorkerJobState
{
    Queued,
    Processing,
    Completed,
    Failed,
}

public enum SyncDirection
{
    ImportOnly,
    ExportOnly,
    Both,
}

public enum ChangeAction
{
    Create,
    Update,
    Delete,
}
