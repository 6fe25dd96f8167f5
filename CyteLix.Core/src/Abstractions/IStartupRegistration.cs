/*
 * Queries and toggles OS login-time auto-start separately for each callsign.
 */
namespace CyteLix.Core.Abstractions;

/// <summary>
/// OS のログイン時自動起動機構を抽象化する。
/// </summary>
public interface IStartupRegistration
{
    bool IsEnabled(string callsign);
    void SetEnabled(string callsign, bool enabled);
}
