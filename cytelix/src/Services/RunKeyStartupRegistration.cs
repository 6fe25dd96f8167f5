using CyteLix.Core.Abstractions;
using CyteLix.Infrastructure;
using Microsoft.Win32;

namespace cytelix.Services;

/// <summary>
/// 現在のユーザーの Run キーで Windows ログイン時の自動起動を切り替える。
/// コールサインごとに 1 つの値を持ち、<c>--profile</c> 付きで exe を起動する。Windows 専用。
/// </summary>
public sealed class RunKeyStartupRegistration : IStartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly string _prefix;

    public RunKeyStartupRegistration(AppChannel channel)
    {
        _prefix = channel.LockPrefix;
    }

    public bool IsEnabled(string callsign)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(ValueName(callsign)) is not null;
    }

    public void SetEnabled(string callsign, bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(ValueName(callsign), $"\"{Environment.ProcessPath}\" --profile {callsign}");
        else
            key.DeleteValue(ValueName(callsign), throwOnMissingValue: false);
    }

    private string ValueName(string callsign) => $"{_prefix}-{callsign}";
}
