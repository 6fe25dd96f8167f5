namespace CyteLix.Core.Abstractions;

/// <summary>プリログイン結果。</summary>
public sealed record PreLoginResult(
    PreLoginStatus Status,
    string? BypassCode);
