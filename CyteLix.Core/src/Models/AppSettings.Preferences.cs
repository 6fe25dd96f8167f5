/*
 * Adds a directory path plus retry and notification preferences to AppSettings. Retry and
 * Notification start as new instances rather than null.
 */
namespace CyteLix.Core.Models;

public sealed partial class AppSettings
{
    public string? HamlogDirectory { get; init; }
    public RetrySettings Retry { get; init; } = new();
    public NotificationSettings Notification { get; init; } = new();
}

public sealed record RetrySettings
{
    public int MaxRetry { get; init; }
    /// <summary>
    /// MaxRetry defaults to 0, while the interval defaults to 30 seconds.
    /// </summary>
    public int IntervalSec { get; init; } = 30;
}

public sealed record NotificationSettings
{
    public bool Toast { get; init; } = true;
    public bool ActivateBackground { get; init; }
}
